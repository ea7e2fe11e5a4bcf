/*
 * Target archive choices; the converter compares these member names as text.
 */
namespace PstMergeApp.Models
{
        public enum PstOption
        {
            None,
            New,
            Existing
        }
}
