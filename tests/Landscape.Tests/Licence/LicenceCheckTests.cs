/*
 * Tests BQPMManage.CheckLicense_V3 with standalone and network licence types. Each standalone case
 * seeds the stored state through the shared fixture before it builds a manager. A pass is
 * recognised when the decrypted answer holds the challenge at index 1, and a failure when it
 * returns the challenge alone or a blank. The network cases point the manager first at the
 * fixture's refusing server, then at a port where nothing listens.
 */
using System;
using System.Diagnostics;
using Xunit;
using ZENBERA;
using static Landscape.Tests.Licence.LicenceFixture;

namespace Landscape.Tests.Licence
{
    /// <summary>
    /// The licence check every licensed command makes: BQPMManage.CheckLicense_V3, decrypted, must
    /// hold the caller's string at index 1 only when the module is licensed.
    /// </summary>
    [Collection("Licence")]
    public class LicenceCheckTests
    {
        private readonly LicenceFixture fixture;

        public LicenceCheckTests(LicenceFixture fixture) => this.fixture = fixture;

        [Fact]
        public void A_working_standalone_licence_wraps_the_challenge()
        {
            // A 30-day licence for module 7, with a last sync just now, is one the manager
            // accepts.
            fixture.Seed(null, DateTime.UtcNow, NewLicence(7, 30));
            var manager = new BQPMManage(7) { LicenseType = ZENBERA.NLM.LicenseType.Standalone };

            var answer = Encryption_V3.Decrypt(manager.CheckLicense_V3("Zq81"));

            Assert.Equal(1, answer.IndexOf("Zq81"));
            // The four-character challenge is wrapped to eight characters: one before it and three
            // after.
            Assert.Equal(8, answer.Length);
        }

        [Fact]
        public void An_expired_licence_and_no_licence_type_do_not_pass()
        {
            fixture.Seed(null, DateTime.UtcNow, NewLicence(7, -1));
            var standalone = new BQPMManage(7) { LicenseType = ZENBERA.NLM.LicenseType.Standalone };
            // With an expired licence, the answer decrypts to the bare challenge, which sits at
            // index 0 and not 1.
            Assert.Equal("Zq81", Encryption_V3.Decrypt(standalone.CheckLicense_V3("Zq81")));

            var fresh = new BQPMManage(7);
            var raw = fresh.CheckLicense_V3("Zq81");
            // Without a licence type the raw answer is a single space and is never encrypted.
            Assert.Equal(" ", raw);
            Assert.NotEqual(1, Encryption_V3.Decrypt(raw).IndexOf("Zq81"));
            Assert.Equal("Not working. Please select one License Type.", fresh.Status);
        }

        [Fact]
        public void The_manager_reads_back_the_settings_it_wrote()
        {
            var manager = new BQPMManage(7)
            {
                LicenseType = ZENBERA.NLM.LicenseType.Standalone,
                ServerNameOrIp = " licence-host ",
                ServerPort = 4100,
            };
            Assert.Equal(ZENBERA.NLM.LicenseType.Standalone, manager.LicenseType);
            // The server name is stored trimmed, and null reads back as an empty string.
            Assert.Equal("licence-host", manager.ServerNameOrIp);
            Assert.Equal(4100, manager.ServerPort);

            manager.ServerNameOrIp = null;
            Assert.Equal("", manager.ServerNameOrIp);
        }

        [Fact]
        public void A_refusing_network_server_gives_no_licence_and_releases_nothing()
        {
            var manager = new BQPMManage(7)
            {
                LicenseType = ZENBERA.NLM.LicenseType.Network,
                ServerNameOrIp = "127.0.0.1",
                ServerPort = fixture.Network.Port,
            };

            Assert.Equal("Zq81", Encryption_V3.Decrypt(manager.CheckLicense_V3("Zq81")));
            // The refusal reason from the server reaches Status, and the request names the module
            // as ModuleNo 7.
            Assert.Contains(LicenseServers.NetworkLicenseServerStandIn.Reason, manager.Status);
            Assert.Contains("\"ModuleNo\":7", fixture.Network.Requests[0]);
            manager.Dispose();

            var watch = Stopwatch.StartNew();
            var nobody = new BQPMManage(7)
            {
                LicenseType = ZENBERA.NLM.LicenseType.Network,
                ServerNameOrIp = "127.0.0.1",
                ServerPort = LicenseServers.LicenseApiStandIn.FreePort(),
            };
            Assert.Equal("Zq81", Encryption_V3.Decrypt(nobody.CheckLicense_V3("Zq81")));
            Assert.StartsWith("Not working", nobody.Status);
            nobody.Dispose();
            // A failed connection must end in under ten seconds rather than hang.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        }
    }
}
