/*
 * Holds the progress shown for an acquisition: a state, a text description and two time estimates.
 * Each is a property that stores the new value and then raises its own change event. The events
 * carry only EventArgs.Empty, so handlers read the property to get the new value.
 */
using System;
using Fenvaza.Interface.Dataset.AcquisitionReporter;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.AcquisitionReporterModel
{
    public class AcquisitionReporter : IAcquisitionReporter
    {
        private AcquisitionState acquisitionState;
        private string description;
        private TimeSpan estimatedTime;
        private TimeSpan estimatedTimeLeft;

        public AcquisitionState AcquisitionState
        {
            get => acquisitionState;
            set
            {
                acquisitionState = value;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler StateChanged;

        public TimeSpan EstimatedTime
        {
            get => estimatedTime;
            set
            {
                // Returning early on an equal value means listeners are not notified when a caller
                // repeats the same estimate.
                if (estimatedTime == value) return;
                estimatedTime = value;
                EstimatedTimeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler EstimatedTimeChanged;

        public TimeSpan EstimatedTimeLeft
        {
            get => estimatedTimeLeft;
            set
            {
                if (estimatedTimeLeft == value) return;
                estimatedTimeLeft = value;
                EstimatedTimeLeftChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler EstimatedTimeLeftChanged;

        public string Description
        {
            get => description;
            set
            {
                // String comparison is by value, so setting identical text raises nothing, and
                // neither does null followed by null.
                if (description == value) return;
                description = value;
                DescriptionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler DescriptionChanged;
    }
}
