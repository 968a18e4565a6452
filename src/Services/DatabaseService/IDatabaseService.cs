/*
 * Contract for getting X-ray I/O for a workspace and for creating a database for a tile set.
 */
using System;
using Fenvaza.Bruker.Services.DatabaseService.Types;
using Fei.Applications.NanoMineral.BasicTypes.QemScan;

namespace Fenvaza.Bruker.Services.DatabaseService
{
    public interface IDatabaseService
    {
        IXrayIO GetXRayIO(string workspace);

        IDatabase CreateDatabase(Guid tileSetGuid, string workspace);
    }
}
