using System.Security.Cryptography;

namespace Solmeto.Services.Auth;

/// <summary>
/// PBKDF2-SHA256. Stored form is "{base64salt}:{base64hash}".
/// </summary>
public sealed class PasswordHasher
{
    private const int SaltSize = 32;
    private const int KeySize = 32;
    private const int Iterations = 310_000;
    private static readonly HashAlgorithmName Algorithm = HashAlgorithmName.SHA256;

    /// <summary>
    /// Lazy so the costly PBKDF2 run happens once, on first DummyVerify, and every later decoy
    /// check reuses the same stored form.
    /// </summary>
    private static readonly Lazy<string> DummyHash =
        new(() => new PasswordHasher().Hash("d5f8c2e1-not-a-real-password"));

    public string Hash(string password)
    {
        // A fresh random salt per call means hashing the same password twice gives different
        // strings; only Verify can compare them.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, Algorithm, KeySize);
        return $"{Convert.ToBase64String(salt)}:{Convert.ToBase64String(key)}";
    }

    /// <summary>
    /// Performs a hash and discards the result. Call this on the "user not
    /// found" path so the response time matches a real wrong-password attempt.
    /// </summary>
    public void DummyVerify(string password) => Verify(password, DummyHash.Value);

    public bool Verify(string password, string storedHash)
    {
        // A stored hash without exactly one colon is rejected before any key derivation runs.
        var parts = storedHash.Split(':');
        if (parts.Length != 2) return false;

        try
        {
            var salt = Convert.FromBase64String(parts[0]);
            var expected = Convert.FromBase64String(parts[1]);
            var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, Algorithm, KeySize);
            // Compares every byte regardless of where a mismatch occurs, so timing does not reveal
            // how much matched.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch
        {
            return false;
        }
    }
}
