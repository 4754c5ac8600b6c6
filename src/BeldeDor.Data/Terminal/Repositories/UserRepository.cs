/*
 * Reads and writes terminal user rows through TerminalDbContext and saves each change at once.
 * Lookups by id return null, and updates do nothing, when the user is missing.
 */
namespace BeldeDor.Data.Terminal.Repositories;

using Microsoft.EntityFrameworkCore;
using BeldeDor.Abstractions;
using BeldeDor.Data.Terminal.Entities;

/// <summary>EF Core 사용자 저장소</summary>
public class UserRepository : IUserRepository, IRepositoryMarker
{
    private readonly TerminalDbContext _db;
    public UserRepository(TerminalDbContext db) => _db = db;

    /// <summary>
    /// Returns the first user whose username matches; case sensitivity follows the database's
    /// comparison.
    /// </summary>
    public User? FindForLogin(string username) =>
        _db.Users.FirstOrDefault(u => u.Username == username);

    public void UpdateLastLogin(int userId, string lastLogin)
    {
        var u = _db.Users.Find(userId);
        if (u is null) return;
        u.LastLogin = lastLogin;
        _db.SaveChanges();
    }

    /// <summary>
    /// Stamps the last login with UTC now as a round-trip string.
    /// </summary>
    public void TouchLastLogin(int userId) =>
        UpdateLastLogin(userId, DateTime.UtcNow.ToString("O"));

    public bool ExistsUsername(string username) =>
        _db.Users.Any(u => u.Username == username);

    public void Add(User user)
    {
        _db.Users.Add(user);
        _db.SaveChanges();
    }

    public List<User> ListAll() => _db.Users.ToList();

    /// <summary>
    /// Returns false instead of failing when no user has this id.
    /// </summary>
    public bool DeleteById(int userId)
    {
        var u = _db.Users.Find(userId);
        if (u is null) return false;
        _db.Users.Remove(u);
        _db.SaveChanges();
        return true;
    }

    public User? FindById(int userId) => _db.Users.Find(userId);

    /// <summary>
    /// Stores the new hash and the must-change flag together in one save.
    /// </summary>
    public void UpdateHashAndMustChange(int userId, string passwordHash, int mustChangePassword)
    {
        var u = _db.Users.Find(userId);
        if (u is null) return;
        u.PasswordHash = passwordHash;
        u.MustChangePassword = mustChangePassword;
        _db.SaveChanges();
    }
}
