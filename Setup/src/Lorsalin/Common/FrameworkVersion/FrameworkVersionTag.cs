using System.Globalization;

namespace Lorsalin.Common.FrameworkVersion
{
    /// <summary>
    /// A framework version tag (<c>v&lt;Major&gt;.&lt;Minor&gt;.&lt;Revision&gt;</c>) admitted for comparison,
    /// or proof that the value offered could not be compared.
    /// </summary>
    internal sealed class FrameworkVersionTag : IComparable<FrameworkVersionTag>
    {
        /// <summary>The permanent refusal: a tag that could not be obtained, usable as evidence.</summary>
        public static FrameworkVersionTag Unknown { get; } = new FrameworkVersionTag();

        private FrameworkVersionTag()
        {
            this.IsKnown = false;
            this.Raw = string.Empty;
            this.Origin = FrameworkVersionOrigin.Unknown;
        }

        internal FrameworkVersionTag(int major, int minor, int revision, FrameworkVersionOrigin origin)
        {
            this.IsKnown = true;
            this.Major = major;
            this.Minor = minor;
            this.Revision = revision;
            this.Origin = origin;
            // Minor is zero-padded to two digits. For example, (4, 5, 12) renders as "v4.05.12",
            // while (4, 123, 0) renders as "v4.123.0".
            this.Raw = string.Format(CultureInfo.InvariantCulture, "v{0}.{1:D2}.{2}", major, minor, revision);
        }

        /// <summary>
        /// The admission decision for comparison: <c>true</c> for an instance built from its three
        /// fields, <c>false</c> for <see cref="Unknown"/>.
        /// </summary>
        public bool IsKnown { get; }

        /// <summary>
        /// The canonical form <c>v{Major}.{Minor:D2}.{Revision}</c>, or empty for <see cref="Unknown"/>.
        /// </summary>
        public string Raw { get; }

        public int Major { get; }

        public int Minor { get; }

        public int Revision { get; }

        public FrameworkVersionOrigin Origin { get; }

        // Evaluate the numeric fields, never the strings: string ordering would rank a zero-padded
        // field differently from the same value unpadded.
        public int CompareTo(FrameworkVersionTag? other)
        {
            // Unknown tags sort below every known tag and equal to each other, and a null other
            // counts the same as Unknown.
            if (other is null)
            {
                return this.IsKnown ? 1 : 0;
            }
            if (!this.IsKnown)
            {
                return other.IsKnown ? -1 : 0;
            }
            if (!other.IsKnown)
            {
                return 1;
            }
            int comparison = this.Major.CompareTo(other.Major);
            if (comparison != 0)
            {
                return comparison;
            }
            comparison = this.Minor.CompareTo(other.Minor);
            if (comparison != 0)
            {
                return comparison;
            }
            return this.Revision.CompareTo(other.Revision);
        }

        public override string ToString()
        {
            // An unknown tag prints "unknown" here, though its Raw stays empty.
            return this.IsKnown ? this.Raw : "unknown";
        }
    }
}
