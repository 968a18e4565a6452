/*
 * Builds one object per dataset parameter, all keyed to the same Guid so they read and write one
 * stored DatasetConfig, and aggregates their state. It subscribes to each parameter's validity and
 * hint events: hint changes maintain a per-type error map, and any validity change is forwarded as
 * ParametersAreValidChanged. IsValid is recomputed from the parameters on each read. CopyFrom
 * pushes values from another parameter set through the normal setters, so every copied value is
 * validated and raises events.
 */
using Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters;
using Fenvaza.Interface.Dataset.Parameters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.Parameters
{
    public class DatasetParameters : IDataSetParameters
    {
        public IDwellTime DwellTime { get; }
        public IElements Elements { get; }

        public IAcquisitionMode AcquisitionMode { get; }
        public IXRaySpacing XRaySpacing { get; }
        public IGrainSize GrainSize { get; }
        public IBseThreshold BseThreshold { get; }
        public ITileImageHFW TileImageHfw { get; }
        public IExternalDatasetId ExternalDatasetId { get; }

        public IBseHighVoltage BseHighVoltage { get; }
        public IBseDwellTime BseDwellTime { get; }
        public ISystemType SystemType { get; }
        public IProcessingRecipe ProcessingRecipe { get; }

        /// <summary>
        /// Holds every parameter added by SetupParameter, in construction order, and is the source
        /// for IsValid.
        /// </summary>
        private readonly List<IDataSetParameter> parameters = new List<IDataSetParameter>();

        /// <summary>
        /// Parameters marked unavailable are ignored; when all available parameters are valid, or
        /// none are available, the result is true.
        /// </summary>
        public bool IsValid => parameters
                .Where(p => p.IsAvailable)
                .All(p => p.IsValid);

        /// <summary>
        /// Keyed by the concrete parameter class, so each parameter holds at most one message,
        /// replaced by its newest hint.
        /// </summary>
        private Dictionary<Type, string> validationErrors = new Dictionary<Type, string>();

        /// <summary>
        /// Builds a new list on each read, so callers cannot change the map through it.
        /// </summary>
        public List<string> ValidationErrors => validationErrors.Values.ToList();

        /// <summary>
        /// Each parameter runs its constructor, including any initial validation, before
        /// SetupParameter attaches handlers. Hints set during construction therefore never reach
        /// validationErrors, but IsValid still sees them because it reads the parameters directly.
        /// </summary>
        public DatasetParameters(Guid id)
        {
            DwellTime = new DatasetParameterDwellTime(id);
            SetupParameter(DwellTime);

            Elements = new DatasetParameterElements(id);
            SetupParameter(Elements);

            AcquisitionMode = new DatasetParameterAcquisitionMode(id);
            SetupParameter(AcquisitionMode);

            XRaySpacing = new DatasetParameterXRaySpacing(id);
            SetupParameter(XRaySpacing);

            GrainSize = new DatasetParameterGrainSize(id);
            SetupParameter(GrainSize);

            BseThreshold = new DatasetParameterBseThreshold(id);
            SetupParameter(BseThreshold);

            TileImageHfw = new DatasetParameterTileImageHfw(id);
            SetupParameter(TileImageHfw);

            ExternalDatasetId = new DatasetParameterExternalDatasetId(id);
            SetupParameter(ExternalDatasetId);

            BseHighVoltage = new DatasetParameterBseHighVoltage(id);
            SetupParameter(BseHighVoltage);

            BseDwellTime = new DatasetParameterBseDwellTime(id);
            SetupParameter(BseDwellTime);

            SystemType = new DatasetParameterSystemType(id);
            SetupParameter(SystemType);

            ProcessingRecipe = new DatasetParameterProcessingRecipe(id);
            SetupParameter(ProcessingRecipe);
        }

        /// <summary>
        /// Only parameters available in the source are copied; the others keep their current stored
        /// values. Each assignment goes through the target's setter, which writes the whole config
        /// back and revalidates, so one call may raise many events.
        /// </summary>
        public void CopyFrom(IDataSetParameters datasetParameters)
        {
            if (datasetParameters.DwellTime.IsAvailable)
            {
                DwellTime.Value = datasetParameters.DwellTime.Value;
            }
            if (datasetParameters.Elements.IsAvailable)
            {
                Elements.SetElements(datasetParameters.Elements.GetElements());
            }
            if (datasetParameters.AcquisitionMode.IsAvailable)
            {
                AcquisitionMode.Value = datasetParameters.AcquisitionMode.Value;
            }
            if (datasetParameters.XRaySpacing.IsAvailable)
            {
                XRaySpacing.Value = datasetParameters.XRaySpacing.Value;
            }
            if (datasetParameters.GrainSize.IsAvailable)
            {
                GrainSize.Value = datasetParameters.GrainSize.Value;
            }
            if (datasetParameters.BseThreshold.IsAvailable)
            {
                BseThreshold.Value = datasetParameters.BseThreshold.Value;
            }
            if (datasetParameters.BseHighVoltage.IsAvailable)
            {
                BseHighVoltage.Value = datasetParameters.BseHighVoltage.Value;
            }
            if (datasetParameters.BseDwellTime.IsAvailable)
            {
                BseDwellTime.Value = datasetParameters.BseDwellTime.Value;
            }
            if (datasetParameters.TileImageHfw.IsAvailable)
            {
                TileImageHfw.Value = datasetParameters.TileImageHfw.Value;
            }
            if (datasetParameters.ExternalDatasetId.IsAvailable)
            {
                ExternalDatasetId.Value = datasetParameters.ExternalDatasetId.Value;
            }
            if (datasetParameters.SystemType.IsAvailable)
            {
                SystemType.Value = datasetParameters.SystemType.Value;
            }
            if (datasetParameters.ProcessingRecipe.IsAvailable)
            {
                ProcessingRecipe.Value = datasetParameters.ProcessingRecipe.Value;
            }
        }

        private void SetupParameter(IDataSetParameter parameter)
        {
            parameter.IsValidChanged += ParameterOnIsValidChanged;
            parameter.IsValidHintChanged += ParameterOnIsValidHintChanged;
            parameters.Add(parameter);
        }

        private void ParameterOnIsValidHintChanged(object sender, EventArgs e)
        {
            var parameter = (IDataSetParameter)sender;
            // A null or empty hint means the parameter is fine, so its entry is dropped; the key
            // check avoids removing a missing key.
            if (string.IsNullOrEmpty(parameter.IsValidHint))
            {
                if (validationErrors.ContainsKey(parameter.GetType()))
                {
                    validationErrors.Remove(parameter.GetType());
                }
            }
            else
            {
                // Otherwise the entry is inserted or overwritten; the acquisition-mode hint, built
                // by repeated appends, passes through here once per append and ends as the full
                // text.
                if (validationErrors.ContainsKey(parameter.GetType()))
                {
                    validationErrors[parameter.GetType()] = parameter.IsValidHint;
                }
                else
                {
                    validationErrors.Add(parameter.GetType(), parameter.IsValidHint);
                }
            }
        }

        /// <summary>
        /// Raised for every IsValidChanged from any parameter, even when the aggregate IsValid
        /// stays the same, so handlers re-read IsValid to learn the result.
        /// </summary>
        public event EventHandler ParametersAreValidChanged;

        private void ParameterOnIsValidChanged(object sender, EventArgs e)
        {
            ParametersAreValidChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
