/*
 * Posts a usage record as JSON holding the serial, the version and the current UTC time, such as
 * {"serial":…,"version":…,"date":"…Z"}, to a fixed telemetry endpoint. The response and any
 * exception are ignored, so callers can await it without handling errors.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace API_Inspector
{
    public class UsageReporter
    {
        private static readonly HttpClient client;

        /// <summary>
        /// Runs once and creates a client with a 5-second timeout that every report shares.
        /// </summary>
        static UsageReporter()
        {
            client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(5);
        }

        public static async Task ReportUsageAsync(string serial, string version)
        {
            try
            {
                var payload = new
                {
                    serial,
                    version,
                    date = DateTime.UtcNow
                };

                string json = JsonSerializer.Serialize(payload);

                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                await client.PostAsync("https://telemetry.example/report.php", content);
                // intentionally ignore response
            }
            catch (Exception)
            {
                // intentionally ignore failures
            }
        }
    }
}
