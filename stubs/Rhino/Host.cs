// Stand-in for the Rhino application window (Rhino cannot run here). It loads a plug-in's
// assembly as Rhino does: creates its PlugIn, calls OnLoad, registers its commands by
// EnglishName, shows the main window (command history, command line, docked panels and a view
// that lists the document), raises Idle, and calls OnShutdown when the window closes.
// Nothing in this window scrolls: Mono's X11 driver, scrolling a window, waits for an X event that
// the browser window's UI thread can take first, and then waits forever. So the history shows the
// newest lines that fit, the command line takes no more than fits its width, and the document view
// shows its listing from the top and writes it whole to standard output.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino
{
    public class Host : Form
    {
        private readonly List<string> historyLines = new List<string>();
        private readonly Label history = new Label { Dock = DockStyle.Fill, UseMnemonic = false, BorderStyle = BorderStyle.Fixed3D };
        private readonly TextBox commandLine = new TextBox { Dock = DockStyle.Bottom };
        private readonly Label documentView = new Label { Dock = DockStyle.Fill, UseMnemonic = false, BorderStyle = BorderStyle.Fixed3D, Font = new Font(FontFamily.GenericMonospace, 9f) };
        private readonly FlowLayoutPanel dockArea = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 260, FlowDirection = FlowDirection.TopDown, BorderStyle = BorderStyle.FixedSingle };
        private readonly Timer idleTimer = new Timer { Interval = 50 };

        private Host()
        {
            Text = "Rhino (stand-in)";
            ClientSize = new Size(1000, 640);
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 180 };
            bottom.Controls.Add(history);
            bottom.Controls.Add(commandLine);
            Controls.Add(documentView);
            Controls.Add(dockArea);
            Controls.Add(bottom);
            commandLine.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter || commandLine.Text.Trim().Length == 0) return;
                string script = commandLine.Text.Trim();
                commandLine.Clear();
                e.SuppressKeyPress = true;
                RhinoApp.WriteLine("Command: " + script);
                RhinoApp.RunScript(script, true);
            };
            commandLine.KeyPress += (s, e) =>
            {
                if (!char.IsControl(e.KeyChar) && TextRenderer.MeasureText(commandLine.Text + e.KeyChar, commandLine.Font).Width >= commandLine.ClientSize.Width - 8)
                    e.Handled = true;
            };
            idleTimer.Tick += (s, e) =>
            {
                try { RhinoApp.RaiseIdle(); }
                catch (Exception ex) { RhinoApp.WriteLine("Idle handler failed: " + ex.Message); }
                if (RhinoDoc.Changed) RefreshDocument();
            };
            idleTimer.Start();
            Shown += (s, e) => commandLine.Focus();
        }

        /// <summary>The running host window, or null.</summary>
        public static Host Current => RhinoApp.Host;

        /// <summary>Loads the plug-in of the assembly and runs the main window on this (STA) thread until it closes.</summary>
        public static void Run(Assembly plugInAssembly)
        {
            var host = new Host();
            _ = host.Handle; // created now, so other threads can invoke on it from the start
            RhinoDoc.ActiveDoc = new RhinoDoc();
            UI.Panels.Registered.Clear();
            RhinoApp.Commands.Clear();
            RhinoApp.Host = host;
            var types = plugInAssembly.GetTypes().Where(t => !t.IsAbstract).ToList();
            var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => typeof(PlugIn).IsAssignableFrom(t)));
            string error = null;
            if (plugIn.Load(ref error) != LoadReturnCode.Success)
                MessageBox.Show(error ?? "The plug-in failed to load.", "Plug-in", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
                foreach (var command in types.Where(t => typeof(Command).IsAssignableFrom(t)).Select(t => (Command)Activator.CreateInstance(t)))
                    RhinoApp.Commands[command.EnglishName] = command;
            try { Application.Run(host); }
            finally
            {
                plugIn.Shutdown();
                RhinoApp.Host = null;
            }
        }

        internal void DockPanel(Control panel, string caption)
        {
            if (InvokeRequired) { Invoke((Action)(() => DockPanel(panel, caption))); return; }
            dockArea.Controls.Add(new Label { Text = caption, AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            panel.Dock = DockStyle.None;
            panel.Size = new Size(dockArea.Width - 10, 120);
            dockArea.Controls.Add(panel);
        }

        internal void AppendHistory(string line)
        {
            if (InvokeRequired) { BeginInvoke((Action)(() => AppendHistory(line))); return; }
            historyLines.Add(line);
            int Height(int i) => TextRenderer.MeasureText(historyLines[i], history.Font, new Size(history.ClientSize.Width, 0), TextFormatFlags.WordBreak).Height;
            int first = historyLines.Count - 1;
            for (int height = Height(first); first > 0 && (height += Height(first - 1)) <= history.ClientSize.Height;)
                first--;
            history.Text = string.Concat(historyLines.Skip(first).Select(l => l + Environment.NewLine));
        }

        /// <summary>Lists the layers, objects and materials of the document.</summary>
        private void RefreshDocument()
        {
            RhinoDoc.Changed = false;
            var doc = RhinoDoc.ActiveDoc;
            var text = new StringBuilder("Layers" + Environment.NewLine);
            for (int i = 0; i < doc.Layers.Count; i++)
            {
                var layer = doc.Layers[i];
                text.Append("  " + doc.Layers.FullPath(i));
                if (layer.RenderMaterialIndex >= 0 && layer.RenderMaterialSource == DocObjects.MaterialSource.Layer)
                    text.Append("    renders with material " + doc.Materials[layer.RenderMaterialIndex].Name);
                text.AppendLine();
            }
            text.AppendLine("Objects");
            foreach (var o in doc.Objects.GetObjectList(DocObjects.ObjectType.AnyObject))
                text.AppendLine($"  {o.Id.ToString().Substring(0, 8)} on {doc.Layers.FullPath(o.LayerIndex)}, box {o.Geometry.GetBoundingBox(true)}");
            text.AppendLine("Materials");
            for (int i = 0; i < doc.Materials.Count; i++)
            {
                var m = doc.Materials[i];
                text.AppendLine($"  {m.Name}: colour {m.DiffuseColor.R},{m.DiffuseColor.G},{m.DiffuseColor.B}, transparency {m.Transparency}, roughness {m.RoughnessFactor}, metallic {m.MetallicFactor}, opacity {m.OpacityMode}");
                foreach (var t in m.Textures) text.AppendLine($"    {t.Key}: {t.Value}");
            }
            documentView.Text = text.ToString();
            Console.Write(text);
        }
    }
}
