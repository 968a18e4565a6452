/*
 * Contract that draws element quantification results onto a caller-supplied bitmap.
 */
using System.Collections.Generic;
using System.Drawing;
using Fei.Applications.NanoMineral.BasicTypes.Models;

namespace Fenvaza.Bruker.Services.ImageCreationService
{
    public interface IElementImageDrawer
    {
        void DrawElementImage(IEnumerable<QuantifiedElement> elementQuantifications, Bitmap bitmap);
    }
}
