/*
 * Plain Exception subclass that carries a message and can optionally wrap the inner exception that
 * caused it.
 */
using System;

namespace Fenvaza.Bruker.Services.XRayCollectionService.Types
{
    public class HardwareException : Exception
    {
        public HardwareException(string message) : base(message) 
        {
        }

        public HardwareException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
