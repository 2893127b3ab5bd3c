/*
 * Loads the plugin: it registers the InstantSKP panel with an icon found among the embedded
 * resources, opens that panel once per user profile, and disposes the shared download handler at
 * shutdown. The handler lives in a static property that the panel reads, so whatever handler is
 * stored there is the one the folder button uses and the one released here.
 */
using System;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

namespace InstantSKP
{
    public class InstantSKPPlugin : PlugIn
    {
        public InstantSKPPlugin()
        {
            Instance = this;
        }

        public static InstantSKPPlugin Instance { get; private set; }
        /// <summary>
        /// Settable from outside; OnShutdown disposes whatever handler is stored here and clears
        /// it.
        /// </summary>
        public static DownloadHandler DownloadHandlerInstance { get; set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                System.Drawing.Icon panelIcon = null;
                try
                {
                    // Extract embedded resource to a stream and create an Icon
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    var names = asm.GetManifestResourceNames();
                    // Matching by suffix finds the icon whatever namespace prefix the resource
                    // name carries; with no match, resName is null and the panel registers without
                    // an icon.
                    string resName = System.Array.Find(names, n => n.EndsWith("plugin-utility.ico", StringComparison.OrdinalIgnoreCase));
                    if (resName != null)
                    {
                        using (var s = asm.GetManifestResourceStream(resName))
                        {
                            if (s != null)
                            {
                                panelIcon = new System.Drawing.Icon(s);
                            }
                        }
                    }
                }
                catch
                {
                    panelIcon = null;
                }

                // Registration goes ahead even when panelIcon is null, so a missing icon never
                // stops the panel from loading.
                Rhino.UI.Panels.RegisterPanel(this, typeof(InstantSKPPanel), "InstantSKP", panelIcon);
                // Log embedded resource names for diagnostics when the icon could not be loaded
                try
                {
                    // Listing the resource names shows what they are actually called when the
                    // suffix match failed.
                    if (panelIcon == null)
                    {
                        var asm = System.Reflection.Assembly.GetExecutingAssembly();
                        var names = asm.GetManifestResourceNames();
                        Rhino.RhinoApp.WriteLine("InstantSKP: embedded resources: " + string.Join(", ", names));
                    }
                }
                catch { }

                // Open panel in dockbar once on first load so users can see and use the InstantSKP panel.
                try
                {
                    // A marker file under local application data records that the panel has been
                    // shown once. It is written after the panel opens, each step in its own try,
                    // so a failed open still writes the marker and a failed write opens the panel
                    // again on the next load.
                    var markerDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InstantSKP");
                    System.IO.Directory.CreateDirectory(markerDir);
                    var markerPath = System.IO.Path.Combine(markerDir, "panel_shown.marker");
                    if (!System.IO.File.Exists(markerPath))
                    {
                        try { Rhino.UI.Panels.OpenPanel(typeof(InstantSKPPanel)); } catch { }
                        try { System.IO.File.WriteAllText(markerPath, DateTime.UtcNow.ToString("o")); } catch { }
                    }
                }
                catch { }
                RhinoApp.WriteLine("InstantSKP plugin loaded.");
                return LoadReturnCode.Success;
            }
            catch (Exception ex)
            {
                // Any exception not caught by an inner try fails the load and has Rhino show this
                // message in a dialog.
                errorMessage = "InstantSKP failed to load: " + ex.Message;
                return LoadReturnCode.ErrorShowDialog;
            }
        }

        protected override void OnShutdown()
        {
            try
            {
                // Dispose unhooks the Idle and DownloadStarting handlers; clearing the property
                // afterwards makes the panel's folder button report the folder as unavailable.
                if (DownloadHandlerInstance != null)
                {
                    DownloadHandlerInstance.Dispose();
                    DownloadHandlerInstance = null;
                }
            }
            catch { }
            base.OnShutdown();
        }
    }
}
