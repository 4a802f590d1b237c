/*
 * Reads survey points from a text file of fixed-width records. ParseFile keeps lines that start
 * with 08TP and are at least 52 characters long, and slices a 16-character name and two
 * 16-character coordinates from each. It adds an SdrPoint for each line whose coordinates both
 * parse in invariant culture. Z comes from a fourth field when the line reaches 68 characters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TorbeRel
{
    /// <summary>
    /// Represents a single survey point read from an SDR file.
    /// </summary>
    public class SdrPoint
    {
        public string Name { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    /// <summary>
    /// Parses SDR "08TP" point lines.
    /// </summary>
    public static class SdrParser
    {
        public static List<SdrPoint> ParseFile(string filePath)
        {
            var results = new List<SdrPoint>();
            // The whole file is read at once, and a missing or unreadable file throws to the
            // caller.
            var lines = File.ReadAllLines(filePath);

            foreach (var line in lines)
            {
                if (!line.StartsWith("08TP")) continue;
                if (line.Length < 52) continue;

                // Fixed-width 52-char format:
                // 08TP (0-3) | PointName (4-19) | Y (20-35) | X (36-51)
                string name = line.Substring(4, 16).Trim();
                // The first coordinate field is Y and the second is X, so the two are swapped
                // relative to their order in the line.
                string ySdr = line.Substring(20, 16).Trim();
                string xSdr = line.Substring(36, 16).Trim();

                // A line whose X or Y field does not parse is skipped without any error.
                if (double.TryParse(ySdr, NumberStyles.Any, CultureInfo.InvariantCulture, out double y) &&
                    double.TryParse(xSdr, NumberStyles.Any, CultureInfo.InvariantCulture, out double x))
                {
                    // Optional Z at index [52:68]
                    double z = 0;
                    if (line.Length >= 68)
                    {
                        string zSdr = line.Substring(52, 16).Trim();
                        // A failed parse sets z to 0, the same value used when the field is
                        // absent.
                        double.TryParse(zSdr, NumberStyles.Any, CultureInfo.InvariantCulture, out z);
                    }

                    results.Add(new SdrPoint { Name = name, X = x, Y = y, Z = z });
                }
            }

            return results;
        }
    }
}
