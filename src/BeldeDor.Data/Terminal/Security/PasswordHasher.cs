namespace BeldeDor.Data.Terminal.Security;

/// <summary>
/// BCrypt password hashes for local accounts.
/// </summary>
public static class PasswordHasher
{
    public static string Hash(string password) => BCrypt.Net.BCrypt.HashPassword(password);

    /// <summary>
    /// False for a wrong password, an empty stored value or one that is not a BCrypt hash.
    /// </summary>
    public static bool Verify(string password, string stored) =>
        IsBCrypt(stored) && BCrypt.Net.BCrypt.Verify(password, stored);

    /// <summary>BCrypt hashes start with $2a$, $2b$, $2x$ or $2y$.</summary>
    public static bool IsBCrypt(string? stored) =>
        stored is not null && stored.Length == 60 && stored.StartsWith("$2") && stored[3] == '$';
}
