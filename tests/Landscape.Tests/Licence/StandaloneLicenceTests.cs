/*
 * Tests how BQPM_Standalone picks a stored licence, when it stops working offline, and how it
 * syncs with the licence API. Start seeds the stored state and then builds a client for module 7,
 * and each client reads that state when it is constructed. The last two cases use the fixture's
 * API, which refuses every request, or a port with no server, to check what a failed trial or sync
 * writes back to the store.
 */
using System;
using DA.Common.SavedSettings;
using LicenseServers;
using Newtonsoft.Json.Linq;
using Xunit;
using ZENBERA.NLM;
using static Landscape.Tests.Licence.LicenceFixture;

namespace Landscape.Tests.Licence
{
    /// <summary>
    /// Which stored licence the standalone client picks, when it stops trusting it offline, and
    /// what a refused trial or sync leaves behind.
    /// </summary>
    [Collection("Licence")]
    public class StandaloneLicenceTests
    {
        private readonly LicenceFixture fixture;

        public StandaloneLicenceTests(LicenceFixture fixture) => this.fixture = fixture;

        private BQPM_Standalone Start(DateTime lastSync, params LicenseItem[] licences)
        {
            fixture.Seed(null, lastSync, licences);
            return new BQPM_Standalone(7);
        }

        [Fact]
        public void A_current_licence_is_chosen_main_module_first()
        {
            // Both licences are current, and the one for module 7 itself wins over a module-9
            // licence that lists 7 as a child.
            var both = Start(DateTime.UtcNow, NewLicence(9, 10, "Child", 7), NewLicence(7, 20, "Main"));
            Assert.Equal("Main", both.LicenseOwner);
            Assert.Equal("Working", both.Status);

            // Once the main licence has expired, the child licence takes over.
            var childOnly = Start(DateTime.UtcNow, NewLicence(7, -2, "Main"), NewLicence(9, 10, "Child", 7));
            Assert.Equal("Child", childOnly.LicenseOwner);
            Assert.True(childOnly.IsWorking);
        }

        [Fact]
        public void Expired_or_foreign_licences_do_not_work()
        {
            var expired = Start(DateTime.UtcNow, NewLicence(7, -2, "Main"));
            Assert.False(expired.IsWorking);
            Assert.Equal("Not working: license has expired.", expired.Status);

            // A module-9 licence with no children covers only module 9, so module 7 finds nothing.
            var foreign = Start(DateTime.UtcNow, NewLicence(9, 10, "Other"));
            Assert.False(foreign.IsWorking);
            Assert.Equal("Not working: no valid license found.", foreign.Status);
        }

        [Fact]
        public void Perpetual_licences_and_the_owner_fallback_are_shown()
        {
            var perpetual = NewLicence(7, 0);
            // A year-3000 end date is shown as "Perpetual".
            perpetual.EndDate = new DateTime(3000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var standalone = Start(DateTime.UtcNow, perpetual);

            Assert.Equal("Perpetual", standalone.ExpiryDateString);
            // Without an owner, the shown owner falls back to the licence's email.
            Assert.Equal("user@example.com", standalone.LicenseOwner);
        }

        [Fact]
        public void Five_days_offline_or_fifty_failed_syncs_stop_the_licence()
        {
            // The cut-off is five days since the last sync: one minute inside still works, and one
            // minute past it stops.
            Assert.True(Start(DateTime.UtcNow.AddDays(-5).AddMinutes(1), NewLicence(7, 30)).IsWorking);

            var offline = Start(DateTime.UtcNow.AddDays(-5).AddMinutes(-1), NewLicence(7, 30));
            Assert.False(offline.IsWorking);
            Assert.Equal("Not working: connect to the Internet to validate license.", offline.Status);

            var store = fixture.Seed(null, DateTime.UtcNow, NewLicence(7, 30));
            // Fifty failed syncs stop the licence even with a fresh sync time.
            store.Instance.TryCount = 50;
            store.Save();
            var failing = new BQPM_Standalone(7);
            Assert.False(failing.IsWorking);
            Assert.Equal("Not working: connect to the Internet to validate license.", failing.Status);
        }

        [Fact]
        public void A_refused_trial_stores_nothing()
        {
            int before = fixture.Api.ValidateRequests.Count;
            // With no stored licence, the constructor asks the API for a trial.
            var trial = Start(DateTime.UtcNow);

            var request = JObject.Parse(fixture.Api.ValidateRequests[before]);
            // The trial request has Type 3 and names module 7.
            Assert.Equal(3, (int)request["Type"]);
            Assert.Equal(7, (int)request["ModuleNo"]);
            Assert.False(trial.IsWorking);
            Assert.Equal(LicenseApiStandIn.Reason, trial.DB_SyncLicenses());
            // The refused trial leaves the stored licence list empty.
            Assert.Empty(new SavedSettingsRegistry<BQPM_SA_Settings>().Instance.Licenses);

            fixture.Seed($"http://127.0.0.1:{LicenseApiStandIn.FreePort()}/api/v3/sal/", DateTime.UtcNow);
            // With no server at the address, the sync reports a failed trial registration.
            Assert.StartsWith("Failed to register for trial.", new BQPM_Standalone(7).DB_SyncLicenses());
        }

        [Fact]
        public void A_refused_sync_restores_the_session_key_and_counts_the_failure()
        {
            var store = fixture.Seed(null, DateTime.UtcNow.AddDays(-3), NewLicence(7, 30));
            // This key is saved as the current one before the sync runs.
            var key = store.Instance.SessionKeys.NewSessionKey("ABC");
            store.Save();

            var message = new BQPM_Standalone(7).DB_SyncLicenses();

            var after = new SavedSettingsRegistry<BQPM_SA_Settings>().Instance;
            Assert.Equal(LicenseApiStandIn.Reason, message);
            // The sync's own key change is rolled back, so the saved key is current again.
            Assert.Equal(key, after.SessionKeys.GetSessionKey("ABC"));
            Assert.Equal(1, after.TryCount);
            // One failure is counted, the last-sync time takes the API's timestamp, and the stored
            // licence is kept.
            Assert.Equal(fixture.Api.LastTimeStamp, after.LastSync);
            Assert.Single(after.Licenses);
        }
    }
}
