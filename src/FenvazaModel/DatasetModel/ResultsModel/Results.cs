/*
 * Stores a dataset's channels, image results and extra result files. Each list is read through
 * GetConfig and written back through SetConfig from the ConfigObject base. An addition builds a
 * new list from the current one and assigns it through the property, so every change passes
 * through SetConfig. Adding channels raises ChannelListChanged, and adding an image result raises
 * ImageResultAvailable with that result. Channel lookups go by element name and take the first
 * match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.Services;
using Fenvaza.Interface.Dataset;
using Fenvaza.Interface.Dataset.Results;
using LoggingService = Fenvaza.Bruker.Services.LoggingService;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.ResultsModel
{
    public class Results : ConfigObject, IResults
    {
        public event EventHandler ChannelListChanged;
        public event EventHandler<IImageResult> ImageResultAvailable;

        IEnumerable<Guid> IResults.ChannelList => ChannelList;
        public IEnumerable<IChannelGroup> ChannelGroupList { get; } = new List<IChannelGroup>();
        public List<Guid> ChannelList => Channels.Select(channel => channel.Id).ToList();

        
        /// <summary>
        /// Grouping gives each channel id exactly one key, so Add never meets a duplicate; channels
        /// with no image results do not appear.
        /// </summary>
        public Dictionary<Guid, IEnumerable<IImageResult>> ImageResultsByChannelId
        {
            get
            {
                var d = new Dictionary<Guid, IEnumerable<IImageResult>>();
                foreach (var item in from imageResult in ImageResults
                                         group imageResult by imageResult.ChannelId into resultsGroup
                                         select resultsGroup)
                {
                    d.Add(item.Key, item);
                }
                return d;
            }
        }

        /// <summary>
        /// Built fresh on each read; Dictionary.Add throws if two channels share an id.
        /// </summary>
        Dictionary<Guid, IChannelMetadata> IResults.ChannelMetadaByChannelId {
            get
            {
                var d = new Dictionary<Guid, IChannelMetadata>();
                foreach (var item in Channels )
                {
                    d.Add(item.Id, item);
                }
                return d;
            }
        }
        public List<ChannelMetadata> Channels
        {
            // Each read calls GetConfig again; a change reaches SetConfig only when it is assigned
            // back through this setter.
            get => GetConfig().Channels;
            set
            {
                var config = GetConfig();
                config.Channels = value;
                SetConfig(config);
            }
        }

        public List<ImageResult> ImageResults
        {
            get => GetConfig().ImageResults;
            set
            {
                var config = GetConfig();
                config.ImageResults = value;
                SetConfig(config);
            }
        }

        public List<ResultFile> ExtraFiles
        {
            get => GetConfig().ExtraFiles;
            set
            {
                var config = GetConfig();
                config.ExtraFiles = value;
                SetConfig(config);
            }
        }

        List<IResultFile> IResults.ExtraFiles => ExtraFiles.Select(f => f as IResultFile).ToList();

        public Results(Guid id) : base(id)
        {
        }

        public IImageResult GetImageResult(Guid imageResultId)
        {
            return ImageResults.FirstOrDefault(ir => ir.Id == imageResultId);
        }

        public bool DoesChannelExist(string channelName)
        {
            return Channels.Any(c => c.Name == channelName);
        }

        /// <summary>
        /// Returns the id of the first channel with this name, or else a fresh Guid that is not
        /// stored, so two calls for an unknown name give different ids.
        /// </summary>
        public Guid GetChannelIdForElement(string elementName)
        {
            if (DoesChannelExist(elementName))
            {
                var channel = Channels.FirstOrDefault(s => s.Name == elementName);
                if (channel != null) return channel.Id;
            }

            return Guid.NewGuid();
        }

        public void AddImageResults(ImageResult imageResult)
        {
            LoggingService.Log.Info("New image result " + imageResult.ImagePath);
            // The result is appended and the full list is reassigned, calling SetConfig once,
            // before the event is raised.
            var localImageResults = ImageResults.ToList();
            localImageResults.Add(imageResult);
            ImageResults = localImageResults;

            ImageResultAvailable?.Invoke(this, imageResult);
        }

        public void AddChannels(List<ChannelMetadata> channelMetadatas)
        {
            LoggingService.Log.Info(
                $"{channelMetadatas.Count} new channels [{string.Join(", ", channelMetadatas.Select(channel => channel.Name))}] ");
            // SetConfig runs once for each added channel, while ChannelListChanged fires only
            // once, after all of them; names are not compared here.
            foreach (var channelMetadata in channelMetadatas)
            {
                var localChannels = Channels.ToList();
                localChannels.Add(channelMetadata);
                Channels = localChannels;
            }

            ChannelListChanged?.Invoke(this, EventArgs.Empty);
        }

        public void AddResultFile(ResultFile newResultFile)
        {
            var files = ExtraFiles.ToList();
            // A file counts as present only when both File and Name match; the list is written
            // back either way.
            var exist = files.Any(r => r.File == newResultFile.File && r.Name == newResultFile.Name);
            if (!exist) files.Add(newResultFile);

            ExtraFiles = files;
        }

        /// <summary>
        /// Channels and image results become empty lists; ExtraFiles is left unchanged and no event
        /// is raised.
        /// </summary>
        public void Clear()
        {
            Channels = new List<ChannelMetadata>();
            ImageResults = new List<ImageResult>();
        }
    }
}
