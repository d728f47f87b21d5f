namespace ZENBERA.NLM
{
    /// <summary>
    /// A module's licence configuration: the licence type and, for a network licence, its server.
    /// </summary>
    public class BQPMManageSettings
    {
        public LicenseType LicenseType { get; set; }
        public string ServerNameOrIP { get; set; } = "";

        /// <summary>
        /// 0 means not set.
        /// </summary>
        public int ServerPort { get; set; }
    }
}
