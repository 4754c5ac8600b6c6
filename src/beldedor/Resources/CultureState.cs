using System.Globalization;

namespace beldedor.Resources;

/// <summary>
/// Global current-UI-culture holder.
/// Source-level resource accessors (Common/Errors/ExecutionLog) read from here, making resource access
/// culture-explicit.
/// </summary>
public static class CultureState
{
    /// <summary>
    /// Strings resolve in zh-CN until Set is called.
    /// </summary>
    private static CultureInfo _uiCulture = CultureInfo.GetCultureInfo("zh-CN");

    public static CultureInfo UiCulture => _uiCulture;

    public static void Set(CultureInfo culture)
    {
        // Accessors read this on every get, so a switch affects the next lookup.
        _uiCulture = culture;
    }
}
