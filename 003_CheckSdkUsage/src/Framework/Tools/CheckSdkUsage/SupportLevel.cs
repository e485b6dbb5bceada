namespace Melviren.CheckSdkUsage
{
    /// <summary>
    /// Indicates the support level of a type, as determined by the Melmedex.Utilities.Sdk.PublishedAttribute
    /// attribute.
    /// </summary>
    /// <remarks>
    /// This enum is based on the contents of PublishedAttribute.SupportLevel enum. 
    /// Changes in PublishedAttribute.SupportLevel enum need to be taken into account here!
    /// </remarks>
    public enum SupportLevel
    {
        /// <summary>
        /// Declaration order is the ranking, from least to most constrained: mostConstrained keeps
        /// the numerically larger value. Attribute values are cast straight into this enum.
        /// </summary>
        Sdk,
        MelmedexInternal,
        FrameworkInternal,
        AssemblyInternal,   // Can be used by code in the same assembly
        Unknown,
    }
}
