/*
 * Posts an email address as JSON {"email":…} to a fixed telemetry endpoint. The response is not
 * read and every exception, including the 5-second timeout, is swallowed, so awaiting it never
 * throws.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace API_Inspector
{
    public static class SendEmail
    {
        /// <summary>
        /// A single client is reused for every send instead of being created per call.
        /// </summary>
        private static readonly HttpClient client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        public static async Task SendEmailAsync(string email)
        {
            try
            {
                var payload = new { email };

                string json = JsonSerializer.Serialize(payload);

                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                await client.PostAsync("https://telemetry.example/reportemail.php", content);
                // intentionally ignore response
            }
            catch (Exception)
            {
                // intentionally ignore failures
            }
        }
    }
}
