using Nano.Utils.Common.QSUtils;
using System;

namespace Fenvaza.Bruker.Services.ImageCreationService
{
    /// <summary>
    /// Parses an element from ways it can be represented
    /// </summary>
    public static class ElementParser
    {
        /// <summary>
        /// Gets an element from a Symbol
        /// </summary>
        /// <param name="elementSymbol">The element symbol</param>
        /// <returns>The matched element</returns>
        public static QSElement GetElementFromSymbol(string elementSymbol)
        {
            var element = QSPeriodicTable.GetElement(elementSymbol);
            // A lookup that yields null becomes an ArgumentException naming the parameter, so
            // callers never receive a null element.
            if (element is null)
            {
                throw new ArgumentException($"Symbol must match or belong to the standard period table element symbols", nameof(elementSymbol));
            }
            return element;
        }

        /// <summary>
        /// Gets an element from a Name
        /// </summary>
        /// <param name="elementName">The element name</param>
        /// <returns>The matched element</returns>
        public static QSElement GetElementFromName(string elementName)
        {
            // Same rule as the symbol lookup: an unmatched name throws rather than returning null.
            var element = QSPeriodicTable.GetElementByName(elementName);
            if (element is null)
            {
                throw new ArgumentException($"Element name must match or belong to the standard period table element name", nameof(elementName));
            }
            return element;
        }

        /// <summary>
        /// Gets an element from a AtomicNumber
        /// </summary>
        /// <param name="elementAtomicNumber">The atomic number</param>
        /// <returns>The matched element</returns>
        public static QSElement GetElementFromAtomicNumber(int elementAtomicNumber)
        {
            // An atomic number with no matching element throws here instead of returning null.
            var element = QSPeriodicTable.GetElement(elementAtomicNumber);
            if (element is null)
            {
                throw new ArgumentException($"Atomic number must match or belong to the standard period table element atomic numbers", nameof(elementAtomicNumber));
            }
            return element;
        }
    }
}
