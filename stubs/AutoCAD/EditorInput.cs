// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.EditorInput): only the members the plug-in
// calls. The command line is standard output, and a selection takes every entity the filter allows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Error,
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "";
    }

    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value)
        {
            Values = value;
        }

        internal TypedValue[] Values { get; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] _ids;

        internal SelectionSet(ObjectId[] ids)
        {
            _ids = ids;
        }

        public ObjectId[] GetObjectIds() => _ids;
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class Editor
    {
        private readonly Database _database;

        internal Editor(Database database)
        {
            _database = database;
        }

        public void WriteMessage(string message) => Console.Write(message);

        /// <summary>
        /// Shows the prompt and answers as if the user had picked every entity of the drawing whose
        /// DXF name is in the filter's DxfCode.Start list; the status is Error when none is.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            WriteMessage(options.MessageForAdding);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var tv in filter.Values)
            {
                if (tv.TypeCode == (int)DxfCode.Start)
                    names.UnionWith(tv.Value.ToString().Split(',').Select(n => n.Trim()));
            }
            ObjectId[] ids = _database.Entities.Where(ent => names.Contains(ent.DxfName)).Select(ent => new ObjectId(ent)).ToArray();
            return new PromptSelectionResult(ids.Length > 0 ? PromptStatus.OK : PromptStatus.Error, new SelectionSet(ids));
        }

        /// <summary>
        /// The dialog stays shown: hiding a modal form would end its ShowDialog.
        /// </summary>
        public IDisposable StartUserInteraction(Control modalForm) => new NoScope();
    }
}
