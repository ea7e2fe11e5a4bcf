/*
 * Static product settings shared across the app. ToolTile is read-only and is the caption on every
 * message box in the view models, while the other values are public fields that can be changed.
 */
namespace PstMergeApp.ToolDetails
{
    public class CToolDetails
    {
        public static string ToolTile { get; } = "Solrevo PST Merge";
        public static int ToolId = 5;
        public static string ToolName = "Solrevo PST Merge";
        public static string ToolVersion = "1.0";
        public static int ModuleId = 5;
        public static string ModuleName = "Solrevo PST Merge";
        public static string Copyright = "Copyright © 2026 Solrevo Private Limited.";
        public static string HomeLink = "https://www.mergetool.example";
        public static string SalesLink = "sales@mergetool.example";
        public static string SupportLink = "support@mergetool.example";
        public static string BuyNowLink = "https://www.mergetool.example/merge-pst/buy-now";
        public static string HomeMainLink = "https://www.mergetool.example/merge-pst";
        public static string ContactLink = "https://www.mergetool.example/contact-us";
    }
}
