/*
 * Wraps the three license endpoints (activate, validate, deactivate) behind one private POST
 * helper that maps HTTP status codes to LicenseCall values and returns the parsed JSON body only
 * on success. Each public method sends an anonymous payload whose property names become the JSON
 * field names, then reads only the fields it needs from the reply. One shared HttpClient with a
 * 15-second timeout serves every call. LicenseConfig.UseTestMode picks the test or live host.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace lorveTra
{
    // What an HTTP call to a license endpoint came back with.
    internal enum LicenseCall { Ok, NotFound, Forbidden, Unprocessable, ServerError, Unreachable }

    // A validate answer: only Invalid may lock someone out.
    internal enum ValidateOutcome { Valid, Invalid, Inconclusive }

    // Calls the public Dodo Payments license endpoints straight over HTTPS. These endpoints need
    // no API key, so nothing secret ships in the app.
    internal static class DodoClient
    {
        /// <summary>
        /// One client lives for the whole process, so repeated calls reuse connections instead of
        /// opening a new socket each time.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();

        private static HttpClient CreateClient()
        {
            // A request slower than 15 seconds is cancelled, and PostAsync turns that cancellation
            // into LicenseCall.Unreachable.
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("lorveTra");
            return client;
        }

        /// <summary>
        /// This is read on every call, so each request goes to the host that matches the current
        /// setting.
        /// </summary>
        private static string BaseUrl => LicenseConfig.UseTestMode
            ? "https://test.dodopayments.com"
            : "https://live.dodopayments.com";

        // Turns a key (and this computer's name) into an instance id, which is what every later
        // check is based on. The name is only a label for the activations list on dodopayments.com.
        public static async Task<(LicenseCall Call, string? InstanceId, string? ProductId)> ActivateAsync(string key, string deviceName)
        {
            var (call, json) = await PostAsync("/licenses/activate", new { license_key = key, name = deviceName });
            // Any non-success status ends here with no ids. So does a success whose body is empty
            // or cannot be parsed.
            if (call != LicenseCall.Ok || json is null) return (call, null, null);

            var root = json.Value;
            // The instance id is the top-level "id". The product id sits inside a nested "product"
            // object and is null if that object is missing or has another shape.
            var instanceId = root.TryGetProperty("id", out var id) ? id.GetString() : null;
            var productId = root.TryGetProperty("product", out var product) && product.ValueKind == JsonValueKind.Object
                && product.TryGetProperty("product_id", out var pid) ? pid.GetString() : null;

            // A 2xx reply with no usable instance id is reported as ServerError, so callers never
            // get Ok without one. A missing product id alone still counts as Ok.
            return string.IsNullOrEmpty(instanceId)
                ? (LicenseCall.ServerError, null, null)
                : (LicenseCall.Ok, instanceId, productId);
        }

        // Asks whether a stored key + instance id still pass. The distinction matters: only an
        // explicit "not found" / "valid: false" may lock someone out - everything else is shrugged
        // off and retried later.
        public static async Task<ValidateOutcome> ValidateAsync(string key, string instanceId)
        {
            var (call, json) = await PostAsync("/licenses/validate", new { license_key = key, license_key_instance_id = instanceId });
            // A 404 is the only HTTP status treated as a definite no.
            if (call == LicenseCall.NotFound) return ValidateOutcome.Invalid;
            // Unreachable, 403, 422, other errors, or a success with no "valid" field all give
            // Inconclusive, so the caller keeps the license.
            if (call != LicenseCall.Ok || json is null || !json.Value.TryGetProperty("valid", out var valid))
                return ValidateOutcome.Inconclusive;
            // Only a JSON true counts as Valid. false, null or the string "true" all yield
            // Invalid.
            return valid.ValueKind == JsonValueKind.True ? ValidateOutcome.Valid : ValidateOutcome.Invalid;
        }

        // Deactivates this computer, which is how someone frees a seat to move a key.
        public static async Task<LicenseCall> DeactivateAsync(string key, string instanceId)
        {
            var (call, _) = await PostAsync("/licenses/deactivate", new { license_key = key, license_key_instance_id = instanceId });
            // The response body is discarded, and callers decide from the status alone.
            return call;
        }

        private static async Task<(LicenseCall Call, JsonElement? Json)> PostAsync(string path, object payload)
        {
            try
            {
                using var response = await Http.PostAsJsonAsync(BaseUrl + path, payload);
                int status = (int)response.StatusCode;
                // For example, 201 maps to Ok, while 409 or 500 map to ServerError.
                var call = status switch
                {
                    >= 200 and < 300 => LicenseCall.Ok,
                    403 => LicenseCall.Forbidden,
                    404 => LicenseCall.NotFound,
                    422 => LicenseCall.Unprocessable,
                    _ => LicenseCall.ServerError
                };
                // Error replies are never read, so their bodies never reach callers.
                if (call != LicenseCall.Ok) return (call, null);

                string text = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(text)) return (call, null);
                try
                {
                    using var document = JsonDocument.Parse(text);
                    // Clone copies the root out of the document, which is disposed when this block
                    // exits. Without it the returned element would refer to released memory.
                    return (call, document.RootElement.Clone());
                }
                catch (JsonException)
                {
                    return (call, null);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
            {
                // Timeouts arrive as TaskCanceledException and network failures as
                // HttpRequestException, and both become Unreachable. Any other exception type
                // propagates to the caller.
                return (LicenseCall.Unreachable, null);
            }
        }
    }
}
