/*
 * Supplies fixed identity values for the Bruker integration: a constant id, version numbers, names
 * and a single-entry detector model list.
 */
using Fenvaza.Bruker.Services.SettingsService;
using Fenvaza.Interface.About;
using System;

namespace Fenvaza.Bruker.FenvazaModel.AboutModel
{
    public class About : IAbout
    {
        #region Fenvaza About Properties
        /// <summary>
        /// Expression-bodied, so each read builds a new Guid or Version with the same value.
        /// </summary>
        public Guid Id => new Guid("f2581e08-8cc5-46a5-9104-ce47593f49b8");
        public Version FenvazaVersion => new Version(1, 0);
        public Version ApplicationVersion => new Version(0, 0);
        public string FenvazaName => "BrukerFenvaza";
        public string ApplicationName => "Bruker";
        public string[] DetectorModels { get; } = { "Unkown" };
        #endregion
    }
}
