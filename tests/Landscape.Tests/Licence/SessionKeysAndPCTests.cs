/*
 * Tests the per-code session keys and the PC identity check. The session-key case covers cleanup
 * by year and the rotate-and-restore pair, and it checks that a saved store reads the keys back.
 * The PC cases compare a fixed stored identity with incoming hardware ids at a fixed check time
 * for module 7. They cover the three ways a PC can pass: session key, time since sync, or enough
 * matching ids.
 */
using System;
using DA.Common.SavedSettings;
using LicenseAPI;
using Newtonsoft.Json;
using Xunit;
using ZENBERA.NLM;

namespace Landscape.Tests.Licence
{
    [Collection("Licence")]
    public class SessionKeysTests
    {
        private readonly LicenceFixture fixture;

        public SessionKeysTests(LicenceFixture fixture) => this.fixture = fixture;

        [Fact]
        public void Old_keys_are_cleaned_new_keys_roll_back_one_step_and_survive_a_save()
        {
            int year = DateTime.Now.Year;
            var keys = JsonConvert.DeserializeObject<SessionKeys>(
                "{\"SessionItems\":[{\"ActivationCode\":\"OLD\",\"SessionKey\":\"k1\",\"Year\":" + (year - 3) + "}," +
                "{\"ActivationCode\":\"NEW\",\"SessionKey\":\"k2\",\"Year\":" + (year - 2) + "}]}");

            // The entry from three years back is dropped and the one from two years back is kept,
            // so asking for "OLD" afterwards gives "INVALID".
            keys.CleanUp();
            Assert.Equal("INVALID", keys.GetSessionKey("OLD"));
            Assert.Equal("k2", keys.GetSessionKey("NEW"));

            var first = keys.NewSessionKey("NEW");
            // A new key is twelve digits, a dash and eight characters.
            Assert.Matches(@"^\d{12}-.{8}$", first);
            keys.NewSessionKey("NEW");
            keys.RestoreSessionKey("NEW");
            keys.RestoreSessionKey("NEW");
            // Each restore goes back only one step: two restores after two rotations still give
            // the first new key, not the older "k2".
            Assert.Equal(first, keys.GetSessionKey("NEW"));

            var store = fixture.Seed(null, DateTime.UtcNow);
            store.Instance.SessionKeys = keys;
            store.Save();
            // A fresh store reads the key from the registry, which shows that the keys survive
            // serialisation.
            Assert.Equal(first, new SavedSettingsRegistry<BQPM_SA_Settings>().Instance.SessionKeys.GetSessionKey("NEW"));
        }
    }

    public class PCInfomationTests
    {
        private static readonly PCInfomation Stored = new PCInfomation
        {
            SessionKey = "S1",
            BaseBoardSerial = "BB",
            ProcessorID = "CPU",
            HDDSerial = "D1;D2",
            RAMSerial = "RAM",
            OSSerial = "OS",
        };

        /// <summary>
        /// The check time and the module number are fixed, so the day counts in the cases below are
        /// exact.
        /// </summary>
        private static bool Check(string bb, string cpu, string hdd, string ram, string os, string serverKey, DateTime? lastSync, out string message)
            => Stored.CheckValidPC(bb, cpu, hdd, ram, os, serverKey, lastSync, new DateTime(2026, 1, 10), "1.0", 7, out message);

        [Fact]
        public void A_PC_passes_by_session_key_by_time_since_sync_or_by_three_of_five_ids()
        {
            // A blank server key lets the PC pass with every id mismatched and no last sync.
            Assert.True(Check("x", "x", "x", "x", "x", " ", null, out _));

            Assert.True(Check("x", "x", "x", "x", "x", "S2", new DateTime(2026, 1, 1), out var message));
            // The last sync is nine days before the check time, and the message reports that
            // count.
            Assert.Equal("So ngay: 9", message);

            // Three of five ids match: BB, CPU, and D2, which counts because it appears in the
            // stored list "D1;D2".
            Assert.True(Check("BB", "CPU", "D2", "x", "x", "S2", new DateTime(2026, 1, 9), out _));

            Assert.False(Check("BB", "CPU", "x", "x", "x", "S2", new DateTime(2026, 1, 9), out message));
            // With only two matches the check fails. The message lists the mismatched ids with
            // their stored values and leaves out the ones that matched.
            Assert.Contains("|HDD:D1;D2", message);
            Assert.DoesNotContain("|BB:", message);

            // With a differing key and no last sync, this call throws even though all five ids
            // match.
            Assert.Throws<InvalidOperationException>(() => Check("BB", "CPU", "D2", "RAM", "OS", "S2", null, out _));
        }

        [Fact]
        public void Exact_match_takes_an_id_within_a_stored_list_and_empty_only_for_empty()
        {
            // The second argument is checked against the stored "D1;D2" list, so D2 alone is a
            // match.
            Assert.True(Stored.IsExactlyMatch("BB", "D2", "CPU", "RAM"));
            Assert.False(Stored.IsExactlyMatch("", "D2", "CPU", "RAM"));
            // An identity with nothing stored matches only empty or null inputs.
            Assert.True(new PCInfomation().IsExactlyMatch("", null, "", null));
            Assert.False(new PCInfomation().IsExactlyMatch("BB", "", "", ""));
        }
    }
}
