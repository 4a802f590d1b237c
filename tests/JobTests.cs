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
        public JobTests() => Session.Reset();

        private static TreeNodeCollection Piles(SettingsForm form) => form.Get<TreeView>("treeViewPiles").Nodes;

        [Fact]
        public void J1_OpenShowsSavedSettingsAndCancelSavesNothing()
        {
            new PluginSettings
            {
                SelectedScale = 500, BaseTextHeight = 3.5, ArrowAngleRad = Math.PI / 2, LayerPiles = "Сваи",
                BaseType = BasePointType.Circle, DrawSquare = false, SdrFilePath = Data.SixPiles(),
            }.Save();
            string saved = File.ReadAllText(Session.SettingsFile);

            var run = Session.Run(null, (s, f) =>
            {
                Assert.Equal("1:500", f.Get<ComboBox>("cmbScale").Text);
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

            Assert.Contains("[ПланФактГео] SDR успешно импортирован. Точек: 7, свай: 6 (из них одиночных: 5).", run.Output);
            Assert.Equal(saved, File.ReadAllText(Session.SettingsFile));
        }

        [Fact]
        public void J2_BrowseImportsSdrFile()
        {
            var run = Session.Run(null, (s, f) =>
            {
                f.Press("btnBrowse");
                TreeNodeCollection piles = Piles(f);
                Assert.Equal(6, piles.Count);
                Assert.Equal($"Свая №1 (X:{100.0:0.0}, Y:{10.1:0.0}) [2 т.]", piles[0].Text);
                Assert.Equal(new[] { $"Т.1 (Z:{1.5:0.00})", $"Т.2 (Z:{1.6:0.00})" }, piles[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { true, true, true, true, true, false }, piles.Cast<TreeNode>().Select(n => n.Checked));
                f.Press("btnCancel");
            }, Data.SixPiles());

            Assert.Contains("[ПланФактГео] SDR успешно импортирован. Точек: 7, свай: 6 (из них одиночных: 5).", run.Output);
        }

        [Fact]
        public void J3_DrawingPointsBecomePiles()
        {
            string drawing = Data.Dxf(Data.Entity("POINT", 5, 5, 1), Data.Entity("INSERT", 5.3, 5, 2),
                Data.Entity("POINT", 50, 50, 0), Data.Entity("CIRCLE", 80, 80, 0));

            var run = Session.Run(drawing, (s, f) =>
            {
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
    }
}
