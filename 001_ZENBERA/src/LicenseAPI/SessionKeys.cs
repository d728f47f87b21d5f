/*
 * Keeps the session-key records of many activation codes in one JSON-serialized list, and issues,
 * reads, rolls back and prunes keys by activation code. Each method copes with a null list.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LicenseAPI
{
    [JsonObject]
    class SessionKeys
    {
        [JsonProperty]
        private List<SessionKeyItem> SessionItems { get; set; } = new List<SessionKeyItem>();

        public string NewSessionKey(string activationCode)
        {
            if (string.IsNullOrWhiteSpace(activationCode)) return "";

            // Lookup is an exact, case-sensitive match. An unknown code gets a new record, added
            // once, before its first key is issued.
            SessionKeyItem item = SessionItems?.FirstOrDefault(x => x.ActivationCode.Equals(activationCode));
            if (item == null)
            {
                item = new SessionKeyItem
                {
                    ActivationCode = activationCode
                };
                SessionItems = SessionItems ?? new List<SessionKeyItem>();
                SessionItems.Add(item);
            }
            return item.NewSessionKey();
        }

        public string GetSessionKey(string activationCode)
        {
            // "INVALID" is returned both for a blank code and for a code with no record.
            if (string.IsNullOrWhiteSpace(activationCode)) return "INVALID";

            SessionKeyItem item = SessionItems?.FirstOrDefault(x => x.ActivationCode.Equals(activationCode));
            if (item != null)
            {
                return item.SessionKey;
            }

            return "INVALID";
        }

        public void RestoreSessionKey(string activationCode)
        {
            if (string.IsNullOrWhiteSpace(activationCode)) return;

            SessionKeyItem item = SessionItems?.FirstOrDefault(x => x.ActivationCode.Equals(activationCode));
            item?.RestoreSessionKey();
        }

        public void CleanUp()
        {
            if (SessionItems != null)
            {
                int currentYear = DateTime.Now.Year;
                // Walks backwards so that RemoveAt does not shift unvisited items. A record whose
                // Year is three or more below the local year is dropped; one two below is kept.
                for (int i = SessionItems.Count - 1; i >= 0; i--)
                {
                    if (currentYear - SessionItems[i].Year > 2)
                    {
                        SessionItems.RemoveAt(i);
                    }
                }
            }
        }
    }
}
