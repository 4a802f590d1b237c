using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;

namespace TorbeRel
{
    /// <summary>
    /// The commands that AutoCAD calls.
    /// </summary>
    public class Commands
    {
        /// <summary>
        /// Opens the configuration dialog with the saved settings; on OK reports on the command line
        /// how many piles and points were chosen to be built.
        /// </summary>
        [CommandMethod("TORBEREL")]
        public void ShowSettings()
        {
            PluginSettings settings = PluginSettings.Load();
            using (var form = new SettingsForm(settings))
            {
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != DialogResult.OK) return;

                int points = 0;
                foreach (var cluster in form.Clusters) points += cluster.Points.Count;
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                doc?.Editor.WriteMessage($"\n[ПланФактГео] Выбрано для построения свай: {form.Clusters.Count}, точек: {points}.\n");
            }
        }
    }
}
