/*
 * Parses and orders semantic version strings by SemVer 2.0.0 precedence. Parse validates with a
 * regex; the constructor splits out the numeric core and the prerelease identifiers, which
 * CompareTo walks.
 */
using System.Numerics;
using System.Text.RegularExpressions;

namespace ScreenRecorder.Updates;

public sealed class SemVersion : IComparable<SemVersion>
{
    /// <summary>
    /// Groups 1–3 hold major, minor and patch without leading zeros, and group 4 the prerelease
    /// part. Group 5, build metadata, lives only in Value and is ignored when comparing, so 1.0.0+a
    /// equals 1.0.0+b.
    /// </summary>
    private static readonly Regex Format = new(
        @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?$",
        RegexOptions.CultureInvariant);

    private readonly BigInteger[] _core;
    private readonly string[] _prerelease;

    public string Value { get; }
    public bool IsPrerelease => _prerelease.Length != 0;

    private SemVersion(string value, Match match)
    {
        Value = value;
        _core =
        [
            BigInteger.Parse(match.Groups[1].Value),
            BigInteger.Parse(match.Groups[2].Value),
            BigInteger.Parse(match.Groups[3].Value),
        ];
        _prerelease = match.Groups[4].Success
            ? match.Groups[4].Value.Split('.')
            : [];
    }

    public static SemVersion Parse(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 128)
        {
            throw new FormatException("Некорректная версия обновления.");
        }

        var match = Format.Match(value);
        // The length check rejects input that $ lets through before a final newline: "1.2.3\n"
        // matches only 5 of its 6 characters.
        if (!match.Success || match.Length != value.Length)
        {
            throw new FormatException("Некорректная версия обновления.");
        }

        var parsed = new SemVersion(value, match);
        // Numeric prerelease identifiers may not have leading zeros: 1.0.0-01 fails, while
        // 1.0.0-0a is alphanumeric and passes.
        if (parsed._prerelease.Any(static p =>
                p.Length > 1 && p[0] == '0' && IsNumber(p)))
        {
            throw new FormatException("Некорректная версия обновления.");
        }

        return parsed;
    }

    private static bool IsNumber(string value)
        => value.All(static c => c is >= '0' and <= '9');

    public int CompareTo(SemVersion? other)
    {
        if (other is null)
        {
            return 1;
        }

        for (var i = 0; i < 3; i++)
        {
            var result = _core[i].CompareTo(other._core[i]);
            if (result != 0)
            {
                return result;
            }
        }

        if (IsPrerelease && other.IsPrerelease)
        {
            for (var i = 0; i < Math.Min(_prerelease.Length, other._prerelease.Length); i++)
            {
                var left = _prerelease[i];
                var right = other._prerelease[i];
                var leftNumber = IsNumber(left);
                var rightNumber = IsNumber(right);
                // Numeric identifiers compare by value and sort below alphanumeric ones, which
                // compare ordinally. So alpha.1 is below alpha.beta, because "1" is numeric.
                var result = leftNumber && rightNumber
                    ? BigInteger.Parse(left).CompareTo(BigInteger.Parse(right))
                    : leftNumber != rightNumber
                        ? leftNumber ? -1 : 1
                        : string.CompareOrdinal(left, right);
                if (result != 0)
                {
                    return result;
                }
            }

            // When all shared identifiers are equal, the longer list wins: 1.0.0-alpha is below
            // 1.0.0-alpha.1.
            return _prerelease.Length.CompareTo(other._prerelease.Length);
        }

        // Reached when at most one side is a prerelease; that side sorts lower, so 1.0.0-rc.1 is
        // below 1.0.0.
        return IsPrerelease == other.IsPrerelease ? 0 : IsPrerelease ? -1 : 1;
    }
}
