/*
 * Read model for a local account row, with role, display name, active flag, last login and a
 * forced-password-change flag.
 */
namespace beldedor.Models;

/// <summary>本地账号（users 表的读模型，不含密码哈希）。</summary>
public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    /// <summary>"admin" 或 "operator"。</summary>
    public string Role { get; set; } = "";
    public string FullName { get; set; } = "";
    public bool IsActive { get; set; }
    public string? LastLogin { get; set; }
    public bool MustChangePassword { get; set; }
}
