using System;
using System.Collections.Generic;

namespace ZENBERA.NLM
{
    /// <summary>
    /// What the standalone licence keeps on this PC. Stored under its type name, so every module
    /// shares it.
    /// </summary>
    internal class BQPM_SA_Settings
    {
        public int TryCount { get; set; }
        public DateTime LastSync { get; set; }
        public LicenseAPI.SessionKeys SessionKeys { get; set; }
        public List<LicenseItem> Licenses { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// The licence API the standalone client and the licence clock ask.
        /// </summary>
        public string ApiBaseAddress { get; set; } = "https://license.vendor.example/api/v3/sal/";
    }
}
