// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.Runtime): only the members the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// Marks a public method as the command that the host runs under the given name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }
}
