/*
 * Exception that the tests expect from CollectXRays while no Bruker connection is available.
 */
using System;

namespace Fenvaza.Bruker.Services.XRayCollectionService.Types
{
    public class BrukerServiceNotReadyException : Exception
    {
        public BrukerServiceNotReadyException(string message) : base(message)
        {

        }
    }
}
