namespace ImmaculateCovenant.Camp
{
    /// <summary>
    /// What kind of shop a camp member keeps.
    /// </summary>
    internal enum MerchantKind
    {
        /// <summary>
        /// Alchemist is the default, zero value of this enum.
        /// </summary>
        Alchemist,
        Blacksmith,
        Cook,
        General,
        Scavenger
    }
}
