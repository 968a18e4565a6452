/*
 * Pairs a tile-set Guid with a tile position and cannot be changed after construction; the
 * classification service uses it for saving and classifying one tile.
 */
using System;
using System.Drawing;

namespace Fenvaza.Bruker.Services.DatabaseService.Types
{
    public class XrayIOIdentifier
    {
        public Guid TileSetGuid { get; }
        public Point Tile { get; }

        public XrayIOIdentifier(Guid tileSetGuid, Point tile)
        {
            TileSetGuid = tileSetGuid;
            Tile = tile;
        }
    }
}
