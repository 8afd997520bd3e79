/*
 * Fetches link URLs from a fixed endpoint and maps the JSON body onto LinkConfig, returning null
 * on any failure, timeout included, instead of throwing.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelveTra
{
    public class LinkConfig
    {
        public string forgot_password_url { get; set; }
        public string report_problem_url { get; set; }
        public string site_url { get; set; }
        public string postInstallUrl { get; set; }
    }

    public static class LinkUpdater
    {
        private static readonly HttpClient _http = new HttpClient();

        public static async Task<LinkConfig> FetchLinksAsync()
        {
            const string url = "https://api.vpnlinks.example/get-links";
            // One token covers both the request and the reading of the body, so the whole fetch is
            // bounded to five seconds.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                var response = await _http.GetAsync(url, cts.Token);
                response.EnsureSuccessStatusCode();
                var data = await response.Content.ReadAsStringAsync(cts.Token);
                // Matching is by exact property name, so the JSON keys must be spelled like these
                // names.
                return System.Text.Json.JsonSerializer.Deserialize<LinkConfig>(data);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
