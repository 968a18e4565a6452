/*
 * Exception type that carries only a message and adds nothing beyond the base Exception.
 */
using System;

namespace Fenvaza.Bruker.Services.AcquisitionService.Types
{
    public class BrukerServiceNotReadyException : Exception
    {
        public BrukerServiceNotReadyException(string message) : base(message)
        {
            
        }
    }
}
