/*
 * Runs the TORBEREL command end to end through the host, one test per user job. A test may first
 * save settings. Session.Run then opens the host on an optional DXF drawing, and the script lambda
 * works the dialog's controls by their field names. The asserts check the pile tree, the
 * command-line text collected in run.Output, the captions of closed message boxes in run.Boxes,
 * and the settings file left behind. The third argument of Run is typed into the file dialog the
 * script opens.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TorbeRel.Tests
{
    /// <summary>
    /// One test for each job of shared/jobs.md, through the TORBEREL command on the host.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this deletes the settings file before
        /// each one and no test sees another's saved values.
        /// </summary>
        public JobTests() => Session.Reset();

        /// <summary>
        /// Top-level nodes are piles and their children are points, as the asserts below read them.
        /// </summary>
        private static TreeNodeCollection Piles(SettingsForm form) => form.Get<TreeView>("treeViewPiles").Nodes;

        [Fact]
        public void J1_OpenShowsSavedSettingsAndCancelSavesNothing()
        {
            new PluginSettings
            {
                // π/2 radians is expected to show as 90 in the angle box, and 500 as the "1:500"
                // scale entry.
                SelectedScale = 500, BaseTextHeight = 3.5, ArrowAngleRad = Math.PI / 2, LayerPiles = "Сваи",
                BaseType = BasePointType.Circle, DrawSquare = false, SdrFilePath = Data.SixPiles(),
            }.Save();
            // Kept byte for byte, so the last assert can prove that Cancel wrote nothing back.
            string saved = File.ReadAllText(Session.SettingsFile);

            var run = Session.Run(null, (s, f) =>
            {
                Assert.Equal("1:500", f.Get<ComboBox>("cmbScale").Text);
                // Formatted in the test's current culture, so the expected text matches whichever
                // decimal separator the dialog uses.
                Assert.Equal(3.5.ToString("0.0"), f.Get<TextBox>("txtTextHeight").Text);
                Assert.Equal("90", f.Get<TextBox>("txtArrowAngle").Text);
                Assert.Equal("Сваи", f.Get<TextBox>("txtLayerPiles").Text);
                Assert.True(f.Get<RadioButton>("rbCircle").Checked);
                Assert.False(f.Get<CheckBox>("cbSquare").Checked);
                Assert.True(f.Get<RadioButton>("rbSdrSource").Checked);
                Assert.NotEmpty(f.Get<TextBox>("txtHwId").Text);
                Assert.Contains("ДЕМО", f.Get<Label>("lblLicenseStatus").Text);
                Assert.Equal(6, Piles(f).Count);
                f.Press("btnCancel");
            });

            // SixPiles holds 7 points: points 1 and 2 lie 0.2 apart and form one pile, and the
            // other five are single, giving 6 piles of which 5 are single.
            Assert.Contains("[ПланФактГео] SDR успешно импортирован. Точек: 7, свай: 6 (из них одиночных: 5).", run.Output);
            Assert.Equal(saved, File.ReadAllText(Session.SettingsFile));
        }

        [Fact]
        public void J2_BrowseImportsSdrFile()
        {
            // A one-point SDR file that the script later opens while it is held locked.
            string locked = Session.WriteFile("locked.sdr", Data.Sdr("9", 1, 1, 0));

            var run = Session.Run(null, (s, f) =>
            {
                f.Press("btnBrowse");
                TreeNodeCollection piles = Piles(f);
                Assert.Equal(6, piles.Count);
                // The pile position is the mean of its points: Y of 10 and 10.2 gives 10.1, while
                // X stays 100.
                Assert.Equal($"Свая №1 (X:{100.0:0.0}, Y:{10.1:0.0}) [2 т.]", piles[0].Text);
                Assert.Equal(new[] { $"Т.1 (Z:{1.5:0.00})", $"Т.2 (Z:{1.6:0.00})" }, piles[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                // Only the first five piles come checked; the sixth stays unchecked in demo mode,
                // as the demo rule test also shows.
                Assert.Equal(new[] { true, true, true, true, true, false }, piles.Cast<TreeNode>().Select(n => n.Checked));
                // A file held open with no sharing cannot be read; none of the earlier file's piles stay.
                s.FileAnswer = locked;
                // FileShare.None makes the import fail while the stream is open; the using block
                // closes the stream right after the click.
                using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None)) f.Press("btnBrowse");
                Assert.Empty(piles);
                f.Press("btnOk");
            }, Data.SixPiles());

            Assert.Contains("[ПланФактГео] SDR успешно импортирован. Точек: 7, свай: 6 (из них одиночных: 5).", run.Output);
            Assert.Contains("[ПланФактГео] Ошибка импорта SDR: ", run.Output);
            // With the tree emptied by the failed import, OK hands back no piles and no points.
            Assert.Contains("[ПланФактГео] Выбрано для построения свай: 0, точек: 0.", run.Output);
        }

        [Fact]
        public void J3_DrawingPointsBecomePiles()
        {
            // The POINT and INSERT lie 0.3 apart and join into one pile; the POINT at (50, 50)
            // stands alone. The expected count of 3 read points shows the CIRCLE is not taken as a
            // survey point here.
            string drawing = Data.Dxf(Data.Entity("POINT", 5, 5, 1), Data.Entity("INSERT", 5.3, 5, 2),
                Data.Entity("POINT", 50, 50, 0), Data.Entity("CIRCLE", 80, 80, 0));

            var run = Session.Run(drawing, (s, f) =>
            {
                // Picking from the drawing is possible only after the drawing source is chosen,
                // and choosing it disables the SDR file group.
                Assert.False(f.Get<Button>("btnSelectPoints").Enabled);
                f.Press("rbDrawingSource");
                Assert.True(f.Get<Button>("btnSelectPoints").Enabled);
                Assert.False(f.Get<GroupBox>("gbSdrFile").Enabled);
                f.Press("btnSelectPoints");
                TreeNodeCollection piles = Piles(f);
                Assert.Equal(2, piles.Count);
                Assert.Equal(new[] { $"Т.1 (Z:{1.0:0.00})", $"Т.2 (Z:{2.0:0.00})" }, piles[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                f.Press("btnCancel");
            });

            Assert.Contains("[ПланФактГео] Считано точек с чертежа: 3. Сформировано свай: 2 (из них одиночных: 1).", run.Output);
        }

        [Fact]
        public void J4_ExportWritesBaseCoordinates()
        {
            // The square polyline at elevation 2.5 is expected to export as one line at the middle
            // of its vertices, (0+2+2+0)/4 = 1 on each axis. The one-vertex polyline gives no
            // line, and the host reader skips the LINE entity.
            string drawing = Data.Dxf(Data.Entity("INSERT", 1, 2, 3), Data.Entity("POINT", 4, 5, 6), Data.Entity("CIRCLE", 7.5, 8, 0),
                Data.Polyline(2.5, 0, 0, 2, 0, 2, 2, 0, 2), Data.Polyline(1, 9, 9), "0\nLINE\n10\n1\n20\n1");
            string target = Path.Combine(Session.Dir, "base.txt");

            var run = Session.Run(drawing, (s, f) =>
            {
                f.Press("btnExport");
                f.Press("btnCancel");
            }, target);

            Assert.Equal(new[] { "1.000,2.000,3.000", "4.000,5.000,6.000", "7.500,8.000,0.000", "1.000,1.000,2.500" }, File.ReadAllLines(target));
            // The first caption is the save-file dialog, answered with target; the second is the
            // closing report box.
            Assert.Equal(new[] { "Сохранить координаты экспорта", "Экспорт" }, run.Boxes);
        }

        [Fact]
        public void J5_PileAndPointChecksFollowEachOther()
        {
            // With a saved SDR path, the dialog loads the six piles on opening.
            new PluginSettings { SdrFilePath = Data.SixPiles() }.Save();

            Session.Run(null, (s, f) =>
            {
                TreeNode pile = Piles(f)[0];
                pile.Checked = false;
                Assert.All(pile.Nodes.Cast<TreeNode>(), point => Assert.False(point.Checked));
                pile.Checked = true;
                Assert.All(pile.Nodes.Cast<TreeNode>(), point => Assert.True(point.Checked));
                // A pile stays checked while any of its points is checked and clears only when the
                // last one is unchecked.
                pile.Nodes[0].Checked = false;
                Assert.True(pile.Checked);
                pile.Nodes[1].Checked = false;
                Assert.False(pile.Checked);
                f.Press("btnCancel");
            });
        }

        [Fact]
        public void J6_WrongOrEmptyKeyIsRefused()
        {
            var run = Session.Run(null, (s, f) =>
            {
                f.Get<TextBox>("txtLicenseKey").Text = "0123456789ABCDEF";
                f.Press("btnActivate");
                Assert.Contains("ДЕМО", f.Get<Label>("lblLicenseStatus").Text);
                f.Get<TextBox>("txtLicenseKey").Text = "";
                f.Press("btnActivate");
                Assert.Contains("ДЕМО", f.Get<Label>("lblLicenseStatus").Text);
                f.Press("btnCancel");
            });

            // Each refused activation shows one "Ошибка" box, and no settings file is written
            // because the dialog is cancelled.
            Assert.Equal(new[] { "Ошибка", "Ошибка" }, run.Boxes);
            Assert.False(File.Exists(Session.SettingsFile));
        }

        [Fact]
        public void J7_BuildSavesSettingsAndHandsBackCheckedPiles()
        {
            string sdr = Data.SixPiles();
            new PluginSettings { SdrFilePath = sdr }.Save();

            var run = Session.Run(null, (s, f) =>
            {
                // Index 1 of the scale list is expected to be saved as 100.
                f.Get<ComboBox>("cmbScale").SelectedIndex = 1;
                // A comma decimal is expected to be read back as 3.5.
                f.Get<TextBox>("txtTextHeight").Text = "3,5";
                f.Get<ComboBox>("cmbSize").SelectedItem = "350x350";
                f.Press("rbPoint");
                f.Get<CheckBox>("cbCenter").Checked = false;
                f.Get<ComboBox>("cmbSdrContent").SelectedIndex = 2;
                f.Get<CheckBox>("cbHeightDeviations").Checked = true;
                // Surrounding spaces are expected to be trimmed before saving.
                f.Get<TextBox>("txtLayerPiles").Text = "  Сваи факт ";
                f.Get<TextBox>("txtArrowLengthMm").Text = "7.5";
                f.Get<TextBox>("txtArrowAngle").Text = "90";
                Piles(f)[0].Nodes[1].Checked = false;
                Piles(f)[2].Checked = false;
                // Switching to the drawing source keeps the loaded SDR piles in the tree and keeps
                // SdrFilePath, while SurveySourceType is saved as 1.
                f.Press("rbDrawingSource");
                f.Press("btnOk");
            });

            var saved = PluginSettings.Load();
            Assert.Equal(100, saved.SelectedScale);
            Assert.Equal(3.5, saved.BaseTextHeight);
            Assert.Equal("350x350", saved.SelectedSizeStr);
            // A size of "350x350" is saved as 0.35, its side in metres.
            Assert.Equal(0.35, saved.FixedPileSize);
            Assert.Equal(BasePointType.Point, saved.BaseType);
            Assert.False(saved.DrawCenter);
            Assert.Equal(2, saved.SdrContentType);
            Assert.True(saved.DrawHeightDeviations);
            Assert.Equal("Сваи факт", saved.LayerPiles);
            Assert.Equal(7.5, saved.ArrowLengthMm);
            Assert.Equal(Math.PI / 2, saved.ArrowAngleRad, 9);
            Assert.Equal(1, saved.SurveySourceType);
            Assert.Equal(sdr, saved.SdrFilePath);
            // Five piles start checked, and unchecking the third leaves 4. The first pile keeps
            // one of its two points, so the points total 1 + 3 single ones = 4.
            Assert.Contains("[ПланФактГео] Выбрано для построения свай: 4, точек: 4.", run.Output);
        }

        [Fact]
        public void J8_PileTypeFillsSizesAndContentShowsHeightDeviations()
        {
            // Saved type 1 with size "108" must be restored; the content type 1 with height
            // deviations on must show the checked box.
            new PluginSettings { PileType = 1, SelectedSizeStr = "108", SdrContentType = 1, DrawHeightDeviations = true }.Save();

            Session.Run(null, (s, f) =>
            {
                ComboBox sizes = f.Get<ComboBox>("cmbSize");
                CheckBox height = f.Get<CheckBox>("cbHeightDeviations");
                Assert.Equal("108", sizes.Text);
                Assert.True(height.Visible && height.Checked);
                f.Get<ComboBox>("cmbPileType").SelectedIndex = 2;
                // Changing the pile type refills the size list and selects its first entry.
                Assert.Equal(new[] { "400", "500", "600", "800" }, sizes.Items.Cast<string>());
                Assert.Equal("400", sizes.Text);
                f.Get<ComboBox>("cmbSdrContent").SelectedIndex = 2;
                Assert.True(height.Visible);
                f.Get<ComboBox>("cmbSdrContent").SelectedIndex = 0;
                // Content index 0 both hides the height-deviation box and clears it; index 2 keeps
                // it shown.
                Assert.False(height.Visible || height.Checked);
                f.Press("btnCancel");
            });
        }

        [Fact]
        public void J9_RoundTo50GivesNearestFiveCentimetres()
        {
            // Nearest multiple of 0.05: 1.234 / 0.05 = 24.68 rounds to 25, giving 1.25; 1.224 /
            // 0.05 = 24.48 rounds to 24, giving 1.2.
            Assert.Equal(1.25, GeometryCore.RoundTo50(1.234), 9);
            Assert.Equal(1.2, GeometryCore.RoundTo50(1.224), 9);
        }
    }
}
