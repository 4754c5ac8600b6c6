namespace beldedor.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using beldedor.Models;
using Serilog;

/// <summary>
/// Service for discovering BeldeDor readers on the local network via mDNS and device scanning.
/// </summary>
public class MdnsDiscoveryService
{
    private readonly ILogger _log = Log.ForContext<MdnsDiscoveryService>();
    private const string MdnsAddress = "224.0.0.251";
    private const int MdnsPort = 5353;
    /// <summary>
    /// Raised while the result list's lock is held, on whichever thread the probe or mDNS receive
    /// continues on. Other probes wait on that lock while a handler runs.
    /// </summary>
    public event Action<DiscoveredDevice>? DeviceFound;

    /// <summary>
    /// Discover BeldeDor readers on the local network.
    /// 优先探测 USB slot RNDIS 网关（`192.168.{42+N}.1`），未命中时回退网段扫描。
    /// </summary>
    /// <param name="timeoutMs">网段扫描与 mDNS 查询的超时（毫秒）。</param>
    /// <param name="ct">取消令牌；取消后探测循环和 HTTP 调用立刻停止。</param>
    public async Task<List<DiscoveredDevice>> DiscoverAsync(int timeoutMs = 5000, CancellationToken ct = default)
    {
        // Shared by all probe tasks and the mDNS listener; each writer locks it before checking
        // for duplicates and adding.
        var devices = new List<DiscoveredDevice>();
        // 禁用系统 HTTP 代理：
        // Windows 代理设置（代理脚本 / 系统代理）会让 .NET HttpClient 把 192.168.42.x 也
        // 路由到代理而 timeout，导致在线的 reader 被搜索漏掉
        // 用 new HttpClientHandler{ Proxy = null, UseProxy = false } 强制直连
        var handler = new HttpClientHandler { Proxy = null, UseProxy = false };
        // Each request is cut off after 1 s, which bounds how long an unanswering address holds a
        // semaphore slot.
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(1000) };

        try
        {
            // 第 1 步：USB slot RNDIS 探测（8 个网关，1s 超时，20 并发）
            // 命中即返回，跳过全网段扫描
            var semaphore = new SemaphoreSlim(20);
            var tasks = new List<Task>();

            foreach (var ip in UsbSlotGatewayIps())
            {
                if (ct.IsCancellationRequested) break;
                // A slot is taken before each task starts and released in ProbeDeviceAsync's
                // finally, so at most 20 requests are in flight; with eight gateways, none waits
                // here.
                await semaphore.WaitAsync(ct);
                tasks.Add(ProbeDeviceAsync(http, ip, 80, devices, semaphore, ct));
            }

            // 开发环境（OV_DEV=1）追加本机模拟端口
            if (Environment.GetEnvironmentVariable("OV_DEV") == "1")
            {
                // A missing or non-numeric OV_SIM_READER_PORT falls back to 80. The simulator
                // probe belongs to the USB-slot phase, so a hit on it also skips the subnet sweep.
                int simPort = int.TryParse(Environment.GetEnvironmentVariable("OV_SIM_READER_PORT"), out var p) ? p : 80;
                await semaphore.WaitAsync(ct);
                tasks.Add(ProbeDeviceAsync(http, "127.0.0.1", simPort, devices, semaphore, ct));
            }

            // 等所有 USB slot 任务完成
            await Task.WhenAll(tasks);

            // 如果 USB slot 命中，直接返回
            if (devices.Count > 0)
            {
                _log.Information("设备搜索：USB slot 命中 {Count} 台 {List}", devices.Count,
                    string.Join(", ", devices.Select(d => d.IpAddress + "(" + (d.DeviceId ?? "?") + ")")));
                return devices;
            }
            // Cleared so the later wait covers only subnet probes; the same semaphore is reused,
            // since the finished USB probes have returned all their slots.
            tasks.Clear();

            // 第 2 步：USB slot 未命中 → 回退 IP 网段扫描（每个网段 254 个 IP）
            var scanIps = GetScanTargetIps();
            // Empty only when no adapter qualified and the local-address fallback also found
            // nothing; mDNS is not attempted in that case.
            if (scanIps.Count == 0)
            {
                _log.Warning("设备搜索：USB slot 未命中，且未找到可用网卡（全部 Down 或均为虚拟网卡）");
                return devices;
            }
            _log.Information("设备搜索：USB slot 未命中，回退扫描 {Count} 个网段 {Subnets}", scanIps.Count,
                string.Join(", ", scanIps.Select(i => i[..i.LastIndexOf('.')] + ".x")));

            foreach (var baseIp in scanIps)
            {
                var parts = baseIp.Split('.');
                string subnetPrefix = $"{parts[0]}.{parts[1]}.{parts[2]}";
                // 统一扫完整的 /24 网段（1-254），只支持 IPv4 子网扫描
                for (int host = 1; host <= 254; host++)
                {
                    // Cancellation stops queuing for this subnet; the outer loop continues, but
                    // each later subnet breaks at once, so no further probes are queued.
                    if (ct.IsCancellationRequested) break;
                    string targetIp = $"{subnetPrefix}.{host}";
                    await semaphore.WaitAsync(ct);
                    tasks.Add(ProbeDeviceAsync(http, targetIp, 80, devices, semaphore, ct));
                }
            }

            // 等待任务完成或超时
            var allTasks = Task.WhenAll(tasks);
            var timeoutTask = Task.Delay(timeoutMs, ct);
            // Whichever finishes first ends the wait, and probes still running after timeoutMs are
            // not awaited; two subnets mean 508 probes, run 20 at a time.
            await Task.WhenAny(allTasks, timeoutTask);

            // 尝试 mDNS 查询（可选，不影响扫描结果）
            try
            {
                // Runs after the sweep wait whatever its outcome and adds to the same list; the
                // method catches its own errors, and this catch covers the rest.
                await SendMdnsQueryAsync(timeoutMs, devices, ct);
            }
            catch (Exception ex)
            {
                _log.Debug(ex, "设备搜索：mDNS 查询失败（不影响 HTTP 扫描）");
            }

            if (devices.Count == 0)
            {
                _log.Warning("设备搜索：已扫 {Subnets} 个网段各 254 地址，未发现设备（检查设备是否上电/同网段/防火墙）", scanIps.Count);
            }
            else
            {
                _log.Information("设备搜索：发现 {Count} 台设备 {List}", devices.Count,
                    string.Join(", ", devices.Select(d => $"{d.IpAddress}:{d.Port}")));
            }
        }
        finally
        {
            // Runs on every exit path, including the early USB-slot return.
            http.Dispose();
        }

        return devices;
    }

    /// <summary>
    /// 仅探测 8 个 USB slot RNDIS 网关（192.168.{42+N}.1:80），不做全网段扫描。
    /// 未传入 HttpClient 时内部创建并在结束后释放。
    /// </summary>
    public async Task<List<DiscoveredDevice>> DiscoverUsbSlotsAsync(HttpClient? http = null, CancellationToken ct = default)
    {
        var devices = new List<DiscoveredDevice>();
        // Records whether this method created the client, so a caller-supplied client is left open
        // for its owner.
        bool owned = http == null;
        if (http == null)
        {
            http = new HttpClient(new HttpClientHandler { Proxy = null, UseProxy = false })
            { Timeout = TimeSpan.FromMilliseconds(1000) };
        }
        var semaphore = new SemaphoreSlim(20);
        var tasks = new List<Task>();
        // Unlike DiscoverAsync, no simulator address is probed here.
        foreach (var ip in UsbSlotGatewayIps())
        {
            if (ct.IsCancellationRequested) break;
            await semaphore.WaitAsync(ct);
            tasks.Add(ProbeDeviceAsync(http, ip, 80, devices, semaphore, ct));
        }
        await Task.WhenAll(tasks);
        if (devices.Count > 0)
        {
            _log.Information("设备搜索：USB slot 命中 {Count} 台 {List}", devices.Count,
                string.Join(", ", devices.Select(d => d.IpAddress + "(" + (d.DeviceId ?? "?") + ")")));
        }
        if (owned) http.Dispose();
        return devices;
    }

    /// <summary>
    /// Adds a device only for a success status with a body that passes the marker check. Timeout,
    /// refusal, cancellation and any other exception are swallowed, so one host cannot fail the
    /// sweep; the semaphore slot is returned on every path.
    /// </summary>
    private async Task ProbeDeviceAsync(HttpClient http, string ip, int port, List<DiscoveredDevice> devices, SemaphoreSlim semaphore, CancellationToken ct)
    {
        try
        {
            // 探测 `/info` 端点
            string url = $"http://{ip}:{port}/info";
            // Headers-only completion lets the status be checked before the body is read; the body
            // is read only for success codes.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.IsSuccessStatusCode)
            {
                // The check below is a case-sensitive substring test on the raw body, so a
                // non-JSON body can still qualify. It then keeps the name "BeldeDor" and a null
                // DeviceId.
                var content = await response.Content.ReadAsStringAsync(ct);
                // /info 响应含 `device_id` / `ESP-S3-READER` / `beldedor` 即视为读卡器
                if (content.Contains("device_id") || content.Contains("ESP-S3-READER") || content.Contains("beldedor"))
                {
                    // 设备名优先取 /info 的 `sn`，没有 sn 时 fallback 到 device_id
                    string deviceName = "BeldeDor";
                    string? realDeviceId = null;
                    try
                    {
                        // For example, {"device_id":"r1","sn":""} names the device r1, since a
                        // blank sn is passed over. A device_id or sn that is not a JSON string
                        // makes GetString throw; the catch logs it and keeps what was set before.
                        using var doc = JsonDocument.Parse(content);
                        var root = doc.RootElement;
                        if (root.TryGetProperty("device_id", out var d)) realDeviceId = d.GetString();
                        if (root.TryGetProperty("sn", out var sn) && !string.IsNullOrWhiteSpace(sn.GetString()))
                        {
                            deviceName = sn.GetString()!;
                        }
                        else if (!string.IsNullOrWhiteSpace(realDeviceId))
                        {
                            deviceName = realDeviceId!;
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Debug(ex, "设备搜索：{Ip} 的 /info 响应解析失败", ip);
                    }

                    var device = new DiscoveredDevice
                    {
                        DeviceName = deviceName,
                        DeviceId = realDeviceId,
                        IpAddress = ip,
                        Port = port,
                        IsOnline = true,
                        LastSeen = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    };
                    // Deduplicated by address and port together, so the same host on another port
                    // counts as a separate device, and DeviceFound fires only for the first match.
                    lock (devices)
                    {
                        if (!devices.Any(d => d.IpAddress == ip && d.Port == port))
                        {
                            devices.Add(device);
                            DeviceFound?.Invoke(device);
                        }
                    }
                }
            }
        }
        catch
        {
            // Host not reachable or timeout - skip
        }
        finally
        {
            semaphore.Release();
        }
    }

    private async Task SendMdnsQueryAsync(int timeoutMs, List<DiscoveredDevice> devices, CancellationToken ct)
    {
        // Sends one query from an ephemeral IPv4 port and collects replies for at most 3 s, or
        // timeoutMs if smaller. Every error, including a failed bind or send, is swallowed.
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

        try
        {
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
            udp.Client.ReceiveTimeout = Math.Min(timeoutMs, 3000);

            byte[] query = BuildMdnsQuery();
            await udp.SendAsync(query, query.Length, new IPEndPoint(IPAddress.Parse(MdnsAddress), MdnsPort));

            var deadline = DateTime.UtcNow.AddMilliseconds(Math.Min(timeoutMs, 3000));
            // ReceiveAsync ignores ReceiveTimeout: the window's token ends a wait that nothing answers.
            using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
            window.CancelAfter(Math.Min(timeoutMs, 3000));
            // The loop ends at the deadline or when the linked token cancels the pending receive;
            // that cancellation, like any receive error, reaches the inner catch and breaks the
            // loop.
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    var result = await udp.ReceiveAsync(window.Token);
                    // The whole datagram is decoded as ASCII and searched as text; no DNS records
                    // are parsed.
                    string responseStr = Encoding.ASCII.GetString(result.Buffer);
                    // Any packet containing "beldedor" in any case counts. The port is assumed to
                    // be 80.
                    if (responseStr.ToLower().Contains("beldedor"))
                    {
                        var device = new DiscoveredDevice
                        {
                            DeviceName = "BeldeDor",
                            IpAddress = result.RemoteEndPoint.Address.ToString(),
                            Port = 80,
                            IsOnline = true,
                            LastSeen = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        };
                        lock (devices)
                        {
                            // Matched by address only, so a host already found over HTTP on any
                            // port is not added again.
                            if (!devices.Any(d => d.IpAddress == device.IpAddress))
                            {
                                devices.Add(device);
                                DeviceFound?.Invoke(device);
                            }
                        }
                    }
                }
                catch
                {
                    break;
                }
            }
        }
        catch
        {
            // Ignore mDNS errors
        }
    }

    /// <summary>
    /// Builds a single-question DNS message for _beldedor._tcp.local, with the name written as
    /// plain labels and no compression.
    /// </summary>
    private static byte[] BuildMdnsQuery()
    {
        // DNS 头：一个 PTR 查询
        var buffer = new List<byte>();
        buffer.AddRange(new byte[] { 0x00, 0x00, 0x01, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
        // Query: `_beldedor._tcp.local.`
        foreach (var part in "_beldedor._tcp.local".Split('.'))
        {
            // Each label is length-prefixed. "_beldedor._tcp.local" becomes 10 "_beldedor", 4
            // "_tcp", 5 "local".
            buffer.Add((byte)part.Length);
            buffer.AddRange(Encoding.ASCII.GetBytes(part));
        }
        // The zero-length label ends the name; the four bytes after it are the question's type and
        // class fields.
        buffer.Add(0x00);
        buffer.AddRange(new byte[] { 0x00, 0x0C, 0x00, 0x01 });
        return buffer.ToArray();
    }

    /// <summary>
    /// USB slot 直连地址：网关 `192.168.{42+N}.1`（N=0..7）；前两段可由 OV_USB_GATEWAY_PREFIX 改写。
    /// </summary>
    internal static IEnumerable<string> UsbSlotGatewayIps()
    {
        var prefix = Environment.GetEnvironmentVariable("OV_USB_GATEWAY_PREFIX");
        if (string.IsNullOrWhiteSpace(prefix)) prefix = "192.168";
        for (int slot = 0; slot <= 7; slot++)
        {
            yield return $"{prefix.Trim()}.{42 + slot}.1";
        }
    }

    /// <summary>
    /// Returns one host address, not a network address, per distinct first-three-octet prefix among
    /// up, non-loopback adapters whose description does not match a virtual-adapter name. The
    /// caller keeps only those three octets.
    /// </summary>
    internal static List<string> GetScanTargetIps()
    {
        var targets = new List<string>();
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                    && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                string description = ni.Description ?? "";
                // 跳过 VMware/VirtualBox/Hyper-V/WSL 虚拟网卡
                if (description.Contains("VMware") || description.Contains("VirtualBox") ||
                    description.Contains("Hyper-V") || description.Contains("WSL")) continue;

                // Only each adapter's first IPv4 address is used; adapters with no IPv4 address
                // are skipped.
                var ipv4 = ni.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(ua.Address));
                if (ipv4 == null) continue;

                string ip = ipv4.Address.ToString();
                string prefix = ip[..ip.LastIndexOf('.')];
                // 去重：相同子网不扫两次
                if (!targets.Any(t => t.StartsWith(prefix + ".", StringComparison.Ordinal)))
                {
                    targets.Add(ip);
                }
            }
        }
        catch { }
        // An exception during enumeration is swallowed and keeps the addresses gathered so far;
        // only an empty list triggers the fallback.
        if (targets.Count == 0)
        {
            string? localIp = GetLocalIpAddress();
            if (localIp != null) targets.Add(localIp);
        }
        return targets;
    }

    /// <summary>
    /// Returns the first IPv4 address of an up, non-virtual adapter that has a gateway. If none
    /// qualifies, it asks DNS for the host's addresses, which the adapter filters do not restrict.
    /// Any failure gives null.
    /// </summary>
    private static string? GetLocalIpAddress()
    {
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                    && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                // 跳过常见虚拟网卡
                string description = ni.Description ?? "";
                if (description.Contains("VMware") || description.Contains("VirtualBox") ||
                    description.Contains("Hyper-V") || description.Contains("WSL")) continue;

                var props = ni.GetIPProperties();
                // 必须有 gateway（排除 link-local 虚拟接口）
                if (props.GatewayAddresses.Count == 0) continue;

                var ipv4 = props.UnicastAddresses
                    .FirstOrDefault(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(ua.Address));
                if (ipv4 != null) return ipv4.Address.ToString();
            }
            // 如果没找到有 gateway 的，退而求其次取第一个 IPv4
            var host = Dns.GetHostEntry(Dns.GetHostName());
            return host.AddressList.FirstOrDefault(ip =>
                ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))?.ToString();
        }
        catch
        {
            return null;
        }
    }
}
