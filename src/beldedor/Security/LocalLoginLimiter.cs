/*
 * Counts consecutive failed local logins per username and locks that username for a configured
 * number of minutes once the count reaches the configured maximum. Callers check IsLocked before
 * authenticating, call RecordFailure on a wrong password and call Reset on success. All state is
 * one dictionary guarded by one lock, so the methods may be called from concurrent threads.
 */
using Microsoft.Extensions.Options;
using beldedor.Interfaces;
using beldedor.Options;

namespace beldedor.Security;

/// <summary>
/// 本地账号密码输错计数 + 锁定。
/// 仅用于本地账号 fail-closed 计数 —— 不调 Server 接口。
/// 状态在内存（重启清零）。
/// </summary>
public class LocalLoginLimiter
{
    /// <summary>
    /// DateTimeOffset.MinValue marks "not locked", so any real lock time compares greater than it.
    /// </summary>
    private static readonly DateTimeOffset NotLocked = DateTimeOffset.MinValue;

    private readonly IClock _clock;
    private readonly int _maxFailures;
    private readonly TimeSpan _lockout;
    private readonly object _gate = new();

    // username -> (连续失败次数, 锁到何时；NotLocked 表示未锁定)
    private readonly Dictionary<string, (int Failures, DateTimeOffset LockedUntil)> _state = new();

    public LocalLoginLimiter(IClock clock, IOptions<TerminalOptions> options)
    {
        _clock = clock;
        _maxFailures = options.Value.Security.LoginMaxFailures;
        _lockout = TimeSpan.FromMinutes(options.Value.Security.LoginLockoutMinutes);
    }

    /// <summary>该账号是否仍在锁定内 —— 锁定内 fail-closed 拒绝。锁定期过自动解除（重新计数）。</summary>
    public bool IsLocked(string username, out TimeSpan remaining)
    {
        remaining = TimeSpan.Zero;
        if (string.IsNullOrEmpty(username)) return false;

        lock (_gate)
        {
            if (!_state.TryGetValue(username, out var s)) return false;
            if (s.LockedUntil <= NotLocked) return false;            // 未锁定
            var now = _clock.UtcNow;
            // An expired lock removes the whole entry, so the next failure starts counting from
            // zero.
            if (now >= s.LockedUntil) { _state.Remove(username); return false; }    // 锁定已解除
            remaining = s.LockedUntil - now;
            return true;
        }
    }

    /// <summary>登录失败 —— 失败计数 ++；达到阈值则锁定 + 复位计数。</summary>
    public void RecordFailure(string username)
    {
        if (string.IsNullOrEmpty(username)) return;
        lock (_gate)
        {
            // 锁定期过 = 已解除，重新计数
            if (!_state.TryGetValue(username, out var s)) s = (0, NotLocked);
            if (s.LockedUntil > NotLocked && _clock.UtcNow >= s.LockedUntil) s = (0, NotLocked);

            var newFailures = s.Failures + 1;
            var newLocked = s.LockedUntil;   // 锁定期内的失败不解除锁定
            // Example: with a maximum of 3, the third failure locks until now plus the lockout and
            // zeroes the count. Failures while still locked keep counting and can extend the lock.
            if (newFailures >= _maxFailures)
            {
                newLocked = _clock.UtcNow + _lockout;
                newFailures = 0;         // 解锁后重新计数
            }
            _state[username] = (newFailures, newLocked);
        }
    }

    /// <summary>登录成功 —— 清除该账号的计数 + 锁定。</summary>
    public void Reset(string username)
    {
        if (string.IsNullOrEmpty(username)) return;
        lock (_gate) _state.Remove(username);
    }
}
