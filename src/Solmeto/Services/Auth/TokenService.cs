using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Solmeto.Services.Auth
{
    /// <summary>
    /// URL-safe base64 without padding, as used in JWT segments.
    /// </summary>
    internal static class Base64Url
    {
        public static string Encode(byte[] data) =>
            Convert.ToBase64String(data)
                   .Replace('+', '-')
                   .Replace('/', '_')
                   .TrimEnd('=');

        public static byte[] Decode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding stripped by Encode: a length of 2 mod 4 needs "==", 3 needs
            // "=", and 1 mod 4 is left to fail in FromBase64String.
            s += (s.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
            return Convert.FromBase64String(s);
        }
    }

    /// <summary>
    /// Issues and checks HS256 JWTs signed with a per-machine key kept in the credential store.
    /// </summary>
    public sealed class TokenService
    {
        private const string VaultResource = "Solmeto_JwtSigningKey";
        private const string VaultUsername = "signing_key";
        private const int TokenLifetimeHours = 1;

        private readonly byte[] _signingKey;

        public TokenService()
        {
            _signingKey = LoadOrCreateSigningKey();
        }

        /// <summary>
        /// Tokens last one hour; jti makes two tokens issued in the same second still differ.
        /// </summary>
        public string Generate(string userId, string email)
        {
            var header = EncodeJson("""{"alg":"HS256","typ":"JWT"}""");

            var now = DateTimeOffset.UtcNow;
            var payloadJson = JsonSerializer.Serialize(new
            {
                sub    = userId,
                email,
                iat    = now.ToUnixTimeSeconds(),
                exp    = now.AddHours(TokenLifetimeHours).ToUnixTimeSeconds(),
                jti    = Guid.NewGuid().ToString("N"),
            });

            var payload       = EncodeJson(payloadJson);
            var headerPayload = header + "." + payload;

            using var hmac    = new HMACSHA256(_signingKey);
            // The signature covers the encoded header and payload text, which is pure base64url,
            // so ASCII encoding is exact.
            var sigBytes      = hmac.ComputeHash(Encoding.ASCII.GetBytes(headerPayload));

            return headerPayload + "." + Base64Url.Encode(sigBytes);
        }

        /// <summary>
        /// Returns null for any malformed, badly signed or expired token; exceptions never escape.
        /// </summary>
        internal TokenClaims? Validate(string token)
        {
            var parts = token.Split('.');
            if (parts.Length != 3)
            {
                return null;
            }

            try
            {
                var headerPayload = parts[0] + "." + parts[1];

                using var hmac     = new HMACSHA256(_signingKey);
                var expectedSig    = hmac.ComputeHash(Encoding.ASCII.GetBytes(headerPayload));
                var providedSig    = Base64Url.Decode(parts[2]);

                // Constant-time comparison, and the signature is checked before the payload is
                // parsed.
                if (!CryptographicOperations.FixedTimeEquals(expectedSig, providedSig))
                {
                    return null;
                }

                var payloadBytes = Base64Url.Decode(parts[1]);
                using var doc    = JsonDocument.Parse(Encoding.UTF8.GetString(payloadBytes));
                var root         = doc.RootElement;

                var exp = root.GetProperty("exp").GetInt64();
                // A token is still valid in the very second equal to exp.
                if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > exp)
                {
                    return null;
                }

                return new TokenClaims(
                    UserId:    root.GetProperty("sub").GetString()!,
                    Email:     root.GetProperty("email").GetString()!,
                    ExpiresAt: DateTimeOffset.FromUnixTimeSeconds(exp));
            }
            catch
            {
                return null;
            }
        }

        private static string EncodeJson(string json) =>
            Base64Url.Encode(Encoding.UTF8.GetBytes(json));

        /// <summary>
        /// The key is created once and reused across runs, so tokens issued earlier keep
        /// validating.
        /// </summary>
        private static byte[] LoadOrCreateSigningKey()
        {
            var vault = new Windows.Security.Credentials.PasswordVault();
            try
            {
                var credential = vault.Retrieve(VaultResource, VaultUsername);
                credential.RetrievePassword();
                return Convert.FromBase64String(credential.Password);
            }
            catch (COMException)
            {
            }

            // 32 random bytes, matching the SHA-256 block-friendly key size for HMAC.
            var newKey = RandomNumberGenerator.GetBytes(32);
            vault.Add(new Windows.Security.Credentials.PasswordCredential(
                VaultResource, VaultUsername, Convert.ToBase64String(newKey)));

            return newKey;
        }
    }

    internal sealed record TokenClaims(string UserId, string Email, DateTimeOffset ExpiresAt);
}
