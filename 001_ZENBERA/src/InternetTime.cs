using System;
using System.Diagnostics;
using System.Net.Http;
using DA.Common.SavedSettings;
using ZENBERA.NLM;

/// <summary>
/// The licence's trusted clock. It takes the time from the HTTP Date header of the licence host
/// (the ApiBaseAddress setting) and keeps it running with a Stopwatch, so a changed PC date does
/// not move it. While the host can't be reached, IsOnline is false and UtcNow is the PC's clock.
/// It never throws, and waits a few seconds at most.
/// </summary>
public class InternetTime
{
    private static readonly Lazy<InternetTime> instance = new Lazy<InternetTime>(() => new InternetTime(true));

    public static InternetTime Instance => instance.Value;

    private DateTime fetchedUtc;
    private readonly Stopwatch sinceFetch = new Stopwatch();

    public bool IsOnline { get; private set; }

    public DateTime UtcNow => IsOnline ? fetchedUtc + sinceFetch.Elapsed : DateTime.UtcNow;

    /// <param name="fetchNow">Ask the licence host for the time at once.</param>
    public InternetTime(bool fetchNow)
    {
        if (fetchNow) Fetch();
    }

    private void Fetch()
    {
        try
        {
            var address = new SavedSettingsRegistry<BQPM_SA_Settings>().Instance.ApiBaseAddress;
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
            using (var response = client.SendAsync(new HttpRequestMessage(HttpMethod.Head, address)).GetAwaiter().GetResult())
            {
                if (response.Headers.Date is DateTimeOffset date)
                {
                    fetchedUtc = date.UtcDateTime;
                    sinceFetch.Restart();
                    IsOnline = true;
                }
            }
        }
        catch
        {
            IsOnline = false;
        }
    }
}
