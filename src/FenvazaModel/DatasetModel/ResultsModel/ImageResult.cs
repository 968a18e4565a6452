/*
 * One acquired image for one channel: its file path, channel id, tile acquisition parameters,
 * extra files and metadata, plus a hash derived from these values.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Fenvaza.Interface.Dataset;
using Fenvaza.Interface.Dataset.Results;
using System;
using System.Linq;

namespace Fenvaza.Bruker.FenvazaModel.DatasetModel.ResultsModel
{
    /// <summary>
    /// One Xray, each: peak of one element, background - number of counts, each pixel separatly
    /// Meta data: Acquisition params(x y), real data: spectrum, 
    /// </summary>
    public class ImageResult : IImageResult
    {
        public Guid Id { get; set; }
        public IAcquisitionParameters AcquisitionParameters { get; set; } = new AcquisitionParameters();
        public Guid ChannelId { get; set; }
        public string ImagePath { get; set; }
        public List<ResultFile> ExtraFiles { get; set; } = new List<ResultFile>();

        public Dictionary<string, object> Metadata { get; set; }

        /// <summary>
        /// Recomputed on each read as MD5 over the path, the comma-joined metadata entries, the
        /// channel id and the result id, returned as a 24-character Base64 string. A null Metadata
        /// or ImagePath adds nothing to the input. Because Id is included, two results for the same
        /// image hash differently.
        /// </summary>
        public string ResultHash
        {
            get
            {
                using (var md5 = MD5.Create())
                {
                    var hasheableString = ImagePath + (Metadata == null ? null : string.Join(",", Metadata)) + ChannelId.ToString() + Id.ToString();
                    var bytes = Encoding.UTF8.GetBytes(hasheableString);
                    md5.ComputeHash(bytes);
                    return Convert.ToBase64String(md5.Hash);
                }
            }
        }

        /// <summary>
        /// The interface receives a newly built list, so additions made through it do not reach
        /// ExtraFiles.
        /// </summary>
        List<IResultFile> IImageResult.ExtraFiles => ExtraFiles.OfType<IResultFile>().ToList();
    }
}
