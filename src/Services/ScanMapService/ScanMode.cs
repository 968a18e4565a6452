/*
 * Scan modes, with grid as zero and centroid as one.
 */
namespace Fenvaza.Bruker.Services.ScanMapService
{
    public enum ScanMode
    {
        Grid = 0,
        Centroid = 1,
    }
}
