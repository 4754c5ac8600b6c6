/*
 * Parses and orders versions by major, minor and patch only, so any "-" or "+" suffix is dropped
 * and "1.2.3-rc" equals "1.2.3". The default value is 0.0.0, which matches what
 * ReaderCompatOptions strings parse to by default.
 */
namespace BeldeDor.Abstractions.Versioning;

/// <summary>
/// 轻量 semver：只比较 MAJOR.MINOR.PATCH（prerelease/build 后缀截掉，不参与比较）。
/// </summary>
public readonly struct SemanticVersion : IEquatable<SemanticVersion>, IComparable<SemanticVersion> {
    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }

    public SemanticVersion(int major, int minor, int patch) {
        Major = major;
        Minor = minor;
        Patch = patch;
    }

    /// <summary>解析："1.2.3" / "1.2.3+build" / "1.2.3-rc" 都接受；少于三段、负数和非数字拒绝。</summary>
    public static bool TryParse(string? input, out SemanticVersion version) {
        version = default;
        if (string.IsNullOrWhiteSpace(input)) {
            return false;
        }
        var s = input;
        // The first '-' or '+' ends the numeric core, e.g. "1.2.3-rc+b7" becomes "1.2.3". A
        // leading sign leaves an empty core, so "-1.2.3" fails.
        var cut = s.IndexOfAny(['+', '-']);
        if (cut >= 0) {
            s = s[..cut];
        }
        var parts = s.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
        {
            return false;
        }
        // int.TryParse also fails on values outside the int range, e.g. "1.99999999999.0".
        if (!int.TryParse(parts[0], out int ma) || ma < 0)
        {
            return false;
        }
        if (!int.TryParse(parts[1], out int mi) || mi < 0)
        {
            return false;
        }
        if (!int.TryParse(parts[2], out int pa) || pa < 0)
        {
            return false;
        }

        version = new(ma, mi, pa);
        return true;
    }

    public static SemanticVersion Parse(string? input) =>
        TryParse(input, out var v) ? v : throw new FormatException($"非法 semver: {input}");

    /// <summary>
    /// The first differing field decides the order, so 1.10.0 sorts after 1.9.5, which a string
    /// comparison would get the other way round.
    /// </summary>
    public int CompareTo(SemanticVersion other) {
        if (Major != other.Major)
        {
            return Major.CompareTo(other.Major);
        }
        if (Minor != other.Minor)
        {
            return Minor.CompareTo(other.Minor);
        }

        return Patch.CompareTo(other.Patch);
    }

    public bool Equals(SemanticVersion other) =>
        Major == other.Major && Minor == other.Minor && Patch == other.Patch;

    public override bool Equals(object? obj) => obj is SemanticVersion o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch);
    /// <summary>
    /// Only the three numbers are printed, so a parsed "1.2.3+build" comes back as "1.2.3".
    /// </summary>
    public override string ToString() => $"{Major}.{Minor}.{Patch}";

    public static bool operator ==(SemanticVersion a, SemanticVersion b) => a.Equals(b);
    public static bool operator !=(SemanticVersion a, SemanticVersion b) => !a.Equals(b);
}
