// Stand-in for RhinoCommon's RhinoApp (Rhino cannot run here): the command history, scripts,
// the Idle event and the UI thread, all served by the stand-in host window (Host.cs).
using System;
using System.Collections.Generic;

namespace Rhino
{
    public static class RhinoApp
    {
        internal static Host Host;
        internal static readonly Dictionary<string, Commands.Command> Commands = new Dictionary<string, Commands.Command>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised again and again on the host's UI thread while anything is subscribed.</summary>
        public static event EventHandler Idle;

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
            Host?.AppendHistory(message);
        }

        /// <summary>"_Import "path"" runs the stand-in's importer; "_Name" runs the command of that name.</summary>
        public static bool RunScript(string script, bool echo)
        {
            script = (script ?? "").Trim();
            if (script.StartsWith("_Import ", StringComparison.OrdinalIgnoreCase))
            {
                return Importer.Import(RhinoDoc.ActiveDoc, script.Substring(8).Trim().Trim('"')) > 0;
            }
            string name = script.TrimStart('_');
            if (!Commands.TryGetValue(name, out var command))
            {
                WriteLine("Unknown command: " + name);
                return false;
            }
            return command.Run(RhinoDoc.ActiveDoc, echo ? Rhino.Commands.RunMode.Interactive : Rhino.Commands.RunMode.Scripted) == Rhino.Commands.Result.Success;
        }

        /// <summary>Runs the delegate on the host's UI thread and returns when it is done.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (Host != null && Host.InvokeRequired) Host.Invoke(method, args);
            else method.DynamicInvoke(args);
        }
    }
}
