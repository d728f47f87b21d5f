using System;
using System.Collections.Generic;

namespace LicenseAPI
{
    /// <summary>
    /// The licence API's answer to a validate request, sent encrypted as JSON.
    /// </summary>
    public class APIResponseMessage
    {
        public bool Status { get; set; }
        public string Message { get; set; }
        public DateTime TimeStamp { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string Owner { get; set; }
        public List<int> ChildModules { get; set; }
    }
}
