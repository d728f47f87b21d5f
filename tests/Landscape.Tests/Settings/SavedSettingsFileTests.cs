/*
 * Round-trips PointFromCurveSettings through a SavedSettingsFile at a temporary path. It checks
 * the JSON property names the file writes and checks that an unreadable file yields default
 * settings. The finally block deletes the file whether or not an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using DA.Common.SavedSettings;
using Landscape.Services.PointFromCurve;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Landscape.Tests.Settings
{
    public class SavedSettingsFileTests
    {
        private const string AppName = Landscape.Common.Constants.AppName;

        /// <summary>
        /// Saved settings keep their short JSON keys and read back; a corrupt file gives new settings.
        /// </summary>
        [Fact]
        public void Settings_keep_their_keys_and_a_corrupt_file_gives_defaults()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            try
            {
                var file = new SavedSettingsFile<PointFromCurveSettings>(AppName, path);
                file.Instance.IsAddPointOnCurve = true;
                file.Instance.LineSpacing = 1.5;
                file.Instance.VerticalOffset = -2;
                file.Save();

                // The file is expected to hold exactly the eight keys P1 to P8, in that order.
                Assert.Equal(Enumerable.Range(1, 8).Select(i => "P" + i), JObject.Parse(File.ReadAllText(path)).Properties().Select(p => p.Name));
                var read = new SavedSettingsFile<PointFromCurveSettings>(AppName, path).Instance;
                Assert.True(read.IsAddPointOnCurve);
                Assert.Equal(1.5, read.LineSpacing);
                Assert.Equal(-2, read.VerticalOffset);

                // Truncated JSON cannot be parsed; loading it must fall back to new default
                // settings rather than throw.
                File.WriteAllText(path, "{\"P2\": [");
                var fresh = new SavedSettingsFile<PointFromCurveSettings>(AppName, path).Instance;
                Assert.False(fresh.IsAddPointOnCurve);
                // The default LineSpacing is 200 / 304.8, about 0.656.
                Assert.Equal(200 / 304.8, fresh.LineSpacing);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
