/*
 * Builds the dockable panel's contents: one row holding a control that runs the InstantSKP command
 * and one that opens the download folder in Explorer. Each control is an image from the assembly's
 * embedded resources when one loads, and a plain text button otherwise, so the panel still works
 * with no images packed in. The folder control reads its path from the download handler stored on
 * the plugin, so it only works once that handler exists and its folder has been set. The images
 * kept in fields are released when the panel is disposed.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Rhino;

namespace InstantSKP
{
    /// <summary>
    /// The fixed GUID keeps the panel type's identity the same from build to build, which Rhino
    /// relies on when it registers and reopens the panel.
    /// </summary>
    [Guid("b3f5c1d2-1a6f-4f2b-9d05-e6f2a8c3ab12")]
    public class InstantSKPPanel : UserControl
    {
        /// <summary>
        /// Bitmaps made in BuildUi are held here so Dispose can release them; the PictureBoxes only
        /// reference them.
        /// </summary>
        private System.Drawing.Image panelIconImage;
        private System.Drawing.Image folderIconImage;

        public InstantSKPPanel()
        {
            BuildUi();
        }

        private void BuildUi()
        {
            Dock = DockStyle.Fill;
            Padding = new Padding(8);

            // Clickable icon (use embedded plugin-utility.ico if present)
            Control panelChildA;
            Control panelChildB = null;
            // Filled by the first source that yields an image, tried in order: resName, then
            // embeddedIcoKey, then the PNG. A missing resource gives a null stream and a broken
            // one throws; both leave assetsImg null for the next try.
            System.Drawing.Image assetsImg = null;
            // Load from embedded resources in this assembly
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            string resName = "InstantSKP.EmbeddedResources.plugin-utility.ico";
            string embeddedIcoKey = "InstantSKP.EmbeddedResources.plugin-utility.ico";
            string embeddedPngKey = "InstantSKP.EmbeddedResources.warehouse.png";
            string embeddedFolderKey = "InstantSKP.EmbeddedResources.folder.ico";

            try
            {
                using (var s = asm.GetManifestResourceStream(resName))
                {
                    if (s != null)
                    {
                        using (var ico = new System.Drawing.Icon(s))
                        {
                            // Asks the icon for its 24x24 image, or the closest size it holds, and
                            // copies it into a Bitmap so both Icon objects can be disposed right
                            // away.
                            using (var icoP = new System.Drawing.Icon(ico, new System.Drawing.Size(24,24)))
                                assetsImg = icoP.ToBitmap();
                        }
                    }
                }
            }
            catch
            {
                assetsImg = null;
            }
            if (assetsImg == null)
            {
                try
                {
                    using (var s = asm.GetManifestResourceStream(embeddedIcoKey))
                    {
                        if (s != null)
                        {
                            using (var ico = new System.Drawing.Icon(s))
                            {
                                using (var icoP = new System.Drawing.Icon(ico, new System.Drawing.Size(24,24)))
                                    assetsImg = icoP.ToBitmap();
                            }
                        }
                    }
                }
                catch
                {
                    assetsImg = null;
                }
            }

            if (assetsImg == null)
            {
                try
                {
                    using (var s = asm.GetManifestResourceStream(embeddedPngKey))
                    {
                        // An image read from a stream needs the stream while it lives, so a copy
                        // is kept and the stream closed.
                        if (s != null)
                            using (var img = System.Drawing.Image.FromStream(s))
                                assetsImg = new System.Drawing.Bitmap(img);
                    }
                }
                catch
                {
                    assetsImg = null;
                }
            }
            if (assetsImg != null)
            {
                panelIconImage = assetsImg;
                var pb = new PictureBox { Image = panelIconImage, SizeMode = PictureBoxSizeMode.Zoom, Size = new System.Drawing.Size(24, 24), Padding = new Padding(2), Cursor = Cursors.Hand };
                pb.Click += BtnOpen_Click;
                pb.Margin = new Padding(0,0,6,0);
                panelChildA = pb;
            }
            else
            {
                // With no image at all, a text button takes the same click handler, so the panel
                // always offers this action.
                var btn = new Button { Text = "Open 3D Warehouse", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(6,4,6,4) };
                btn.Click += BtnOpen_Click;
                panelChildA = btn;
            }

            // Open folder button (embedded folder icon)
            System.Drawing.Image folderImg = null;
            // The folder icon has a single source; if it fails, the text button below is used
            // instead.
            try
            {
                using (var s = asm.GetManifestResourceStream(embeddedFolderKey))
                {
                    if (s != null)
                    {
                        using (var ico = new System.Drawing.Icon(s))
                        {
                            using (var icoP = new System.Drawing.Icon(ico, new System.Drawing.Size(24,24)))
                                folderImg = icoP.ToBitmap();
                        }
                    }
                }
            }
            catch
            {
                folderImg = null;
            }

            if (folderImg != null)
            {
                folderIconImage = folderImg;
                var pb2 = new PictureBox { Image = folderIconImage, SizeMode = PictureBoxSizeMode.Zoom, Size = new System.Drawing.Size(24, 24), Padding = new Padding(2), Cursor = Cursors.Hand };
                pb2.Click += BtnOpenFolder_Click;
                pb2.Margin = new Padding(0,0,6,0);
                panelChildB = pb2;
            }
            else
            {
                var btn2 = new Button { Text = "Open Folder", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(6,4,6,4) };
                btn2.Click += BtnOpenFolder_Click;
                panelChildB = btn2;
            }

            // A top-docked, auto-sized flow panel lays the controls out left to right and keeps
            // the row only as tall as they are.
            var flow = new FlowLayoutPanel();
            flow.Dock = DockStyle.Top;
            flow.AutoSize = true;
            flow.Controls.Add(panelChildA);
            if (panelChildB != null)
                flow.Controls.Add(panelChildB);
            Controls.Add(flow);
        }

        private void BtnOpen_Click(object sender, EventArgs e)
        {
            try
            {
                // Run the command to open the browser. Command handles reusing existing browser instances.
                RhinoApp.RunScript("_InstantSKP", false);
            }
            catch (Exception ex)
            {
                // The log call has its own try so that no exception leaves the click handler.
                try { RhinoApp.WriteLine("InstantSKP panel button error: " + ex.Message); } catch { }
            }
        }
        private void BtnOpenFolder_Click(object sender, EventArgs e)
        {
            try
            {
                // The handler stays null until something stores it, and FolderPath stays null
                // until InitializeFolder runs; either case, or a folder deleted since, shows the
                // message instead.
                var dh = InstantSKPPlugin.DownloadHandlerInstance;
                var folder = dh?.FolderPath;
                if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder))
                {
                    MessageBox.Show("Download folder not available.", "InstantSKP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                try
                {
                    // The path is quoted so Explorer reads it as one argument even with spaces; if
                    // explorer.exe cannot start, the shell opens the folder with its default
                    // handler.
                    System.Diagnostics.Process.Start("explorer.exe", '"' + folder + '"');
                }
                catch
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = folder, UseShellExecute = true, Verb = "open" });
                }
            }
            catch (Exception ex)
            {
                try { Rhino.RhinoApp.WriteLine("Open folder failed: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Images are freed only when disposing, and nulling the fields makes a second call do
        /// nothing; base.Dispose then disposes the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                panelIconImage?.Dispose();
                panelIconImage = null;
                folderIconImage?.Dispose();
                folderIconImage = null;
            }
            base.Dispose(disposing);
        }
    }
}
