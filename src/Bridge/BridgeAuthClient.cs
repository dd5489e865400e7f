/*
 * Sends a username-or-email and password as JSON to the bridge login endpoint and turns the reply
 * into a BridgeLoginResult instead of throwing. Every failure is reported through Ok = false and a
 * Message: a non-success HTTP status, malformed JSON, a JSON field of the wrong type, or a network
 * error or timeout. On a successful login it also reads permissions from the same JSON root
 * through BridgePermissionApiClient.Parse. A permission parse failure leaves Permissions null but
 * keeps Ok true.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalvaVik.Bridge;

/// <summary>
/// Login-only web authentication.
/// </summary>
internal sealed class BridgeAuthClient
{
    /// <summary>
    /// One client per instance, with a 10-second limit per request; a timeout throws, and the outer
    /// catch turns that into a failed result.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    internal sealed class BridgeLoginResult
    {
        public bool Ok { get; set; }
        public string Username { get; set; } = string.Empty;
        public int UserId { get; set; }
        public string RaceControlScope { get; set; } = string.Empty;
        public TalvaVik.Models.BridgeModulePermissions? Permissions { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public async Task<BridgeLoginResult> LoginAsync(string usernameOrEmail, string password)
    {
        try
        {
            var json = JsonSerializer.Serialize(new
            {
                username = usernameOrEmail,
                password = password
            });

            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                "https://race-portal.example/api/bridge/login/");

            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();

            // The body is read before the status check, but it is ignored on failure; a 401, for
            // example, yields the message "Erreur HTTP 401".
            if (!response.IsSuccessStatusCode)
            {
                return new BridgeLoginResult
                {
                    Ok = false,
                    Message = $"Erreur HTTP {(int)response.StatusCode}"
                };
            }

            using var doc = JsonDocument.Parse(text);

            var root = doc.RootElement;

            // A missing "ok" counts as false, but a non-boolean "ok" makes GetBoolean throw, which
            // the outer catch reports as a failed login.
            var ok =
                root.TryGetProperty("ok", out var okProp) &&
                okProp.GetBoolean();

            var username =
                root.TryGetProperty("username", out var userProp)
                    ? userProp.GetString() ?? string.Empty
                    : string.Empty;

            var message =
                root.TryGetProperty("message", out var msgProp)
                    ? msgProp.GetString() ?? string.Empty
                    : string.Empty;

            int userId = 0;
            // "user_id" wins over "id", and each is used only when it is a JSON number; a
            // non-integer or out-of-range number throws in GetInt32.
            if (root.TryGetProperty("user_id", out var userIdProp) && userIdProp.ValueKind == JsonValueKind.Number)
                userId = userIdProp.GetInt32();
            else if (root.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.Number)
                userId = idProp.GetInt32();

            string raceControlScope = string.Empty;
            if (root.TryGetProperty("race_control_scope", out var scopeProp))
                raceControlScope = scopeProp.GetString() ?? string.Empty;
            else if (root.TryGetProperty("scope", out var altScopeProp))
                raceControlScope = altScopeProp.GetString() ?? string.Empty;
            // Fallback scope built from the id, used only when no usable scope arrived and the id
            // is positive: user_id 42 with no scope gives "user:42", while id 0 leaves the scope
            // empty.
            if (string.IsNullOrWhiteSpace(raceControlScope) && userId > 0) raceControlScope = "user:" + userId;

            TalvaVik.Models.BridgeModulePermissions? permissions = null;
            if (ok)
            {
                try
                {
                    permissions = BridgePermissionApiClient.Parse(root);
                    permissions.PermissionsLoaded = true;
                    // Marks where the permissions came from: an empty SourceMessage becomes the
                    // fixed login text, and an existing "server" becomes "server · login".
                    permissions.SourceMessage = string.IsNullOrWhiteSpace(permissions.SourceMessage) ? "Permissions reçues au login" : permissions.SourceMessage + " · login";
                }
                catch { permissions = null; }
            }

            // A server message takes priority; otherwise a fixed accept or refuse text is chosen
            // from ok.
            return new BridgeLoginResult
            {
                Ok = ok,
                Username = username,
                UserId = userId,
                RaceControlScope = raceControlScope,
                Permissions = permissions,
                Message = string.IsNullOrWhiteSpace(message)
                    ? (ok ? "Connexion OK" : "Connexion refusée")
                    : message
            };
        }
        catch (Exception ex)
        {
            return new BridgeLoginResult
            {
                Ok = false,
                Message = ex.Message
            };
        }
    }
}
