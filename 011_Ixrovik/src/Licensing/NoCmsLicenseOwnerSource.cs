namespace Ixrovik.Licensing
{
    /// <summary>
    /// No-op license owner source that returns an empty owner.
    /// </summary>
    public sealed class NoCmsLicenseOwnerSource : ICmsLicenseOwnerSource
    {
        /// <summary>
        /// The private constructor keeps Instance as the only value.
        /// </summary>
        private NoCmsLicenseOwnerSource() { }

        public static readonly NoCmsLicenseOwnerSource Instance = new NoCmsLicenseOwnerSource();

        /// <summary>
        /// Empty, not null, so callers can use the owner without a null check.
        /// </summary>
        public string GetLicenseOwner() => string.Empty;
    }
}
