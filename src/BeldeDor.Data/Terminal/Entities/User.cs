namespace BeldeDor.Data.Terminal.Entities;

/// <summary>
/// Local account. IsActive and MustChangePassword are int flags (1 = set).
/// </summary>
public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string Role { get; set; } = "";
    public string? FullName { get; set; }
    public int IsActive { get; set; } = 1;
    public string? CreatedAt { get; set; }
    public string? LastLogin { get; set; }
    public int MustChangePassword { get; set; }
}
