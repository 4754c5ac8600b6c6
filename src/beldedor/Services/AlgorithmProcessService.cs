/*
 * Keeps the local algorithm service process running. Start asks the launch gate, spawns the
 * executable with the token and key in its environment, then fires a background readiness probe.
 * Once the service answers, the probe installs a timer that repeats health checks. Health lives in
 * LastKnownHealthy and changes go out through StatusChanged. Failures pass through Fail, which
 * also logs and sends telemetry. Probes reuse AnalysisService's health check against the
 * configured URL.
 */
using System.Diagnostics;
using beldedor.Options;
using Microsoft.Extensions.Options;
using Serilog;

namespace beldedor.Services;

/// <summary>
/// 本地算法服务进程管理：经启动闸门 spawn exe（带 launch token）→ 启动就绪探测 → 周期健康轮询。
/// 状态变化经 StatusChanged(running, reason) 推送；失败记遥测 algorithm.failed。
/// </summary>
public class AlgorithmProcessService
{
    private readonly AlgorithmOptions _opt;
    private readonly AlgorithmLaunchGate _gate;
    private readonly TelemetryService _telemetry;
    /// <summary>
    /// Each probe bounds itself with a cancellation token, so the client timeout is disabled.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly ILogger _log = Log.ForContext<AlgorithmProcessService>();
    private readonly object _lock = new();
    private Process? _process;
    private Timer? _healthTimer;

    /// <summary>(running, reason)：running=false 时 reason 为失败原因（可空）。</summary>
    public event Action<bool, string?>? StatusChanged;

    /// <summary>最近一次健康结论：null=未知，true=就绪，false=不可用。</summary>
    public bool? LastKnownHealthy { get; private set; }

    public string ServiceUrl { get; }

    public bool ExeFound => _gate.ExeFound;

    public AlgorithmProcessService(IOptions<TerminalOptions>? opt, AlgorithmLaunchGate gate, TelemetryService telemetry)
    {
        // Missing options fall back to AlgorithmOptions defaults.
        _opt = opt?.Value?.Algorithm ?? new AlgorithmOptions();
        _gate = gate;
        _telemetry = telemetry;
        ServiceUrl = _opt.ServiceUrl;
    }

    /// <summary>启动（幂等：进程在跑则不重复 spawn）。闸门拒绝、spawn 失败均不抛，经 StatusChanged 报告。</summary>
    public void Start()
    {
        lock (_lock)
        {
            // A live process makes Start a no-op, while an exited or never-started one is
            // replaced. The lock covers gate evaluation and spawn.
            if (_process is { HasExited: false }) return;
            var decision = _gate.Evaluate();
            if (!decision.Allowed)
            {
                Fail("gate", decision.Reason);
                return;
            }
            try
            {
                var psi = new ProcessStartInfo(_gate.ExePath)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(_gate.ExePath)!,
                };
                // launch token 与验签公钥经环境变量交给算法端（不进命令行）
                psi.Environment["OV_LAUNCH_TOKEN"] = decision.Token;
                psi.Environment["OV_LAUNCH_PUBKEY"] = decision.PublicKeyPem;
                _process = Process.Start(psi);
                _log.Information("算法服务进程已启动: {Exe} (pid {Pid})", _gate.ExePath, _process?.Id);
            }
            catch (Exception ex)
            {
                Fail("spawn", ex.Message, ex);
                return;
            }
        }
        // The probe is not awaited and runs outside the lock, so Start returns at once.
        _ = ProbeStartupAsync();
    }

    /// <summary>启动就绪探测：StartupProbeAttempts 次、间隔 StartupProbeIntervalMs；就绪后按 HealthCheckIntervalMs 轮询。</summary>
    private async Task ProbeStartupAsync()
    {
        // Example: with 10 attempts every 500 ms, the service has about five seconds plus probe
        // time to answer before startup is reported as failed.
        for (int i = 0; i < _opt.StartupProbeAttempts; i++)
        {
            if (await ProbeAsync())
            {
                SetHealthy(true, null);
                // Any earlier timer is disposed first, so a restart does not leave two polling
                // loops.
                _healthTimer?.Dispose();
                _healthTimer = new Timer(_ => { _ = CheckHealthAsync(); }, null,
                    _opt.HealthCheckIntervalMs, _opt.HealthCheckIntervalMs);
                return;
            }
            await Task.Delay(_opt.StartupProbeIntervalMs);
        }
        Fail("startup", "not_ready");
    }

    /// <summary>探测一次并更新 LastKnownHealthy（变化时推送 StatusChanged）。</summary>
    public async Task<bool> CheckHealthAsync()
    {
        var ok = await ProbeAsync();
        // A drop from healthy goes through Fail and so also records telemetry. Other outcomes
        // notify only when the value changes.
        if (!ok && LastKnownHealthy == true)
            Fail("health", "unhealthy");
        else
            SetHealthy(ok, ok ? null : "unhealthy");
        return ok;
    }

    private Task<bool> ProbeAsync() =>
        AnalysisService.ProbeHealthAsync(_http, ServiceUrl, TimeSpan.FromSeconds(_opt.HealthCheckTimeoutSeconds));

    private void Fail(string stage, string? reason, Exception? ex = null)
    {
        _log.Warning(ex, "算法服务不可用: stage={Stage} reason={Reason}", stage, reason);
        _telemetry.CaptureEvent("algorithm.failed", new { stage, reason }, ex);
        LastKnownHealthy = false;
        StatusChanged?.Invoke(false, reason);
    }

    private void SetHealthy(bool ok, string? reason)
    {
        // Skips the notification when the state is unchanged.
        if (LastKnownHealthy == ok) return;
        LastKnownHealthy = ok;
        StatusChanged?.Invoke(ok, reason);
    }
}
