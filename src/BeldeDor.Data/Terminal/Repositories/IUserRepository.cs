using BeldeDor.Abstractions;
using BeldeDor.Data.Terminal.Entities;

namespace BeldeDor.Data.Terminal.Repositories;

/// <summary>
/// User CRUD + first-run/seed sorguları. Audit log kodları (AuditStore) ve
/// password hash hesabı (AuthService) burada DEĞİL — repository tarafından
/// dokunulmuyor, sadece ham veri erişimi.
/// </summary>
public interface IUserRepository : IRepositoryMarker
{
    /// <summary>
    /// Login girişi için kullanıcı + rol bilgisini getirir (is_active filter YOK).
    /// </summary>
    User? FindForLogin(string username);

    /// <summary>
    /// last_login'i (ISO-8601 UTC, "Z" eki olmadan) günceller.
    /// </summary>
    void UpdateLastLogin(int userId, string lastLogin);

    /// <summary>
    /// last_login'i CURRENT_TIMESTAMP (UTC) ile sıfırlar.
    /// </summary>
    void TouchLastLogin(int userId);

    /// <summary>
    /// Lets callers check a username before Add, which returns nothing to signal a clash.
    /// </summary>
    bool ExistsUsername(string username);

    void Add(User user);
    List<User> ListAll();

    /// <returns>Bir kayıt silindiyse true (false ise kayıt yoktu).</returns>
    bool DeleteById(int userId);

    /// <summary>
    /// is_active=1 filter YOK.
    /// </summary>
    User? FindById(int userId);

    /// <summary>
    /// The hash and the must-change flag are written together, and the hash arrives already
    /// computed, as the class comment says.
    /// </summary>
    void UpdateHashAndMustChange(int userId, string passwordHash, int mustChangePassword);
}
