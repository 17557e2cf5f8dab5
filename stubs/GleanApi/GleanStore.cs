// Stand-in for the app's backend: the in-memory state behind GleanApiHost — accounts, tokens,
// browser sign-in states, daily usage, plans and history. Billing always answers unpaid: every
// account is Free until a test calls GleanApiHost.SetTier.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Solmeto.Services.Auth;

namespace GleanApi
{
    /// <summary>One account of the stand-in; read and changed only under the store's lock.</summary>
    internal sealed class Account
    {
        public required string UserId { get; init; }

        public required string Email { get; init; }

        public string? DisplayName { get; set; }

        public required string PasswordHash { get; set; }

        public DateTimeOffset CreatedAt { get; init; }

        public string Tier { get; set; } = "Free";

        public DateTimeOffset? RenewsAt { get; set; }

        public DateOnly UsageDay { get; set; }

        public int UsageCount { get; set; }

        public List<string> History { get; } = new();

        /// <summary>Open event streams of this account; each gets the new tier name.</summary>
        public List<Channel<string>> TierStreams { get; } = new();

        public bool IsPaid => !string.Equals(Tier, "Free", StringComparison.OrdinalIgnoreCase);

        public UserProfile ToProfile() => new()
        {
            UserId = UserId,
            Email = Email,
            DisplayName = DisplayName,
            CreatedAt = CreatedAt,
            Tier = Tier,
        };
    }

    /// <summary>All state of the stand-in, guarded by one lock.</summary>
    internal sealed class GleanStore
    {
        public const int FreeDailyLimit = 20;

        private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        private readonly Lock _gate = new();
        private readonly PasswordHasher _hasher = new();
        private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
        private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (Account Account, long Exp)> _tokens = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _signIns = new(StringComparer.Ordinal);

        /// <summary>Creates the account and signs it in; the token is null when registration fails.</summary>
        public (RegistrationResult Result, string? Token) Register(string email, string password, string? displayName)
        {
            email = email.Trim();
            if (!EmailPattern.IsMatch(email))
            {
                return (RegistrationResult.Failure(RegistrationErrorType.InvalidEmail, "Invalid email address."), null);
            }

            if (password.Length < 8)
            {
                return (RegistrationResult.Failure(RegistrationErrorType.WeakPassword, "Password must be at least 8 characters."), null);
            }

            var hash = _hasher.Hash(password);
            lock (_gate)
            {
                if (_accounts.ContainsKey(email))
                {
                    return (RegistrationResult.Failure(RegistrationErrorType.EmailAlreadyRegistered, "An account with this email already exists."), null);
                }

                var account = new Account
                {
                    UserId = Guid.NewGuid().ToString("N"),
                    Email = email,
                    DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim(),
                    PasswordHash = hash,
                    CreatedAt = DateTimeOffset.UtcNow,
                };
                _accounts[email] = account;
                return (RegistrationResult.Success(account.UserId), IssueToken(account));
            }
        }

        /// <summary>Checks the password and issues a new token.</summary>
        public LoginResult Login(string email, string password)
        {
            Account? account;
            string? hash;
            lock (_gate)
            {
                _accounts.TryGetValue(email.Trim(), out account);
                hash = account?.PasswordHash;
            }

            if (account is null || hash is null || !_hasher.Verify(password, hash))
            {
                return LoginResult.Failure(LoginErrorType.InvalidCredentials, "Invalid email or password.");
            }

            lock (_gate)
            {
                return LoginResult.Success(IssueToken(account), account.ToProfile());
            }
        }

        /// <summary>The account of a "Bearer" header, or null for a missing, unknown, revoked or expired token.</summary>
        public Account? UserOf(string? authorization)
        {
            const string Scheme = "Bearer ";
            if (authorization is null || !authorization.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            lock (_gate)
            {
                return _tokens.TryGetValue(authorization[Scheme.Length..].Trim(), out var entry)
                    && entry.Exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? entry.Account : null;
            }
        }

        public void Revoke(string? authorization)
        {
            lock (_gate)
            {
                _tokens.Remove(authorization?["Bearer ".Length..].Trim() ?? string.Empty);
            }
        }

        public UserProfile Profile(Account account)
        {
            lock (_gate)
            {
                return account.ToProfile();
            }
        }

        public UserProfile Rename(Account account, string displayName)
        {
            lock (_gate)
            {
                account.DisplayName = displayName.Trim();
                return account.ToProfile();
            }
        }

        /// <summary>False when the current password is wrong or the new one is shorter than 8.</summary>
        public bool ChangePassword(Account account, string currentPassword, string newPassword)
        {
            string hash;
            lock (_gate)
            {
                hash = account.PasswordHash;
            }

            if (newPassword.Length < 8 || !_hasher.Verify(currentPassword, hash))
            {
                return false;
            }

            var newHash = _hasher.Hash(newPassword);
            lock (_gate)
            {
                account.PasswordHash = newHash;
            }

            return true;
        }

        /// <summary>Binds a browser sign-in to the state the app polls with.</summary>
        public void BindSignIn(string state, string token)
        {
            lock (_gate)
            {
                _signIns[state] = token;
            }
        }

        /// <summary>The token bound to the state; null while sign-in is not done.</summary>
        public string? SignInToken(string state)
        {
            lock (_gate)
            {
                return _signIns.GetValueOrDefault(state);
            }
        }

        public object Subscription(Account account)
        {
            lock (_gate)
            {
                return new
                {
                    tier = account.Tier,
                    status = account.IsPaid ? "active" : null,
                    renewsAt = account.RenewsAt,
                    billingInterval = account.IsPaid ? "monthly" : null,
                };
            }
        }

        /// <summary>Today's usage (UTC day), counting one more translation first when asked.</summary>
        public object Usage(Account account, bool increment)
        {
            lock (_gate)
            {
                var today = DateOnly.FromDateTime(DateTime.UtcNow);
                if (account.UsageDay != today)
                {
                    account.UsageDay = today;
                    account.UsageCount = 0;
                }

                if (increment)
                {
                    account.UsageCount++;
                }

                return new
                {
                    count = account.UsageCount,
                    limit = account.IsPaid ? -1 : FreeDailyLimit,
                    isOverLimit = !account.IsPaid && account.UsageCount >= FreeDailyLimit,
                };
            }
        }

        public void AddHistory(Account account, string sourceText)
        {
            lock (_gate)
            {
                account.History.Add(sourceText);
            }
        }

        public IReadOnlyList<string> HistoryOf(string email)
        {
            lock (_gate)
            {
                return _accounts.TryGetValue(email, out var account) ? account.History.ToList() : [];
            }
        }

        /// <summary>Sets the plan (paid plans renew in 30 days) and pushes the tier to open streams.</summary>
        public void SetTier(string email, string tier)
        {
            lock (_gate)
            {
                var account = _accounts[email];
                account.Tier = tier;
                account.RenewsAt = account.IsPaid ? DateTimeOffset.UtcNow.AddDays(30) : null;
                account.TierStreams.ForEach(s => s.Writer.TryWrite(tier));
            }
        }

        public Channel<string> OpenTierStream(Account account)
        {
            var stream = Channel.CreateUnbounded<string>();
            lock (_gate)
            {
                account.TierStreams.Add(stream);
            }

            return stream;
        }

        public void CloseTierStream(Account account, Channel<string> stream)
        {
            lock (_gate)
            {
                account.TierStreams.Remove(stream);
            }
        }

        /// <summary>A JWT-shaped token (sub, email, exp a week ahead), HMAC-signed; the caller holds the lock.</summary>
        private string IssueToken(Account account)
        {
            var now = DateTimeOffset.UtcNow;
            var exp = now.AddDays(7).ToUnixTimeSeconds();
            var header = Encode(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
            var payload = Encode(JsonSerializer.SerializeToUtf8Bytes(new
            {
                sub = account.UserId,
                email = account.Email,
                iat = now.ToUnixTimeSeconds(),
                exp,
                jti = Guid.NewGuid().ToString("N"),
            }));
            var signature = Encode(HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(header + "." + payload)));
            var token = $"{header}.{payload}.{signature}";
            _tokens[token] = (account, exp);
            return token;
        }

        private static string Encode(byte[] data) => System.Buffers.Text.Base64Url.EncodeToString(data);
    }
}
