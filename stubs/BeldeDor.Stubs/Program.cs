// Starts the stand-ins from the command line (see ../README.md):
//   cloud --data DIR [--url http://127.0.0.1:5100/]
//   reader --image FILE [--url http://127.0.42.1:80/] [--serial OV-STUB-0001] [--fw 0.9.0]
//   algorithm [--url http://127.0.0.1:8000/]
//   all --data DIR --image FILE [--cloud-url U] [--reader-url U] [--algorithm-url U]
// Every address must be loopback (127.0.0.0/8); the servers refuse any other.
using BeldeDor.Stubs;

var mode = args.Length > 0 ? args[0] : "";
string? Opt(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
string Need(string name) => Opt(name) ?? throw new ArgumentException($"{mode} needs {name}");

var servers = new List<StubHttpServer>();
try
{
    if (mode is "cloud" or "all")
        servers.Add(new CloudServer(Need("--data"), Opt(mode == "all" ? "--cloud-url" : "--url") ?? "http://127.0.0.1:5100/"));
    if (mode is "reader" or "all")
        servers.Add(new ReaderServer(Need("--image"), Opt(mode == "all" ? "--reader-url" : "--url") ?? "http://127.0.42.1:80/",
            Opt("--serial") ?? "OV-STUB-0001", Opt("--fw") ?? "0.9.0"));
    if (mode is "algorithm" or "all")
        servers.Add(new AlgorithmServer(Opt(mode == "all" ? "--algorithm-url" : "--url") ?? "http://127.0.0.1:8000/"));
    if (servers.Count == 0)
        throw new ArgumentException("usage: cloud --data DIR | reader --image FILE | algorithm | all --data DIR --image FILE [--url URL]");
    foreach (var s in servers)
    {
        s.Start();
        Console.WriteLine($"{s.GetType().Name} listening on {s.Url}");
    }
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    servers.ForEach(s => s.Dispose());
    return 2;
}

var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.TrySetResult();
await done.Task;
servers.ForEach(s => s.Dispose());
return 0;
