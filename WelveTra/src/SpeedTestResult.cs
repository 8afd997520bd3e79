/*
 * Plain data types for network speed tests: SpeedTestResult gathers the figures of one run, and
 * HostEntry describes a test server read from JSON through System.Text.Json.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace WelveTra
{
    public class SpeedTestResult
    {
        /// <summary>
        /// Nullable, so a run with no ping result can be told apart from a zero value.
        /// </summary>
        public long? Ping { get; set; }        
        public double DownloadMbps { get; set; }
        public double UploadMbps { get; set; }
        public string ServerName { get; set; } = "";
        public string DownloadServer { get; set; } = "";
        public string UploadServer { get; set; } = "";
    }

    public class HostEntry
    {
        /// <summary>
        /// JsonPropertyName maps the camelCase JSON keys onto these properties. UploadUrl has no
        /// initializer, so it stays null when its key is missing.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        
        [JsonPropertyName("downloadUrl")]
        public string DownloadUrl { get; set; } = "";
        
        [JsonPropertyName("downloadUrl10MB")]
        public string DownloadUrl10MB { get; set; } = "";
        
        [JsonPropertyName("uploadUrl")]
        public string UploadUrl { get; set; }
    }

}
