/*
 * Stand-in for the maker's licence client LicenseApi, which can't be had here. It stands in for a
 * licence server and so always refuses: the status is always the trial one (DEMO), activation by
 * key or by file returns false with a refusal text, and every module is Expired. Only the request
 * file is real: it is written, encoded, into the user's documents folder for support.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LicenseApi
{
    /// <summary>
    /// The program spells each state two ways (PRO/Licensed, DEMO/Trial, EXPIRED/Exipred); both
    /// names of a state share one value.
    /// </summary>
    public enum ToolVersion
    {
        PRO,
        DEMO,
        EXPIRED,
        Licensed = PRO,
        Trial = DEMO,
        Exipred = EXPIRED
    }

    public enum ModuleStatus
    {
        Expired,
        Suspended
    }

    public enum PricingType
    {
        Trail
    }

    public class SubscriptionRequestModel
    {
        public int ModuleIndex { get; set; }
        public string ModelName { get; set; }
        public PricingType pricingType { get; set; }
    }

    public class LicenseController
    {
        private const string RefusedResponse = "The licence server refused the activation.";

        private readonly int _toolId;
        private readonly string _toolName;

        public LicenseController(int toolId, string toolName)
        {
            _toolId = toolId;
            _toolName = toolName;
        }

        public ToolVersion GetLicenceStatus(int value)
        {
            return ToolVersion.DEMO;
        }

        public ModuleStatus GetModuleStatus(int moduleId, string moduleName)
        {
            return ModuleStatus.Expired;
        }

        public bool ActivateLicenseByKey(string key, int moduleId, ref string response)
        {
            response = RefusedResponse;
            return false;
        }

        public bool ActivateLicense(string licenceFilePath, ref string response)
        {
            response = RefusedResponse;
            return false;
        }

        /// <summary>
        /// Writes the tool and each requested subscription as lines of text, Base64 encoded, to a
        /// new file in the user's documents folder and returns that file's full path.
        /// </summary>
        public string GenerateCustomLicenceRequest(List<SubscriptionRequestModel> subscriptions)
        {
            var request = new StringBuilder();
            request.AppendLine("ToolId=" + _toolId);
            request.AppendLine("ToolName=" + _toolName);
            foreach (var subscription in subscriptions)
            {
                request.AppendLine("Module=" + subscription.ModuleIndex + ";" + subscription.ModelName + ";" + subscription.pricingType);
            }

            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, $"LicenceRequest_{_toolId}_{DateTime.Now:yyyyMMdd_HHmmss}.req");
            File.WriteAllText(path, Convert.ToBase64String(Encoding.UTF8.GetBytes(request.ToString())));
            return path;
        }
    }
}
