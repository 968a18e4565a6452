using NUnit.Framework;

namespace Fenvaza.Garvodor.Common
{
    public class ManualTestAttribute : CategoryAttribute
    {
        public ManualTestAttribute() : base("Manual") { }
    }
}
