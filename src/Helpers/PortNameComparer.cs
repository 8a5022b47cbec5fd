namespace Jalterex.FirmwareUpdater.Helpers
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Comparer for serial port names comparison.
    /// </summary>
    public sealed class PortNameComparer : IComparer<string>
    {
        private static PortNameComparer _default;

        /// <summary>
        /// Gets default port name comparer.
        /// </summary>
        public static PortNameComparer Default => _default ?? (_default = new PortNameComparer());

        /// <summary>
        /// Compares two specified serial port names.
        /// </summary>
        /// <param name="x">First port name.</param>
        /// <param name="y">Second port name.</param>
        /// <returns>Comparison result.</returns>
        public int Compare(string x, string y)
        {
            // Nulls sort after all names, and the same reference compares equal.
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x == null)
            {
                return 1;
            }

            if (y == null)
            {
                return -1;
            }

            // A leading "COM" is stripped before an ordinal case-insensitive comparison. Digits
            // compare as characters, not numbers: "COM10" vs "COM9" compares "10" with "9", so
            // COM10 sorts first.
            x = Normalize(x);
            y = Normalize(y);

            return StringComparer.OrdinalIgnoreCase.Compare(x, y);
        }

        /// <summary>
        /// Gets normalized string where COM part is removed.
        /// </summary>
        /// <param name="name">Input string.</param>
        /// <returns>Normalized string.</returns>
        private static string Normalize(string name)
        {
            if (name.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
            {
                // A bare "COM" becomes empty, which sorts before every other name.
                name = name.Length > 3 ? name.Substring(3) : string.Empty;
            }

            return name;
        }
    }
}
