/*
 * Keeps the optional password as a base64 salt and PBKDF2-SHA256 hash in the settings; Set writes
 * both, Clear empties both, and Matches rehashes an attempt with the stored salt.
 */
using System.Security.Cryptography;

namespace Drabedex.Core;

/// <summary>The owner's optional password.</summary>
public static class Lock
{
    private const int Rounds = 310_000;

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Rounds, HashAlgorithmName.SHA256, 32);

    public static bool IsSet(Db db) => db.LoadSettings().PasswordHash.Length > 0;

    public static void Set(Db db, string password)
    {
        // A new salt on each Set, so the same password stored twice gives different hashes.
        var salt = RandomNumberGenerator.GetBytes(16);
        db.Change(s =>
        {
            s.PasswordSalt = Convert.ToBase64String(salt);
            s.PasswordHash = Convert.ToBase64String(Hash(password, salt));
        });
    }

    public static void Clear(Db db) => db.Change(s => { s.PasswordSalt = ""; s.PasswordHash = ""; });

    /// <returns>True also when no password is set — the lock never blocks an unprotected Drabedex.</returns>
    public static bool Matches(Db db, string password)
    {
        var s = db.LoadSettings();
        if (s.PasswordHash.Length == 0) return true;
        try
        {
            // Compares in constant time, so timing does not reveal how many leading bytes matched.
            return CryptographicOperations.FixedTimeEquals(
                Hash(password, Convert.FromBase64String(s.PasswordSalt)),
                Convert.FromBase64String(s.PasswordHash));
        }
        catch (FormatException)
        {
            // A stored salt or hash that is not valid base64 counts as a wrong password.
            return false;
        }
    }
}
