/*
 * Describes one acquired image: its file path, a color, an element name, and an element-image flag
 * that starts as true.
 */
using System.Drawing;

namespace Fenvaza.Bruker.Services.AcquisitionService.Acquisition
{
    public class AcquisitionResult
    {
        public bool IsElementImage { get; set; } = true;

        public string ImageFile { get; set; }

        public Color Color { get; set; }

        public string ElementName { get; set; }

    }
}
