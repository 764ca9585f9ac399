// Server replacement (stand-in for the account server): issues and checks the signed JWTs (HS256) the
// app receives at sign-in and sends back as "Authorization: Bearer <token>".
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AlnoVio.Stubs.ApiServer
{
    public class Tokens
    {
        public static readonly TimeSpan AccessLifetime = TimeSpan.FromHours(12);
        public static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);

        private readonly byte[] _key;

        /// <summary>A null or empty key gives a random key, so tokens of an earlier start are refused.</summary>
        public Tokens(string key)
        {
            _key = string.IsNullOrEmpty(key) ? RandomNumberGenerator.GetBytes(32) : Encoding.UTF8.GetBytes(key);
        }

        /// <summary>Claims: user_id, account, exp, iat; a refresh token also carries refresh_token (its id).</summary>
        public string Issue(int userId, string account, bool refresh)
        {
            var now = DateTimeOffset.UtcNow;
            var payload = new JsonObject
            {
                ["user_id"] = userId,
                ["account"] = account,
                ["iat"] = now.ToUnixTimeSeconds(),
                ["exp"] = now.Add(refresh ? RefreshLifetime : AccessLifetime).ToUnixTimeSeconds()
            };
            if (refresh)
                payload["refresh_token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            return Sign(payload);
        }

        public string Sign(JsonObject payload)
        {
            var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            var body = B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
            return head + "." + body + "." + B64(Mac(head + "." + body));
        }

        /// <summary>The token's claims when the signature is ours and exp lies ahead; otherwise null.</summary>
        public JsonObject Validate(string token)
        {
            var parts = token?.Split('.');
            if (parts == null || parts.Length != 3)
                return null;
            try
            {
                var sig = Unb64(parts[2]);
                if (!CryptographicOperations.FixedTimeEquals(sig, Mac(parts[0] + "." + parts[1])))
                    return null;
                var claims = JsonNode.Parse(Unb64(parts[1])) as JsonObject;
                var exp = claims?["exp"]?.GetValue<long>() ?? 0;
                return exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? claims : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private byte[] Mac(string text)
        {
            using var h = new HMACSHA256(_key);
            return h.ComputeHash(Encoding.ASCII.GetBytes(text));
        }

        private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static byte[] Unb64(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }
}
