using System.Globalization;
using System.Linq;

namespace TorbeRel.Tests
{
    /// <summary>
    /// Survey files and drawings that the tests write for themselves.
    /// </summary>
    internal static class Data
    {
        /// <summary>
        /// An 08TP line: the name, Y, X and Z in 16-character columns.
        /// </summary>
        public static string Sdr(string name, double y, double x, double z) =>
            "08TP" + name.PadRight(16) + Number(y) + Number(x) + Number(z);

        /// <summary>
        /// Six piles: the first of points 1 and 2, 0.2 apart, the others of one point each.
        /// </summary>
        public static string SixPiles() => Session.WriteFile("six.sdr",
            Sdr("1", 10, 100, 1.5), Sdr("2", 10.2, 100, 1.6), Sdr("3", 20, 200, 0), Sdr("4", 30, 300, 0),
            Sdr("5", 40, 400, 0), Sdr("6", 50, 500, 0), Sdr("7", 60, 600, 0));

        /// <summary>
        /// A DXF drawing holding the given entities in its ENTITIES section.
        /// </summary>
        public static string Dxf(params string[] entities) => Session.WriteFile("drawing.dxf",
            new[] { "0", "SECTION", "2", "ENTITIES" }.Concat(entities).Concat(new[] { "0", "ENDSEC", "0", "EOF" }).ToArray());

        /// <summary>
        /// A POINT, INSERT or CIRCLE entity at (x, y, z).
        /// </summary>
        public static string Entity(string dxfName, double x, double y, double z) =>
            $"0\n{dxfName}\n8\n0\n10\n{Number(x).Trim()}\n20\n{Number(y).Trim()}\n30\n{Number(z).Trim()}";

        /// <summary>
        /// A lightweight polyline at an elevation through the given (x, y) vertices.
        /// </summary>
        public static string Polyline(double elevation, params double[] xy) =>
            "0\nLWPOLYLINE\n38\n" + Number(elevation).Trim() +
            string.Concat(xy.Select((v, i) => (i % 2 == 0 ? "\n10\n" : "\n20\n") + Number(v).Trim()));

        private static string Number(double value) => value.ToString("0.000", CultureInfo.InvariantCulture).PadLeft(16);
    }
}
