using System.Diagnostics;

namespace beldedor.Services;

/// <summary>
/// 只读包装流：按实际读取量回报 (百分比 0-100, 速度 KB/s)，百分比变化时才回报一次。
/// </summary>
internal sealed class ProgressStream : Stream
{
    private readonly Stream _inner;
    private readonly long _total;
    private readonly IProgress<(int percent, int speedKBps)>? _progress;
    private readonly Stopwatch _watch = Stopwatch.StartNew();
    private long _read;
    /// <summary>
    /// Starting at -1 makes the first read report, even at 0 %.
    /// </summary>
    private int _lastPercent = -1;

    public ProgressStream(Stream inner, long total, IProgress<(int percent, int speedKBps)>? progress)
    {
        _inner = inner;
        _total = total;
        _progress = progress;
    }

    private int Advance(int n)
    {
        _read += n;
        // Integer division floors, so 1,500 of 2,000 bytes gives 75. A total of zero or less
        // always reports 100.
        var percent = _total > 0 ? (int)(_read * 100 / _total) : 100;
        if (_progress != null && percent != _lastPercent)
        {
            _lastPercent = percent;
            // Speed is the average since construction, and the 1 ms floor avoids dividing by zero.
            // For example, 3,072 KB read after 2 s gives 1,536 KB/s.
            var seconds = Math.Max(_watch.Elapsed.TotalSeconds, 0.001);
            _progress.Report((percent, (int)(_read / 1024 / seconds)));
        }
        return n;
    }

    public override int Read(byte[] buffer, int offset, int count) => Advance(_inner.Read(buffer, offset, count));

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _total;
    public override long Position { get => _read; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
