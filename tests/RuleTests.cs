/*
 * Tests one rule at a time, below the jobs. These cover SDR line parsing, point clustering,
 * loading defaults for settings, size mapping and number parsing on OK, the demo limit, and export
 * with nothing usable. Most rules are called directly. The rest go through Session.Run, so they
 * share the host, its settings file and its captured message-box captions.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TorbeRel.Tests
{
    /// <summary>
    /// The rules the jobs rest on, one path each.
    /// </summary>
    public class RuleTests
    {
        public RuleTests() => Session.Reset();

        [Fact]
        public void SdrParserReadsFullAndShortLinesAndSkipsTheRest()
        {
            // Columns are 4 + 16 + 16 + 16 + 16 wide. B is cut at 52 and loses only Z, which reads
            // as 0. C stops inside the Y column, D has another record type, and E has an
            // unparsable Y, so all three are dropped.
            string path = Session.WriteFile("rules.sdr",
                Data.Sdr("A", 1, 2, 3),
                Data.Sdr("B", 4, 5, 6).Substring(0, 52),
                "08TP" + "C".PadRight(16) + "7.000",
                "08KI" + Data.Sdr("D", 7, 8, 9).Substring(4),
                Data.Sdr("E", 1, 2, 3).Replace("   1.000", "   1,x00"));

            List<SdrPoint> points = SdrParser.ParseFile(path);

            // Sdr writes Y before X, so A with Y=1 and X=2 prints as "A 2 1 3".
            Assert.Equal(new[] { "A 2 1 3", "B 5 4 0" }, points.Select(p => $"{p.Name} {p.X} {p.Y} {p.Z}"));
        }

        [Fact]
        public void ClusterPointsJoinsPointsCloserThanTheDistance()
        {
            // With a distance of 0.5, the points at 0 and 0.6 join only through the 0.3 steps
            // between them. The pair at (5, 5) and (5.5, 5) is exactly 0.5 apart and stays split,
            // giving piles of 3, 1 and 1.
            var points = new[] { (0, 0), (0.3, 0), (0.6, 0), (5, 5), (5.5, 5) }
                .Select(p => new SdrPoint { X = p.Item1, Y = p.Item2 }).ToList();

            List<PileCluster> piles = GeometryCore.ClusterPoints(points, 0.5);

            Assert.Equal(new[] { 3, 1, 1 }, piles.Select(c => c.Points.Count));
            Assert.Equal(points.Take(3), piles[0].SdrPoints);
        }

        [Fact]
        public void LoadGivesDefaultsForMissingBrokenAndEmptyValues()
        {
            // A missing file and unparsable JSON both give the default scale of 200.
            Assert.Equal(200, PluginSettings.Load().SelectedScale);
            File.WriteAllText(Session.SettingsFile, "{ broken");
            Assert.Equal(200, PluginSettings.Load().SelectedScale);
            // Null strings come back as defaults, and an arrow length of 0.01 and a head of 0 are
            // also replaced by defaults.
            File.WriteAllText(Session.SettingsFile, "{\"SelectedScale\":500,\"LayerPiles\":null,\"SelectedSizeStr\":null,\"ArrowLengthMm\":0.01,\"ArrowHeadMm\":0}");

            var loaded = PluginSettings.Load();

            Assert.Equal(500, loaded.SelectedScale);
            Assert.Equal("Новые сваи", loaded.LayerPiles);
            Assert.Equal("Авто", loaded.SelectedSizeStr);
            Assert.Equal(6.0, loaded.ArrowLengthMm);
            Assert.Equal(2.0, loaded.ArrowHeadMm);
        }

        [Fact]
        public void OkMapsPileSizesAndKeepsUnparsableNumbers()
        {
            // Only the square type-0 sizes map to a side in metres; "Авто" and the type-1 size
            // "108" clear the saved FixedPileSize of 1 to null.
            var sizes = new Dictionary<(int, string), double?> { [(0, "Авто")] = null, [(0, "300x300")] = 0.3, [(0, "400x400")] = 0.4, [(1, "108")] = null };
            foreach (var size in sizes)
            {
                new PluginSettings { PileType = size.Key.Item1, SelectedSizeStr = size.Key.Item2, FixedPileSize = 1, BaseTextHeight = 4 }.Save();
                Session.Run(null, (s, f) =>
                {
                    // An unparsable text height leaves the saved 4 in place instead of failing the
                    // OK.
                    f.Get<TextBox>("txtTextHeight").Text = "высота";
                    f.Press("btnOk");
                });

                var saved = PluginSettings.Load();
                Assert.Equal(size.Value, saved.FixedPileSize);
                Assert.Equal(4, saved.BaseTextHeight);
            }
        }

        [Fact]
        public void DemoRefusesSixthPileAndPointOfUncheckedPile()
        {
            new PluginSettings { SdrFilePath = Data.SixPiles() }.Save();

            var run = Session.Run(null, (s, f) =>
            {
                TreeNode sixth = f.Get<TreeView>("treeViewPiles").Nodes[5];
                sixth.Checked = true;
                Assert.False(sixth.Checked);
                sixth.Nodes[0].Checked = true;
                // Checking a point of the refused pile is refused too, so neither the point nor
                // its pile ends up checked; each refusal shows one "Демо-версия" box.
                Assert.False(sixth.Nodes[0].Checked || sixth.Checked);
                f.Press("btnCancel");
            });

            Assert.Equal(new[] { "Демо-версия", "Демо-версия" }, run.Boxes);
        }

        [Fact]
        public void ExportOfNothingUsableWarnsAndWritesNoFile()
        {
            string target = Path.Combine(Session.Dir, "none.txt");

            var run = Session.Run(Data.Dxf(Data.Polyline(1, 9, 9)), (s, f) =>
            {
                f.Press("btnExport");
                f.Press("btnCancel");
            }, target);

            // Only the report box appears: with no usable entity, no save dialog opens and no file
            // is written.
            Assert.Equal(new[] { "Экспорт" }, run.Boxes);
            Assert.False(File.Exists(target));
        }
    }
}
