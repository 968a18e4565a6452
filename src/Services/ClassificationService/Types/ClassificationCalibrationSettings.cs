/*
 * Settable calibration and instrument values passed to PrepareForNewClassification; the tests
 * check each one is copied into either the classifier's configuration or its calibration.
 */
namespace Fenvaza.Bruker.Services.ClassificationService.Types
{
    public class ClassificationCalibrationSettings
    {
        public double CurrentMnFwhmKv { get; set; }
        public double CountRateCalibration { get; set; }
        public string SemModel { get; set; }
        public string XrayDetectorModel { get; set; }
        public double BeamVoltageKeV { get; set; }
    }
}
