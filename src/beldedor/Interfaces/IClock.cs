/*
 * Supplies the current UTC time through UtcNow so callers can replace the clock.
 */
namespace beldedor.Interfaces;

/// <summary>时钟抽象（授权时钟回拨/同步到期判断用；测试可注入固定时钟）。</summary>
public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
