/*
 * Kinds of errand a kin can carry; None means no errand.
 */
namespace ImmaculateCovenant.Camp
{
    internal enum ErrandKind { None, Walk, Fetch, Nets }
}
