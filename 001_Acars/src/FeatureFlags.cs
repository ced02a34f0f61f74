/*
 * Holds one application-wide switch, UsePrepar3dFamilyDetection, fixed to true.
 */
namespace Acars
{
    public static class FeatureFlags
    {
        public static readonly bool UsePrepar3dFamilyDetection = true;
    }
}
