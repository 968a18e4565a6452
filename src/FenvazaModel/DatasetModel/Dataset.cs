/*
 * Represents one acquisition dataset: it owns a Results store and a DatasetParameters set built
 * with the dataset's id, plus an AcquisitionReporter that publishes progress. Acquire first checks
 * the configured microscope, detector and high voltage against a fixed support table. It then runs
 * the acquisition service with a token that Stop can cancel while Acquire is running, registers
 * new element channels and appends one image result per acquired image. CanAcquire combines
 * parameter validity with the connection state, and a change to either raises CanAcquireChanged
 * and CanAcquireHintChanged. Services are looked up from FenvazaServices on every access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Fenvaza.Bruker.FenvazaModel.DatasetModel.AcquisitionReporterModel;
using Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters;
using Fenvaza.Bruker.FenvazaModel.DatasetModel.ResultsModel;
using Fenvaza.Bruker.Services;
using Fenvaza.Bruker.Services.AcquisitionService;
using Fenvaza.Bruker.Services.ConfigurationService;
using Fenvaza.Bruker.Services.ConnectionService;
using Fenvaza.Bruker.Services.DatabaseService;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Interface.Dataset;
using Fenvaza.Interface.Dataset.AcquisitionReporter;
using Fenvaza.Interface.Dataset.Parameters;
using Fenvaza.Interface.Exceptions;
using LoggingService = Fenvaza.Bruker.Services.LoggingService;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel
{
    public class Dataset : IDataset
    {
        private bool canSetup;
        private string setupHint;
        private SetupState setupState;
        public ResultsModel.Results Results;
        private DatasetParameters parameters;
        public AcquisitionReporter AcquisitionReporter;
        /// <summary>
        /// Set only while Acquire runs; Stop reads it, and it is null when no acquisition is
        /// running.
        /// </summary>
        private CancellationTokenSource cancellationSource;

        /// <summary>
        /// Reuses the given id, so Results and DatasetParameters are created with it.
        /// </summary>
        public static Dataset GetExisting(Guid existingDatasetId, string workspace)
        {
            return new Dataset(existingDatasetId, workspace);
        }

        /// <summary>
        /// Each access resolves the service again through FenvazaServices; the dataset keeps no
        /// reference.
        /// </summary>
        private IConnectionService ConnectionService => FenvazaServices.Get<IConnectionService>();
        private IAcquisitionService AcquisitionService => FenvazaServices.Get<IAcquisitionService>();
        private IDatabaseService DatabaseService => FenvazaServices.Get<IDatabaseService>();
        private IConfigurationService configurationService => FenvazaServices.Get<IConfigurationService>();

        public Guid Id { get; set; }

        public SetupState State
        {
            get => setupState;
            // The State, CanSetup and SetupHint setters raise their event on every assignment,
            // even when the value is unchanged.
            set
            {
                setupState = value;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool CanSetup
        {
            get => canSetup;

            set
            {
                canSetup = value;
                CanSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string SetupHint
        {
            get => setupHint;
            set
            {
                setupHint = value;
                SetupHintChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// True only when the parameters validate and the connection service reports it was
        /// connected; changes to either are forwarded as CanAcquireChanged.
        /// </summary>
        public bool CanAcquire => Parameters.IsValid && ConnectionService.WasConnected;

        public string CanAcquireHint
        {
            // Returns an empty string when acquisition is possible; otherwise it lists each
            // validation error followed by a newline, e.g. errors "A" and "B" give "A\nB\n".
            get
            {
                if (CanAcquire) return "";
                var s = "";
                foreach (var v in parameters.ValidationErrors) s += v + "\n";

                return s;
            }
        }


        public ImageProcessing.SampleSegmentation.SampleSegmentationSettings SegmentationSettings { get; set; }

        public event EventHandler CanSetupChanged;
        public event EventHandler SetupHintChanged;
        public event EventHandler CanAcquireChanged;
        public event EventHandler CanAcquireHintChanged;
        public event EventHandler StateChanged;

        IAcquisitionReporter IDataset.AcquisitionReporter => AcquisitionReporter;

        IResults IDataset.Results => Results;
        public IDataSetParameters Parameters => parameters;
        public string Workspace { get; }

        /// <summary>
        /// Creates a dataset with a fresh id.
        /// </summary>
        public Dataset(string workspace) : this(Guid.NewGuid(), workspace)
        {
        }

        public Dataset(Guid id, string workspace)
        {
            Id = id;
            Workspace = workspace;
            // Assigned through the field, so no StateChanged is raised during construction.
            setupState = SetupState.NoAcquisitions;
            Results = new ResultsModel.Results(id);
            parameters = new DatasetParameters(id);
            Parameters.ParametersAreValidChanged += ParametersOnParametersAreValidChanged;
            AcquisitionReporter = new AcquisitionReporter();

            // Goes through the property, so CanSetupChanged fires, but no outside handler can be
            // attached yet at this point.
            CanSetup = false;

            // Connection changes also affect CanAcquire, so they are forwarded the same way as
            // parameter validity changes.
            ConnectionService.WasConnectedChanged += ConnectionService_WasConnectedChanged;
        }

        private void ParametersOnParametersAreValidChanged(object sender, EventArgs e)
        {
            CanAcquireChanged?.Invoke(this, EventArgs.Empty);
            CanAcquireHintChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Deletes the whole workspace directory, subfolders included, if it exists, then empties
        /// channels and image results; the id and parameters are kept.
        /// </summary>
        public void Reset()
        {
            if (Directory.Exists(Workspace)) Directory.Delete(Workspace, true);

            Results.Clear();
        }

        /// <summary>
        /// Cancels the running acquisition through its token; when no acquisition is running, the
        /// null check turns this into a logged no-op.
        /// </summary>
        public void Stop()
        {
            LoggingService.Log.Info("Stop acquisition");
            try
            {
                // Acquire's using block disposes the source before its finally sets the field to
                // null, so a Stop in that window gets ObjectDisposedException.
                cancellationSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The acquisition has just ended: there is nothing left to stop.
            }
        }

        /// <summary>
        /// Always throws; the setup path is not available for this dataset.
        /// </summary>
        public ISetupResults Setup()
        {
            throw new NotImplementedException("Setup process is not used for bruker fenvaza");
        }

        /// <summary>
        /// Opens the hardware connection before a series of Acquire calls; the description is set
        /// first so it is shown during the connect.
        /// </summary>
        public void StartBatchAcquisition()
        {
            AcquisitionReporter.Description = $"Connecting to Bruker Hardware...";
            ConnectionService.Connect();
        }

        /// <summary>
        /// Counterpart of StartBatchAcquisition: updates the description, then disconnects.
        /// </summary>
        public void StopBatchAcquisition()
        {
            AcquisitionReporter.Description = $"Disconnecting from Bruker Hardware...";
            ConnectionService.Disconnect();
        }

        /// <summary>
        /// Returns an empty list on both success and cancellation. Validation runs before the try
        /// block, so its InvalidOperationException reaches the caller unwrapped and the finally
        /// block does not reset the reporter.
        /// </summary>
        public List<Guid> Acquire(IAcquisitionParameters acquisitionParameters)
        {
            ValidateAcquisitionParametersBandAid();
            try
            {
                // The using disposes the token source however the block exits, by return or
                // exception; the finally below then clears the field.
                using (cancellationSource = new CancellationTokenSource())
                {
                    // The reporter stays Busy until the finally block sets it back to Normal.
                    AcquisitionReporter.AcquisitionState = Interface.Dataset.AcquisitionReporter.AcquisitionState.Busy;
                    // Acquire data
                    var acquisitionResults =
                        AcquisitionService.Acquire(this, acquisitionParameters, cancellationSource.Token);

                    LoggingService.Log.Info("Adding results to dataset...");
                    // Results are added only after the service returns; if the service throws,
                    // this step is skipped.
                    AddProcessingResultsToDatasetResults(acquisitionResults, acquisitionParameters);
                    return new List<Guid>();
                }
            }
            // Catch if user canceled the acquisition
            catch (OperationCanceledException)
            {
                // A canceled token ends the acquisition with an empty list instead of an error.
                LoggingService.Log.Info("Acquisition canceled.");
                return new List<Guid>();
            }
            catch (FenvazaAcquisitionException)
            {
                // Acquisition-specific exceptions pass through unchanged, so callers see the
                // original type and message.
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged and rethrown as a plain Exception whose message
                // adds the original message on a new line; the original is kept as the inner
                // exception.
                var error = Environment.NewLine + "Error during bruker acquisition process.";
                if (!string.IsNullOrEmpty(e.Message)) error += Environment.NewLine + e.Message;
                LoggingService.Log.Error(error, e);
                throw new Exception(error, e);
            }
            finally
            {
                // Runs on success, cancellation and error alike, so in each case the tile is
                // reported as finished and the state returns to Normal.
                cancellationSource = null;
                AcquisitionReporter.Description =
                    $"Tile [{acquisitionParameters.X},{acquisitionParameters.Y}] finished.";
                AcquisitionReporter.AcquisitionState = Interface.Dataset.AcquisitionReporter.AcquisitionState.Normal;
            }
        }

        /// <summary>
        /// Checks system, detector and high voltage, in that order, against a fixed table and
        /// throws InvalidOperationException with a user-facing message at the first mismatch;
        /// returning normally means the combination is listed.
        /// </summary>
        private void ValidateAcquisitionParametersBandAid()
        {
            // System Type > Detector Type > Acceleration Energy in kV
            var XFlash6 = "XFlash 6 Series";
            var XFlash5030 = "XFlash 5030";
            var accelerationVoltages1525 = new List<int> { 15, 20, 25 };
            var accelerationVoltages15 = new List<int> { 15 };
            // Each row holds a system name, a detector type and the allowed voltages in kV; a
            // system can have several rows, e.g. Quanta FEG has one for each of its two detectors.
            var supportedSystems = new List<Tuple<string, string, List<int>>>
            {
                new Tuple<string, string, List<int>>("Teneo",      XFlash6, accelerationVoltages1525),
                new Tuple<string, string, List<int>>("Scios 2",    XFlash6, accelerationVoltages1525),
                new Tuple<string, string, List<int>>("Scios",      XFlash6, accelerationVoltages1525),
                new Tuple<string, string, List<int>>("Quattro",    XFlash6, accelerationVoltages1525),
                new Tuple<string, string, List<int>>("Quanta FEG", XFlash6, accelerationVoltages1525),
                new Tuple<string, string, List<int>>("Quanta FEG", XFlash5030, accelerationVoltages1525),
                new Tuple<string, string, List<int>>("Prisma E",    XFlash6, accelerationVoltages1525),
                new Tuple<string, string, List<int>>("Mobile SEM",  XFlash5030, accelerationVoltages15),
                new Tuple<string, string, List<int>>("Apreo 2",     XFlash6, accelerationVoltages1525),
                new Tuple<string, string, List<int>>("Apreo",       XFlash6, accelerationVoltages1525)
            };

            // The system name comes from the parameter's system type via
            // DeviceNameMangler.GetSemName and must match the table's first column exactly.
            var systemName = Fei.Applications.NanoMineral.BasicTypes.Hardware.DeviceNameMangler.GetSemName(parameters.SystemType.Value);
            var detector = configurationService.BrukerDetectorType;
            // Dividing by 1000 gives kV, e.g. 20000 becomes 20.0; the lookup below truncates this
            // to an int before comparing.
            var voltage = (parameters.BseHighVoltage.Value / 1000.0);
            var row = supportedSystems.FirstOrDefault(c => c.Item1 == systemName);
            // No row for this system: the message lists each supported system name once, one per
            // line.
            if (row == null)
            {
                string systems = "";
                foreach (string i in supportedSystems.Select(a => a.Item1).Distinct().Select(s => s + "\n"))
                    systems += i;

                throw new InvalidOperationException(
                    $"\nMineralogy acquisitions are not supported on the {systemName}.\nHere is a list of supported systems:\n{systems}");
            }

            // The system is known, so this narrows to the row for the configured detector.
            row = supportedSystems.FirstOrDefault(c => c.Item1 == systemName && c.Item2 == detector);
            if (row == null)
                throw new InvalidOperationException(
                    $"Mineralogy acquisitions are supported on the {systemName}, but not with the {detector} detector.");

            // When the voltage is not allowed, the row's voltages are listed in the message, e.g.
            // {15, 20, 25} becomes "15kV, 20kV, or 25kV".
            if (supportedSystems.FirstOrDefault(c => c.Item1 == systemName && c.Item2 == detector && c.Item3.Contains((int)voltage)) is null)
            {
                string s = "";
                foreach (var i in row.Item3)
                {
                    if (row.Item3.Last() == i) s += $"or {i}kV";
                    else s += $"{i}kV, ";
                }

                throw new InvalidOperationException(
                    $"Mineralogy acquisitions on the {systemName} do not support a high voltage of {voltage}kV. It must be {s}.");
            }
        }

        /// <summary>
        /// Channels are registered before image results so that GetChannelIdForElement returns each
        /// element's stored id; otherwise it would hand out a fresh id that matches no channel.
        /// </summary>
        private void AddProcessingResultsToDatasetResults(AcquisitionResults acquisitionResults,
            IAcquisitionParameters acquisitionParameters)
        {
            // Add new channels
            AddChannels(acquisitionResults.Results, acquisitionParameters);
            LoggingService.Log.Info($"[{acquisitionParameters.X},{acquisitionParameters.Y}] Appending image results...");


            // Add image results
            foreach (var acquisitionResult in acquisitionResults.Results)
            {
                var channelId = Results.GetChannelIdForElement(acquisitionResult.ElementName);
                // Every image result of this tile receives the same ScanMapImages list as its
                // extra files.
                var imageResult = new ImageResult
                {
                    Id = Guid.NewGuid(),
                    ImagePath = acquisitionResult.ImageFile,
                    ChannelId = channelId,
                    AcquisitionParameters = acquisitionParameters,
                    Metadata = new Dictionary<string, object>(),
                    ExtraFiles = acquisitionResults.ScanMapImages
                };

                Results.AddImageResults(imageResult);
            }

            // AddResultFile skips files already present with the same name and path.
            foreach (var resultFile in acquisitionResults.ExtraFiles) Results.AddResultFile(resultFile);
        }

        /// <summary>
        /// Builds metadata only for element names not yet known to Results, then adds them in one
        /// call so ChannelListChanged fires once.
        /// </summary>
        private void AddChannels(List<Services.AcquisitionService.Acquisition.AcquisitionResult> acquisitionResultsResults,
            IAcquisitionParameters acquisitionParameters)
        {
            LoggingService.Log.Info($"[{acquisitionParameters.X},{acquisitionParameters.Y}] Add new channels...");

            // New ids come from GetChannelIdForElement, which returns a fresh Guid for an unknown
            // name. Element images are ordered first, so when a name appears more than once, its
            // element-image entry is stored ahead, and later lookups by name, which take the first
            // match, resolve to it.
            var channelList = acquisitionResultsResults
                .Where(image => !Results.DoesChannelExist(image.ElementName))
                .OrderByDescending(
                    image =>
                        image.IsElementImage) // if there are duplicates, this will prioritize images that take the identity
                .Select(image => new ChannelMetadata { Id = Results.GetChannelIdForElement(image.ElementName), Color = image.Color, IsAdditive = image.IsElementImage, Name = image.ElementName })
                .ToList();

            LoggingService.Log.Info(
                $"[{acquisitionParameters.X},{acquisitionParameters.Y}] New channels: {string.Join(", ", channelList.Select(i => i.Name))}");

            // An empty list is not passed on, so no ChannelListChanged is raised when every
            // element already has a channel.
            if (channelList.Any()) Results.AddChannels(channelList);
        }

        private void ConnectionService_WasConnectedChanged(object sender, EventArgs e)
        {
            CanAcquireChanged?.Invoke(this, EventArgs.Empty);
            CanAcquireHintChanged?.Invoke(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// The clone gets a new id and the given workspace and copies CanSetup and the parameters;
        /// results and reporter state are not copied.
        /// </summary>
        public Dataset Clone(string workspace)
        {
            var clone = new Dataset(workspace);
            clone.CanSetup = canSetup;
            clone.Parameters.CopyFrom(Parameters);
            return clone;
        }
    }
}
