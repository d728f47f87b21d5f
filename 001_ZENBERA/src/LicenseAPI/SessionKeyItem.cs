/*
 * Holds an activation code's current session key and the one before it, so a newly issued key can
 * be rolled back one step.
 */
using System;

namespace LicenseAPI
{
    public class SessionKeyItem
    {
        public string ActivationCode { get; set; }
        public string SessionKey { get; set; }
        public string PreviousSessionKey { get; set; }
        public int Year { get; set; }

        public string NewSessionKey()
        {
            string newKey;
            DateTime dt = InternetTime.Instance.UtcNow;
            // The key is internet UTC time as yyMMddHHmmss, a dash, then
            // Support.GenerateRandomString(8).
            newKey = dt.ToString("yyMMddHHmmss") + "-" + Support.GenerateRandomString(8);
            PreviousSessionKey = SessionKey;
            SessionKey = newKey;

            dt = DateTime.Now;
            // Year comes from the local clock and is what SessionKeys.CleanUp ages records by.
            Year = dt.Year;

            return newKey;
        }
        public void RestoreSessionKey()
        {
            // This goes back only one step, because after a restore both fields hold the same key.
            SessionKey = PreviousSessionKey;
        }
    }
}
