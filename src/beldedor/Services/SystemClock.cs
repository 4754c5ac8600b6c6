/*
 * Production IClock that returns the current UTC time from DateTimeOffset, shared through one
 * static instance.
 */
using beldedor.Interfaces;

namespace beldedor.Services
{
    // IClock 生产实现（直接封装 DateTimeOffset.UtcNow）。
    public sealed class SystemClock : IClock
    {
        public static readonly SystemClock Instance = new();

        // 私有构造函数强制单例：通过 Instance 获取唯一实例
        private SystemClock() { }

        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }
}
