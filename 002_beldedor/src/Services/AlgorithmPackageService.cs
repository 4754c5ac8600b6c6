namespace beldedor.Services;
public class AlgorithmPackageService { public Task RegisterAsync() => Task.CompletedTask; public Task<string> DownloadAndDecryptAsync(int id) => Task.FromResult(""); }
