namespace LicenseAPI
{
    /// <summary>
    /// Numbering differs from ZENBERA.NLM.LicenseType, so converting by number shifts the meaning.
    /// </summary>
    public enum LicenseType
    {
        Standalone = 0,
        Network = 1,
        NetworkBorrow = 2,
        Trial = 3
    }
}
