// The one short example: it does the front end's part. It reads one bridge request per line from
// standard input ({"method":"auth.login","params":{...}}), hands it to the backend that the start
// method built, and prints the answer as FenrevelWebViewBridge would post it (result; {code,message}
// for a FrontendException; OPERATION_FAILED otherwise), and every event the backend raises.
using System.Text.Json;
using beldedor.Services;
using beldedor.WebUI;
using Fenrevel.Frontend;
using Microsoft.Extensions.DependencyInjection;

var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
var output = new object();
void Print(object message)
{
    lock (output) Console.WriteLine(JsonSerializer.Serialize(message, json));
}

var services = AppStartup.Start();
IFenrevelBackend backend = services.GetRequiredService<FenrevelBackend>();
backend.EventRaised += (name, payload) => Print(new { type = "event", name, payload });

string? line;
while ((line = Console.ReadLine()) != null)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    string? method = null;
    try
    {
        using var request = JsonDocument.Parse(line);
        method = request.RootElement.GetProperty("method").GetString();
        var parameters = request.RootElement.TryGetProperty("params", out var p) ? p.Clone() : JsonDocument.Parse("{}").RootElement;
        var result = await backend.InvokeAsync(method!, parameters);
        Print(new { type = "response", method, result });
    }
    catch (FrontendException ex)
    {
        Print(new { type = "response", method, error = new { code = ex.Code, message = ex.Message } });
    }
    catch (Exception)
    {
        Print(new { type = "response", method, error = new { code = "OPERATION_FAILED", message = "Operation failed" } });
    }
}
