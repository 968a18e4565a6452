// Stand-in for the Nano.Utils.Common helpers: the periodic table with each element's main X-ray line,
// collection and array helpers, an interlocked add for doubles and SQLite settings strings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Nano.Utils.Common.QSUtils
{
    public class QSElement
    {
        public QSElement(int atomicNumber, string symbol, string name, double mainLineEnergyKeV)
        {
            AtomicNumber = atomicNumber;
            Symbol = symbol;
            Name = name;
            MainLineEnergyKeV = mainLineEnergyKeV;
        }

        public int AtomicNumber { get; }
        public string Symbol { get; }
        public string Name { get; }
        /// <summary>K-alpha1 up to arsenic (33), L-alpha1 above; 0 for H and He, which have none.</summary>
        public double MainLineEnergyKeV { get; }
        public override string ToString() => Symbol;
    }

    /// <summary>Elements 1 (H) to 92 (U): symbol, English name and main line energy (K-alpha1 to Z = 33, L-alpha1 above).</summary>
    public static class QSPeriodicTable
    {
        private const string Table =
            "H Hydrogen 0|He Helium 0|Li Lithium 0.0543|Be Beryllium 0.1085|B Boron 0.1833|C Carbon 0.2770|" +
            "N Nitrogen 0.3924|O Oxygen 0.5249|F Fluorine 0.6768|Ne Neon 0.8486|Na Sodium 1.0410|Mg Magnesium 1.2536|" +
            "Al Aluminium 1.4867|Si Silicon 1.7398|P Phosphorus 2.0137|S Sulfur 2.3078|Cl Chlorine 2.6224|" +
            "Ar Argon 2.9577|K Potassium 3.3138|Ca Calcium 3.6917|Sc Scandium 4.0906|Ti Titanium 4.5108|" +
            "V Vanadium 4.9522|Cr Chromium 5.4147|Mn Manganese 5.8988|Fe Iron 6.4038|Co Cobalt 6.9303|" +
            "Ni Nickel 7.4782|Cu Copper 8.0478|Zn Zinc 8.6389|Ga Gallium 9.2517|Ge Germanium 9.8864|" +
            "As Arsenic 10.5437|Se Selenium 1.3791|Br Bromine 1.4804|Kr Krypton 1.5860|Rb Rubidium 1.6941|" +
            "Sr Strontium 1.8066|Y Yttrium 1.9226|Zr Zirconium 2.0424|Nb Niobium 2.1659|Mo Molybdenum 2.2932|" +
            "Tc Technetium 2.4240|Ru Ruthenium 2.5585|Rh Rhodium 2.6968|Pd Palladium 2.8386|Ag Silver 2.9843|" +
            "Cd Cadmium 3.1337|In Indium 3.2869|Sn Tin 3.4440|Sb Antimony 3.6047|Te Tellurium 3.7693|I Iodine 3.9377|" +
            "Xe Xenon 4.1099|Cs Caesium 4.2865|Ba Barium 4.4663|La Lanthanum 4.6510|Ce Cerium 4.8402|" +
            "Pr Praseodymium 5.0337|Nd Neodymium 5.2304|Pm Promethium 5.4325|Sm Samarium 5.6361|Eu Europium 5.8457|" +
            "Gd Gadolinium 6.0572|Tb Terbium 6.2728|Dy Dysprosium 6.4952|Ho Holmium 6.7198|Er Erbium 6.9487|" +
            "Tm Thulium 7.1799|Yb Ytterbium 7.4156|Lu Lutetium 7.6555|Hf Hafnium 7.8990|Ta Tantalum 8.1461|" +
            "W Tungsten 8.3976|Re Rhenium 8.6525|Os Osmium 8.9117|Ir Iridium 9.1751|Pt Platinum 9.4423|" +
            "Au Gold 9.7133|Hg Mercury 9.9888|Tl Thallium 10.2685|Pb Lead 10.5515|Bi Bismuth 10.8388|" +
            "Po Polonium 11.1308|At Astatine 11.4268|Rn Radon 11.7270|Fr Francium 12.0313|Ra Radium 12.3397|" +
            "Ac Actinium 12.6520|Th Thorium 12.9687|Pa Protactinium 13.2907|U Uranium 13.6147";

        public static IReadOnlyList<QSElement> Elements { get; } = Table.Split('|')
            .Select((e, i) => new { Fields = e.Split(' '), Z = i + 1 })
            .Select(e => new QSElement(e.Z, e.Fields[0], e.Fields[1], double.Parse(e.Fields[2], CultureInfo.InvariantCulture)))
            .ToList();

        /// <summary>The element of a symbol (case-insensitive, blanks ignored); null when there is none.</summary>
        public static QSElement GetElement(string symbol)
        {
            var s = symbol?.Trim();
            return Elements.FirstOrDefault(e => string.Equals(e.Symbol, s, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The element of an atomic number; null outside 1..92.</summary>
        public static QSElement GetElement(int atomicNumber)
        {
            return atomicNumber >= 1 && atomicNumber <= Elements.Count ? Elements[atomicNumber - 1] : null;
        }

        /// <summary>The element of an English name (case-insensitive; "Aluminum", "Cesium", "Sulphur" too); null when there is none.</summary>
        public static QSElement GetElementByName(string name)
        {
            var n = name?.Trim();
            n = string.Equals(n, "Aluminum", StringComparison.OrdinalIgnoreCase) ? "Aluminium"
                : string.Equals(n, "Cesium", StringComparison.OrdinalIgnoreCase) ? "Caesium"
                : string.Equals(n, "Sulphur", StringComparison.OrdinalIgnoreCase) ? "Sulfur" : n;
            return Elements.FirstOrDefault(e => string.Equals(e.Name, n, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Nano.Utils.Common.Collections
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        public static void ForEachWithIndex<T>(this IEnumerable<T> source, Action<T, int> action)
        {
            var index = 0;
            foreach (var item in source)
            {
                action(item, index++);
            }
        }
    }
}

namespace Nano.Utils.Common.ArrayHelpers
{
    public static class ArrayExtensions
    {
        public static long[] AsLongArray(this int[] values) => values.Select(v => (long)v).ToArray();

        /// <summary>Adds <paramref name="other"/> to <paramref name="target"/> element by element, in place.</summary>
        public static void ElementWiseAdd(this long[] target, long[] other)
        {
            if (target.Length != other.Length)
            {
                throw new ArgumentException("The arrays must have the same length", nameof(other));
            }

            for (var i = 0; i < target.Length; i++)
            {
                target[i] += other[i];
            }
        }
    }

    /// <summary>Conversions of channel counts to and from bytes (little-endian 32-bit integers).</summary>
    public static class ArrayConverter
    {
        /// <summary>Each value as an int; OverflowException for a value out of range.</summary>
        public static int[] AsIntArray(IEnumerable<long> values) => values.Select(v => checked((int)v)).ToArray();

        public static byte[] ConvertIntArrayToBytes(int[] values)
        {
            var bytes = new byte[values.Length * sizeof(int)];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static int[] ConvertByteArrayToInts(byte[] bytes)
        {
            if (bytes.Length % sizeof(int) != 0)
            {
                throw new ArgumentException("The byte count must be a multiple of 4", nameof(bytes));
            }

            var values = new int[bytes.Length / sizeof(int)];
            Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
            return values;
        }
    }
}

namespace Nano.Utils.Common.System
{
    public static class InterlockedExtensions
    {
        /// <summary>Atomically adds <paramref name="value"/> to <paramref name="location"/>; returns the new value.</summary>
        public static double Add(ref double location, double value)
        {
            double initial, computed;
            do
            {
                initial = location;
                computed = initial + value;
            }
            while (Interlocked.CompareExchange(ref location, computed, initial) != initial);

            return computed;
        }
    }
}

namespace Nano.Utils.Common
{
    /// <summary>SQLite statements applied to a measurement database connection.</summary>
    public static class RawSql
    {
        public const string EnableDeleteJournal = "PRAGMA journal_mode=DELETE;";
        public const string PageSize64k = "PRAGMA page_size=65536;";
        public const string UseSynchronousDatabaseCommit = "PRAGMA synchronous=FULL;";
    }
}

namespace Nano.Utils.Common.Databases
{
    /// <summary>Connection strings of SQLite database files.</summary>
    public static class SqliteFiles
    {
        public static string ConnectionString(string path) => $"Data Source={path};Version=3;";
    }
}
