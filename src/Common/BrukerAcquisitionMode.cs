/*
 * Fixed text labels for the two acquisition modes, grid and centroid.
 */
namespace Fenvaza.Bruker.Common
{
    public static class BrukerAcquisitionMode
    {
        public const string Grid = "Grid";
        public const string Centroid = "Centroid (beta)";
    }
}
