/*
 * Holds the shared setup for the licence tests: a local licence API, a network server, and the
 * stored standalone state in the current user's registry. The collection definition turns off
 * parallel runs for the Licence collection, because every case writes the same registry value. The
 * constructor saves that value, and Dispose puts it back or removes it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DA.Common.SavedSettings;
using LicenseServers;
using Microsoft.Win32;
using Xunit;
using ZENBERA.NLM;

namespace Landscape.Tests.Licence
{
    /// <summary>
    /// One fixture instance is shared by all Licence classes, and no two of their tests run at
    /// once.
    /// </summary>
    [CollectionDefinition("Licence", DisableParallelization = true)]
    public class LicenceCollection : ICollectionFixture<LicenceFixture> { }

    /// <summary>
    /// Runs the licence stand-ins and keeps the user's stored licence: the stored value is put back
    /// when the collection ends.
    /// </summary>
    public class LicenceFixture : IDisposable
    {
        private const string KeyPath = @"Software\ZENBERA";
        /// <summary>
        /// Null when no state was stored, in which case Dispose deletes the value instead of
        /// writing one.
        /// </summary>
        private readonly object storedValue;

        public LicenseApiStandIn Api { get; } = new LicenseApiStandIn();
        public NetworkLicenseServerStandIn Network { get; } = new NetworkLicenseServerStandIn();

        public LicenceFixture()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
                storedValue = key?.GetValue(nameof(BQPM_SA_Settings));
        }

        /// <summary>
        /// Stores a fresh standalone state for the next case. It waits first for the last case's
        /// background check, which saves the whole state, to land.
        /// </summary>
        internal SavedSettingsRegistry<BQPM_SA_Settings> Seed(string apiAddress, DateTime lastSync, params LicenseItem[] licenses)
        {
            // A standalone client started by the previous case may still be saving its whole state
            // in the background. The pause lets that save finish before this seed overwrites it.
            Thread.Sleep(300);
            var store = new SavedSettingsRegistry<BQPM_SA_Settings>();
            var s = store.Instance;
            s.TryCount = 0;
            s.LastSync = lastSync;
            s.SessionKeys = new LicenseAPI.SessionKeys();
            s.Licenses = new List<LicenseItem>(licenses);
            s.Status = null;
            // Null selects the fixture's own API, while a test can pass an address with no server
            // behind it.
            s.ApiBaseAddress = apiAddress ?? Api.BaseAddress;
            store.Save();
            return store;
        }

        /// <summary>
        /// The licence starts one day ago and ends daysLeft days from now, so a negative value
        /// gives an expired licence. Without children, it covers only its own module.
        /// </summary>
        internal static LicenseItem NewLicence(int moduleNo, double daysLeft, string owner = null, params int[] children) => new LicenseItem
        {
            ActivationCode = "ABC",
            Email = "user@example.com",
            LicenseOwner = owner,
            ModuleNo = moduleNo,
            StartDate = DateTime.UtcNow.AddDays(-1),
            EndDate = DateTime.UtcNow.AddDays(daysLeft),
            ChildModules = new List<int>(children.Length > 0 ? children : new[] { moduleNo }),
            LicenseType = LicenseAPI.LicenseType.Standalone,
        };

        public void Dispose()
        {
            Api.Dispose();
            Network.Dispose();
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                // The false argument lets the delete pass when no value exists.
                if (storedValue != null) key.SetValue(nameof(BQPM_SA_Settings), storedValue);
                else key.DeleteValue(nameof(BQPM_SA_Settings), false);
            }
        }
    }
}
