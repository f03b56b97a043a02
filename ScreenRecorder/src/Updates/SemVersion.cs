using System;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;

namespace ScreenRecorder.Updates
{
    /// <summary>Strict Semantic Versioning 2.0.0 parser sufficient for update comparison.</summary>
    public sealed class SemVersion : IComparable<SemVersion>
    {
        /// <summary>
        /// Core numbers may not have leading zeros. Group 4 captures the dot-separated pre-release
        /// identifiers and group 5 the build metadata, which is never used afterwards.
        /// </summary>
        private static readonly Regex Format = new(
            @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)" +
            @"(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?" +
            @"(?:\+([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// BigInteger lets numbers of any length compare by value without overflow.
        /// </summary>
        private readonly BigInteger[] _core;
        private readonly string[] _prerelease;

        public string Value { get; }
        public bool IsPrerelease => _prerelease.Length > 0;

        private SemVersion(string value, Match match)
        {
            Value = value;
            _core = new[]
            {
                BigInteger.Parse(match.Groups[1].Value),
                BigInteger.Parse(match.Groups[2].Value),
                BigInteger.Parse(match.Groups[3].Value),
            };
            _prerelease = match.Groups[4].Success
                ? match.Groups[4].Value.Split('.')
                : Array.Empty<string>();
        }

        public static SemVersion Parse(string value)
        {
            // The 128-character cap limits input length before the regex runs.
            if (string.IsNullOrEmpty(value) || value.Length > 128)
                throw new FormatException("Некорректная версия обновления.");
            var match = Format.Match(value);
            // In .NET, $ also matches before a final newline, so comparing lengths rejects input
            // such as "1.2.3\n".
            if (!match.Success || match.Length != value.Length)
                throw new FormatException("Некорректная версия обновления.");
            var version = new SemVersion(value, match);
            // Numeric pre-release identifiers with leading zeros are rejected. "1.0.0-01" fails,
            // but "0" alone and the alphanumeric "0a" pass.
            if (version._prerelease.Any(p => p.Length > 1 && p[0] == '0' && IsNumber(p)))
                throw new FormatException("Некорректная версия обновления.");
            return version;
        }

        private static bool IsNumber(string value) => value.All(c => c >= '0' && c <= '9');

        /// <summary>
        /// Build metadata plays no part in ordering, so 1.0.0+a and 1.0.0+b compare equal. Any
        /// version is greater than null.
        /// </summary>
        public int CompareTo(SemVersion? other)
        {
            if (other == null) return 1;
            for (var i = 0; i < 3; i++)
            {
                var result = _core[i].CompareTo(other._core[i]);
                if (result != 0) return result;
            }

            if (!IsPrerelease && !other.IsPrerelease) return 0;
            // A pre-release sorts below its release: 1.0.0-rc.1 < 1.0.0.
            if (IsPrerelease != other.IsPrerelease) return IsPrerelease ? -1 : 1;
            for (var i = 0; i < Math.Min(_prerelease.Length, other._prerelease.Length); i++)
            {
                var left = _prerelease[i];
                var right = other._prerelease[i];
                var leftNumber = IsNumber(left);
                var rightNumber = IsNumber(right);
                // Numeric identifiers compare by value, so rc.10 > rc.2. A numeric identifier
                // sorts below an alphanumeric one. Two alphanumeric identifiers compare ordinally,
                // so uppercase sorts before lowercase.
                var result = leftNumber && rightNumber
                    ? BigInteger.Parse(left).CompareTo(BigInteger.Parse(right))
                    : leftNumber != rightNumber
                        ? leftNumber ? -1 : 1
                        : string.CompareOrdinal(left, right);
                if (result != 0) return result;
            }
            // When all shared identifiers are equal, the longer list wins: 1.0.0-alpha <
            // 1.0.0-alpha.1.
            return _prerelease.Length.CompareTo(other._prerelease.Length);
        }
    }
}
