// Stand-in for the AutoCAD program: it opens a DXF drawing as the active document and runs the
// plug-in's command of the given name, as AutoCAD does when the user types it. Nothing is drawn.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace AcadHost
{
    public static class Program
    {
        /// <summary>
        /// AcadHost.exe COMMAND [drawing.dxf]: without a drawing an empty one is opened.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Использование: AcadHost.exe КОМАНДА [чертеж.dxf]");
                return 2;
            }

            var db = new Database();
            if (args.Length > 1) db.DxfIn(args[1], null);
            HostApplicationServices.WorkingDatabase = db;
            Application.DocumentManager.MdiActiveDocument = new Document(db);

            MethodInfo command = typeof(TorbeRel.Commands).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                .FirstOrDefault(m => string.Equals(m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName, args[0], StringComparison.OrdinalIgnoreCase));
            if (command == null)
            {
                Console.WriteLine($"Неизвестная команда: \"{args[0]}\".");
                return 1;
            }

            command.Invoke(command.IsStatic ? null : Activator.CreateInstance(command.DeclaringType), null);
            return 0;
        }
    }
}
