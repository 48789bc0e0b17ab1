using System;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CalbeTor.Package
{
    /// <summary>
    /// A semantic version: major.minor.patch, an optional -prerelease and an optional +build.
    /// Ordered by semantic versioning rules: a prerelease comes before its release, numeric
    /// prerelease identifiers compare as numbers, and build metadata is not compared. JSON holds it
    /// as its string form (through its TypeConverter).
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(SemVersionConverter))]
    public sealed class SemVersion : IComparable<SemVersion>, IComparable, IEquatable<SemVersion>
    {
        /// <summary>
        /// Minor and patch are optional. Prerelease and build accept letters, digits, '-' and '.',
        /// and empty dot-separated parts such as "1.0.0-a..b" also match.
        /// </summary>
        private static readonly Regex Pattern = new Regex(
            @"^(?<major>\d+)(\.(?<minor>\d+))?(\.(?<patch>\d+))?(-(?<pre>[0-9A-Za-z\-\.]+))?(\+(?<build>[0-9A-Za-z\-\.]+))?$",
            RegexOptions.CultureInvariant);

        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }
        public string Prerelease { get; }
        public string Build { get; }

        public SemVersion(int major, int minor = 0, int patch = 0, string prerelease = "", string build = "")
        {
            Major = major;
            Minor = minor;
            Patch = patch;
            Prerelease = prerelease ?? "";
            Build = build ?? "";
        }

        /// <summary>
        /// Strict parsing needs all three numbers; otherwise a missing minor or patch is 0.
        /// </summary>
        public static SemVersion Parse(string version, bool strict = false)
        {
            var match = Pattern.Match(version ?? "");
            if (!match.Success)
                throw new ArgumentException("Invalid version: " + version, nameof(version));

            // Throws InvalidOperationException here, but ArgumentException for text the pattern
            // rejects.
            if (strict && !(match.Groups["minor"].Success && match.Groups["patch"].Success))
                throw new InvalidOperationException("Invalid version (no minor or patch version): " + version);

            // A missing minor or patch becomes 0, so "1.2" parses to 1.2.0. int.Parse throws
            // OverflowException for a part above int.MaxValue, such as "99999999999".
            int Number(string group) => match.Groups[group].Success ? int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture) : 0;

            return new SemVersion(Number("major"), Number("minor"), Number("patch"),
                match.Groups["pre"].Value, match.Groups["build"].Value);
        }

        public static int Compare(SemVersion versionA, SemVersion versionB)
        {
            // A null version sorts before every version, and two nulls compare equal.
            if (ReferenceEquals(versionA, null))
                return ReferenceEquals(versionB, null) ? 0 : -1;
            return versionA.CompareTo(versionB);
        }

        public int CompareTo(SemVersion other)
        {
            if (ReferenceEquals(other, null))
                return 1;

            var r = Major.CompareTo(other.Major);
            if (r == 0) r = Minor.CompareTo(other.Minor);
            if (r == 0) r = Patch.CompareTo(other.Patch);
            if (r == 0) r = ComparePrerelease(Prerelease, other.Prerelease);
            return r;
        }

        public int CompareTo(object obj)
        {
            // Throws InvalidCastException when obj is not a SemVersion. A null obj gives 1.
            return CompareTo((SemVersion)obj);
        }

        private static int ComparePrerelease(string a, string b)
        {
            if (a == b) return 0;
            // An empty prerelease is a release, which sorts after any prerelease: 1.0.0-alpha <
            // 1.0.0.
            if (a.Length == 0) return 1;
            if (b.Length == 0) return -1;

            // Identifiers are compared pairwise. Numbers compare numerically ("alpha.2" <
            // "alpha.10") and sort before text ("alpha.1" < "alpha.beta"). If all shared
            // identifiers are equal, the shorter list is lower ("alpha" < "alpha.1").
            var pa = a.Split('.');
            var pb = b.Split('.');
            for (var i = 0; i < Math.Min(pa.Length, pb.Length); i++)
            {
                var aNumeric = int.TryParse(pa[i], out var na);
                var bNumeric = int.TryParse(pb[i], out var nb);
                int r;
                if (aNumeric && bNumeric) r = na.CompareTo(nb);
                else if (aNumeric) r = -1;
                else if (bNumeric) r = 1;
                else r = string.CompareOrdinal(pa[i], pb[i]);
                if (r != 0) return r;
            }
            return pa.Length.CompareTo(pb.Length);
        }

        public bool Equals(SemVersion other)
        {
            // Build is also compared, so 1.0.0+a and 1.0.0+b are not equal even though CompareTo
            // gives 0.
            return !ReferenceEquals(other, null) && CompareTo(other) == 0 && Build == other.Build;
        }

        public override bool Equals(object obj) => Equals(obj as SemVersion);

        /// <summary>
        /// ToString includes the build, so the hash agrees with Equals. "1.2" and "1.2.0" give the
        /// same string and hash.
        /// </summary>
        public override int GetHashCode() => ToString().GetHashCode();

        public override string ToString()
        {
            var text = $"{Major}.{Minor}.{Patch}";
            if (Prerelease.Length > 0) text += "-" + Prerelease;
            if (Build.Length > 0) text += "+" + Build;
            return text;
        }

        /// <summary>
        /// Non-strict parsing. Invalid text, and also null, throws ArgumentException.
        /// </summary>
        public static implicit operator SemVersion(string version) => Parse(version);

        /// <summary>
        /// == includes Build while &lt; and &gt; ignore it, so for 1.0.0+a and 1.0.0+b none of ==,
        /// &lt; or &gt; is true.
        /// </summary>
        public static bool operator ==(SemVersion left, SemVersion right) => ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        public static bool operator !=(SemVersion left, SemVersion right) => !(left == right);
        public static bool operator >(SemVersion left, SemVersion right) => Compare(left, right) > 0;
        public static bool operator <(SemVersion left, SemVersion right) => Compare(left, right) < 0;
    }

    public class SemVersionConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) =>
            sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) =>
            destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

        /// <summary>
        /// Parses non-strictly, so "1" reads as 1.0.0.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
            value is string text ? SemVersion.Parse(text) : base.ConvertFrom(context, culture, value);

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) =>
            destinationType == typeof(string) && value is SemVersion version ? version.ToString() : base.ConvertTo(context, culture, value, destinationType);
    }
}
