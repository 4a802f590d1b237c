// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.ApplicationServices): only the members the
// plug-in and its host call.
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>
    /// An open drawing with its command line.
    /// </summary>
    public class Document
    {
        public Document(Database database)
        {
            Database = database;
            Editor = new Editor(database);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public IDisposable LockDocument() => new NoScope();
    }

    public class DocumentCollection
    {
        /// <summary>
        /// The drawing in front; set by the host.
        /// </summary>
        public Document MdiActiveDocument { get; set; }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static DialogResult ShowModalDialog(Form formToShow) => formToShow.ShowDialog();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}
