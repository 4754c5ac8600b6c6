/*
 * Switches the application's colour scheme between a dog and a cat palette at runtime. Apply
 * records the choice in IsCatTheme and swaps in a freshly built resource dictionary tagged with a
 * marker key. GradeHex reads the same flag to return grade colours as hex strings for code that
 * needs text rather than brushes.
 */
using System.Windows;
using System.Windows.Media;
using Serilog;

namespace beldedor.Themes;

/// <summary>
/// 两套皮肤(dog/cat)的色彩换肤。
/// 进程唯一(全局)皮肤:Apply 整体替换 Application.Resources 的皮肤字典,恰好一份生效。
/// </summary>
public static class FenrevelTheme
{
    /// <summary>
    /// Stored in each skin dictionary so Apply can find and remove the previous skin among the
    /// merged dictionaries.
    /// </summary>
    private const string MarkerKey = "__FenrevelSpeciesDict";
    // 反应等级 Grade0 近白底(dog/cat 共用);Grade1-4 见下方两套色板。
    private const string Grade0Hex = "#E7E6E7";

    // dog 皮肤(默认)。
    private static readonly Palette Dog = new(
        "#208CB9", "#176783", "#EAF5F9", "#F2F9FC", "#A8D8EC", "#3FA7C0", "#1B99D6", "#EDA945");
    // cat 皮肤。
    private static readonly Palette Cat = new(
        "#CB509A", "#9D2F76", "#FAEDF5", "#FDF7FB", "#F2C6DF", "#DF8BBD", "#CB509A", "#EDA945");

    /// <summary>当前是否猫色。</summary>
    public static bool IsCatTheme { get; private set; }

    /// <summary>反应等级 0-4 → 填充色 Hex。</summary>
    public static string GradeHex(int grade) => grade switch
    {
        0 => Grade0Hex,
        1 => (IsCatTheme ? Cat : Dog).G1,
        2 => (IsCatTheme ? Cat : Dog).G2,
        3 => (IsCatTheme ? Cat : Dog).G3,
        4 => (IsCatTheme ? Cat : Dog).G4,
        _ => "#FFFFFF"
    };

    public static void Apply(bool isCat)
    {
        // Set before the resources change so GradeHex agrees with the new brushes.
        IsCatTheme = isCat;
        // 诊断:记录换肤实际发生的线程。
        Log.Information("FenrevelTheme.Apply isCat={IsCat} tid={Tid}", isCat,
            Environment.CurrentManagedThreadId);
        var p = isCat ? Cat : Dog;
        var pri = Parse(p.Dark);
        var dict = new ResourceDictionary { [MarkerKey] = isCat ? "cat" : "dog" };
        dict["AccentBrush"] = Brush(p.Accent);
        dict["AccentDarkBrush"] = Brush(p.Dark);
        dict["AccentSoftBrush"] = Brush(p.Soft);
        dict["AccentPaleBrush"] = Brush(p.Pale);
        dict["Grade0Brush"] = Brush(Grade0Hex);
        dict["Grade1Brush"] = Brush(p.G1);
        dict["Grade2Brush"] = Brush(p.G2);
        dict["Grade3Brush"] = Brush(p.G3);
        dict["Grade4Brush"] = Brush(p.G4);
        // These two keys hold hex strings, not Color values.
        dict["PrimaryColor"] = p.Dark;
        dict["PrimaryLightColor"] = p.Soft;
        dict["PrimaryBrush"] = Brush(p.Dark);
        dict["PrimaryLightBrush"] = Brush(p.Soft);
        // Adds 30 to each RGB channel of the dark colour, capped at 255, so a channel of 240
        // becomes 255.
        dict["PrimaryHoverBrush"] = Brush(Lighten(pri, 30)); // 主色加亮
        dict["PrimaryForegroundBrush"] = Brush("#FFFFFF");
        dict["PrimaryBorderBrush"] = Brush(p.Dark);

        // Top-level entries of Application.Resources take precedence over merged dictionaries, so
        // same-named keys there must go or the new skin would stay hidden.
        var resources = Application.Current.Resources;
        // 先清掉顶层同名皮肤键(Remove 无键不抛),再移除带标记键的旧皮肤字典,最后加入新字典。
        foreach (var key in dict.Keys.Cast<string>().ToList())
            resources.Remove(key);
        var merged = resources.MergedDictionaries;
        // Iterates backwards so RemoveAt does not shift indexes still to be visited.
        for (int i = merged.Count - 1; i >= 0; i--)
        {
            if (merged[i].Contains(MarkerKey)) merged.RemoveAt(i);
        }
        // Added last, the new dictionary wins over any earlier merged dictionary holding the same
        // keys.
        merged.Add(dict);
    }

    private static Color Parse(string hex) => (Color)ColorConverter.ConvertFromString(hex);
    private static SolidColorBrush Brush(string hex) => new(Parse(hex));
    private static SolidColorBrush Brush(Color c) => new(c);
    /// <summary>
    /// Alpha is kept; each channel is clamped before the byte cast, so it cannot wrap around.
    /// </summary>
    private static Color Lighten(Color c, int d) => Color.FromArgb(
        c.A,
        (byte)Math.Min(255, c.R + d),
        (byte)Math.Min(255, c.G + d),
        (byte)Math.Min(255, c.B + d));

    /// <summary>
    /// Arguments bind in this order, so each palette above lists accent, dark, soft and pale, then
    /// grades 1–4.
    /// </summary>
    private readonly record struct Palette(
        string Accent, string Dark, string Soft, string Pale,
        string G1, string G2, string G3, string G4);
}
