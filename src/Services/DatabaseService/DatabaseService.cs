/*
 * Creates the objects that reach one workspace's data: an x-ray I/O handle opened on the
 * workspace's XRayData.isdx file, and a Database wrapper given the context factory factory
 * resolved from FenvazaServices.
 */
using System;
using System.IO;
using Fenvaza.Bruker.Services.LoggingService;
using Fei.Applications.NanoMineral.BasicTypes.EdsSharpIO;
using Fei.Applications.NanoMineral.BasicTypes.QemScan;
using Fei.Applications.NanoMineral.Database;

namespace Fenvaza.Bruker.Services.DatabaseService
{
    public class DatabaseService : IDatabaseService
    {
        private IXRayDbContextFactoryFactory xRayDbContextFactoryFactory => FenvazaServices.Get<IXRayDbContextFactoryFactory>();

        public IXrayIO GetXRayIO(string workspace)
        {
            var isdxPath = Path.Combine(workspace, "XRayData.isdx");
            var xrayIO = new QemScan.SampleMeasurement.XrayIO();
            // A false return, rather than an exception, signals that the file could not be opened,
            // and it is turned into an InvalidOperationException naming the path.
            if (!xrayIO.OpenAndAppendExistingFile(isdxPath, true))
            {
                throw new InvalidOperationException($"Unable to open xray file {isdxPath}");
            }

            return xrayIO;
        }

        public Types.IDatabase CreateDatabase(Guid tileSetGuid, string workspace)
        {
            Log.Info($"Creating database wrapper for tile set {tileSetGuid}");
            // The guid is only logged, and the returned wrapper has no open connection until its
            // Initialize is called.
            return new Types.Database(workspace, xRayDbContextFactoryFactory);
        }
    }
}
