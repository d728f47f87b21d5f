using System;
using System.Collections.Generic;

namespace ZENBERA.NLM
{
    /// <summary>
    /// One standalone or trial licence stored on this PC.
    /// </summary>
    public class LicenseItem
    {
        public string ActivationCode { get; set; }
        public string Email { get; set; }
        public string LicenseOwner { get; set; }
        public string BaseBoardSerial { get; set; }
        public string HDDSerial { get; set; }
        public string ProcessorID { get; set; }
        public string RAMSerial { get; set; }
        public int ModuleNo { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public List<int> ChildModules { get; set; }
        public LicenseAPI.LicenseType LicenseType { get; set; }

        /// <summary>
        /// Valid until its end date, the same rule BQPM_Standalone selects licences by.
        /// </summary>
        public bool IsValid(DateTime utcNow) => EndDate >= utcNow;
    }
}
