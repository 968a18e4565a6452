/*
 * Tags a test with the NUnit category "Manual" so test runs can select or exclude it.
 */
using NUnit.Framework;

namespace Fenvaza.Bruker.Common
{
    public class ManualTestAttribute : CategoryAttribute
    {
        public ManualTestAttribute() : base("Manual") { }
    }
}
