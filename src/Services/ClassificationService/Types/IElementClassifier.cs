/*
 * Contract that turns one measured point into a read-only list of quantified elements.
 */
using System.Collections.Generic;
using Fenvaza.Bruker.Common;

namespace Fenvaza.Bruker.Services.ClassificationService.Types
{
    public interface IElementClassifier
    {
        IReadOnlyList<IQuantifiedElementWrapper> Classify(IMeasuredPointWrapper measuredPointWraper);
    }
}
