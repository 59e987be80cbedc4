/*
 * Builds JSON:API request bodies for key validation and machine activation, sends both through one
 * POST helper that reads the body whatever the HTTP status, and maps the parsed JSON into result
 * records. The licence id that validation returns is the one activation needs.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ExcelWorksForRhino
{
    internal sealed record KeygenValidationResult(bool Success, string Message, string? LicenseId, DateTime? Expiry = null);

    internal sealed record KeygenActivationResult(bool Success, string Message, string? MachineId);

    /// <summary>
    /// Client of the Keygen-style licence API: validates a key for this computer's fingerprint and
    /// activates this computer as a machine of a licence. Network failures are thrown to the caller.
    /// </summary>
    internal sealed class KeygenClient(HttpClient http, string baseUrl, string account)
    {
        public async Task<KeygenValidationResult> ValidateKeyAsync(string key, string fingerprint)
        {
            var json = await PostAsync("licenses/actions/validate-key", new JsonObject
            {
                ["meta"] = new JsonObject { ["key"] = key, ["scope"] = new JsonObject { ["fingerprint"] = fingerprint } }
            }, null);
            var meta = json?["meta"];
            // A missing or unparseable expiry gives null; a parsed time is shifted to UTC, so
            // 12:00+02:00 becomes 10:00.
            var expiry = DateTime.TryParse((string?)json?["data"]?["attributes"]?["expiry"], null,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var date) ? date : (DateTime?)null;
            // Success needs meta.valid to be exactly true, so a null response counts as invalid;
            // the message prefers meta.detail, then the first error's detail.
            return new KeygenValidationResult(meta?["valid"]?.GetValue<bool>() == true,
                (string?)meta?["detail"] ?? ErrorDetail(json), (string?)json?["data"]?["id"], expiry);
        }

        public async Task<KeygenActivationResult> ActivateMachineAsync(string key, string licenseId, string fingerprint)
        {
            var json = await PostAsync("machines", new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["type"] = "machines",
                    ["attributes"] = new JsonObject { ["fingerprint"] = fingerprint, ["name"] = Environment.MachineName },
                    ["relationships"] = new JsonObject
                    {
                        ["license"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "licenses", ["id"] = licenseId } }
                    }
                }
            }, key);
            // Any errors member forces failure even when data.id is present.
            var machineId = json?["errors"] is null ? (string?)json?["data"]?["id"] : null;
            return machineId is null
                ? new KeygenActivationResult(false, ErrorDetail(json), null)
                : new KeygenActivationResult(true, "This computer is now activated.", machineId);
        }

        private async Task<JsonNode?> PostAsync(string path, JsonObject body, string? licenseKey)
        {
            // Trailing slashes are trimmed to avoid a double slash, and the account is escaped
            // because it sits in a path segment.
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{baseUrl.TrimEnd('/')}/v1/accounts/{Uri.EscapeDataString(account)}/{path}")
            {
                Content = JsonContent.Create(body, mediaType: new("application/vnd.api+json"))
            };
            request.Headers.Accept.ParseAdd("application/vnd.api+json");
            // Only activation passes a key here; validation carries the key in its body instead.
            if (licenseKey is not null)
                request.Headers.Authorization = new("License", licenseKey);
            using var response = await http.SendAsync(request);
            // The status code is not checked, so error responses are parsed too and their errors
            // array reaches ErrorDetail.
            var text = await response.Content.ReadAsStringAsync();
            // A blank body gives null, which the callers turn into a failed result; malformed JSON
            // makes Parse throw.
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        }

        /// <summary>
        /// Only the first error's detail is read; the fixed text covers a null response or an error
        /// without detail.
        /// </summary>
        private static string ErrorDetail(JsonNode? json)
            => (string?)json?["errors"]?[0]?["detail"] ?? "The licence server gave no answer.";
    }
}
