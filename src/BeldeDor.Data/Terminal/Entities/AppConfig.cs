/*
 * A key/value row for application settings; the value may be null.
 */
namespace BeldeDor.Data.Terminal.Entities;

public class AppConfig
{
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}
