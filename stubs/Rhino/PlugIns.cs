// Stand-in for RhinoCommon's plug-in, command, panel and input types (Rhino cannot run here).
// The stand-in host (Host.cs) creates the plug-in, registers its commands and hosts its panels.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Rhino.Commands;
using Rhino.Geometry;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
        internal void Shutdown() => OnShutdown();
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }
    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.UI
{
    public static class Panels
    {
        internal static readonly Dictionary<Type, string> Registered = new Dictionary<Type, string>();

        public static void RegisterPanel(PlugIns.PlugIn plugin, Type panelType, string caption, Icon icon)
        {
            // The plugin and icon arguments are ignored, and only the caption is kept for each
            // panel type, so registering a type again replaces its caption.
            Registered[panelType] = caption;
        }

        public static void OpenPanel(Type panelType)
        {
            if (!Registered.TryGetValue(panelType, out var caption))
                throw new ArgumentException("Panel not registered: " + panelType.FullName);
            RhinoApp.Host.DockPanel((Control)Activator.CreateInstance(panelType), caption);
        }
    }
}

namespace Rhino.Input
{
    public static class RhinoGet
    {
        /// <summary>Asks for a point typed as x,y,z; Cancel or an entry that is not a point cancels.</summary>
        public static Result GetPoint(string prompt, bool acceptNothing, out Point3d point)
        {
            point = default(Point3d);
            using (var dlg = new Form { Text = "Get point", ClientSize = new Size(420, 110), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen })
            {
                var box = new TextBox { Left = 12, Top = 36, Width = 396 };
                var ok = new Button { Text = "OK", Left = 236, Top = 70, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", Left = 328, Top = 70, DialogResult = DialogResult.Cancel };
                dlg.Controls.AddRange(new Control[] { new Label { Text = prompt + " (x,y,z)", Left = 12, Top = 12, Width = 396 }, box, ok, cancel });
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                if (dlg.ShowDialog() != DialogResult.OK) return Result.Cancel;
                var parts = box.Text.Split(',');
                var xyz = new double[3];
                // acceptNothing is ignored, so an empty entry cancels; RhinoGet.GetPoint with
                // acceptNothing set to true gives Result.Nothing when the user presses Enter
                // without a point.
                if (parts.Length != 3) return Result.Cancel;
                for (int i = 0; i < 3; i++)
                    if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i])) return Result.Cancel;
                point = new Point3d(xyz[0], xyz[1], xyz[2]);
                RhinoApp.WriteLine(prompt + ": " + point);
                return Result.Success;
            }
        }
    }
}
