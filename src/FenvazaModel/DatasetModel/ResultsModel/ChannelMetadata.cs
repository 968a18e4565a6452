using System;
using System.Collections.Generic;
using System.Drawing;
using Fenvaza.Interface.Dataset;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.ResultsModel
{
    /// <summary>
    /// Metadata describes futures of each results elements
    /// For example: AnalyzedElement - chemical symbol
    /// This object is also serializable and this means that can be stored as meta data for accquired spectra
    /// </summary>
    public class ChannelMetadata : IChannelMetadata
    {
        public Guid Id { get; set; }
        
        public string Name { get; set; }

        /// <summary>
        /// Color of channel 
        /// </summary>
        public Color Color { get; set; }

        public bool IsAdditive { get; set; }

        /// <summary>
        /// Starts null because there is no initializer.
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; }
        
        /// <summary>
        /// Nullable, so a channel may have no group; null is the default.
        /// </summary>
        public Guid? ChannelGroupGuid { get; set; }
    }
}
