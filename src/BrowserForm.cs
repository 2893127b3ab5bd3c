using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Reflection;

namespace InstantSKP
{
    /// <summary>
    /// Top-level browser window. A docked nav bar sits above a host panel holding the WebView2,
    /// whose downloads go to a DownloadHandler that is also published on InstantSKPPlugin.
    /// </summary>
    public class BrowserForm : Form
    {
        private WebView2 webView;
        private DownloadHandler downloadHandler;
        private string userDataFolder;

        // Icon objects to display in the title bar and to dispose on form dispose
        private System.Drawing.Icon formIcon;

        // Navigation bar controls
        private System.Windows.Forms.Panel navPanel;
        private System.Windows.Forms.Button backButton;
        private System.Windows.Forms.Button forwardButton;
        private System.Windows.Forms.Button homeButton;

        // Panel that hosts the WebView2 control (bottom area)
        private System.Windows.Forms.Panel contentPanel;
        private System.Windows.Forms.Panel webHostPanel;

        // Home URL
        private readonly string homeUrl;

        // height used for the docked navigation bar
        private int barHeight = 40;

        public BrowserForm(string url)
        {
            InitializeComponent();
            // InitializeWebView is async void, so the constructor returns at its first await.
            // CoreWebView2 stays null until setup finishes, which is why every button handler
            // checks for null first.
            InitializeWebView(url);
            // remember home url
            this.homeUrl = url;
        }

        private void InitializeComponent()
        {
            //Set Form Attributes
            this.Text = "InstantSKP";

            this.Width = 1200;
            this.Height = 800;
            this.StartPosition = FormStartPosition.CenterScreen;

            // Use embedded compressed icon for window and taskbar icon (multi-size .ico)
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                // preferred multi-size ico first
                using (var ico = asm.GetManifestResourceStream("InstantSKP.EmbeddedResources.logo_multisize.ico"))
                {
                    if (ico != null)
                    {
                        formIcon = new System.Drawing.Icon(ico);
                        this.Icon = formIcon;
                    }
                }
            }
            catch
            {
                // ignore if missing
            }

            // Create and dock a navigation bar at the top of the form so it never overlaps the WebView
            navPanel = new System.Windows.Forms.Panel();
            navPanel.AutoSize = false;
            navPanel.Height = this.barHeight;
            navPanel.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            navPanel.Dock = System.Windows.Forms.DockStyle.Top;
            navPanel.BackColor = System.Drawing.SystemColors.Control;

            // create buttons at default positions first
            backButton = CreateNavButton("left_arrow.ico");
            forwardButton = CreateNavButton("right_arrow.ico");
            homeButton = CreateNavButton("home.ico");

            // wire click handlers using WebView2 API
            backButton.Click += (s, e) => { try { if (webView?.CoreWebView2 != null && webView.CoreWebView2.CanGoBack) webView.CoreWebView2.GoBack(); } catch { } };
            forwardButton.Click += (s, e) => { try { if (webView?.CoreWebView2 != null && webView.CoreWebView2.CanGoForward) webView.CoreWebView2.GoForward(); } catch { } };
            homeButton.Click += (s, e) => { try { webView?.CoreWebView2?.Navigate(this.homeUrl); } catch { } };

            // Set explicit positions so buttons remain visible and don't overlap with margins
            backButton.Location = new System.Drawing.Point(8, (navPanel.Height - backButton.Height) / 2);
            forwardButton.Location = new System.Drawing.Point(backButton.Right + 4, backButton.Top);
            homeButton.Location = new System.Drawing.Point(forwardButton.Right + 4, backButton.Top);

            // add after setting positions
            navPanel.Controls.Add(backButton);
            navPanel.Controls.Add(forwardButton);
            navPanel.Controls.Add(homeButton);

            // Create a content panel (hosts the browser) below the bar
            contentPanel = new System.Windows.Forms.Panel();
            contentPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            contentPanel.Padding = new System.Windows.Forms.Padding(0, barHeight, 0, 0);

            // Host panel for WebView2 under the bar
            webHostPanel = new System.Windows.Forms.Panel();
            webHostPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            contentPanel.Controls.Add(webHostPanel);

            // Add panels to the form controls (navPanel Dock=Top, contentPanel Dock=Fill)
            this.Controls.Add(navPanel);
            this.Controls.Add(contentPanel);

            // Ensure the nav panel is the first child so Dock layout doesn't overlap
            this.Controls.SetChildIndex(navPanel, 0);
        }

        // Resize image to fit inside destSize while preserving aspect ratio; transparent background preserved.
        private System.Drawing.Image ResizePreserveAspect(System.Drawing.Image src, System.Drawing.Size destSize)
        {
            // A null source gives a null image, which leaves the button without an image.
            if (src == null) return null;
            var bmp = new System.Drawing.Bitmap(destSize.Width, destSize.Height);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.Transparent);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                // The smaller ratio makes the image fit both ways. A 64x32 source into 18x18 gives
                // scale 0.28125, so the image is drawn at 18x9 with y = 4.
                float scale = System.Math.Min((float)destSize.Width / src.Width, (float)destSize.Height / src.Height);
                int newW = (int)(src.Width * scale);
                int newH = (int)(src.Height * scale);
                int x = (destSize.Width - newW) / 2;
                int y = (destSize.Height - newH) / 2;

                g.DrawImage(src, x, y, newW, newH);
            }
            return bmp;
        }

        private System.Windows.Forms.Button CreateNavButton(string resourceFileName)
        {
            var btn = new System.Windows.Forms.Button();
            btn.Size = new System.Drawing.Size(32, 32);
            btn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btn.BackColor = System.Drawing.Color.Transparent; // blend with panel
            btn.Margin = new System.Windows.Forms.Padding(0, 0, 4, 0);
            btn.Padding = new System.Windows.Forms.Padding(0);
            btn.TabStop = false;

            // subtle hover / visual polish
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(230, 230, 230);
            btn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(210, 210, 210);

            // Any failure while loading the image still returns a working button, just without an
            // image.
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                // find the embedded resource by checking if resource name contains the target filename
                // this is robust against differing root namespace/folder name when resources are compiled
                string resourceNameCandidate = "InstantSKP.EmbeddedResources." + resourceFileName;
                // An exact name is tried first. If nothing matches, the first resource whose name
                // ends with the file name is used instead, so a shorter name could match an
                // unintended resource.
                var match = System.Linq.Enumerable.FirstOrDefault(asm.GetManifestResourceNames(), n => string.Equals(n, resourceNameCandidate, System.StringComparison.OrdinalIgnoreCase));
                if (match == null)
                {
                    match = System.Linq.Enumerable.FirstOrDefault(asm.GetManifestResourceNames(), n => n.EndsWith(resourceFileName, System.StringComparison.OrdinalIgnoreCase));
                }
                if (match != null)
                {
                    using (var s = asm.GetManifestResourceStream(match))
                    {
                        if (s != null)
                        {
                            // if .ico, extract bitmap from icon
                            if (match.EndsWith(".ico", System.StringComparison.OrdinalIgnoreCase))
                            {
                                using (var ico = new System.Drawing.Icon(s))
                                {
                                    var bmpFromIcon = ico.ToBitmap();
                                    // Icons are first turned into bitmaps so both paths resize
                                    // through the same code to 18x18 inside the 32x32 button.
                                    btn.Image = ResizePreserveAspect(bmpFromIcon, new System.Drawing.Size(18, 18));
                                    btn.ImageAlign = System.Drawing.ContentAlignment.MiddleCenter;
                                }
                            }
                            else
                            {
                                using (var img = System.Drawing.Image.FromStream(s))
                                {
                                    btn.Image = ResizePreserveAspect(img, new System.Drawing.Size(18, 18));
                                    btn.ImageAlign = System.Drawing.ContentAlignment.MiddleCenter;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // ignore if resource missing
            }
            return btn;
        }

        private async void InitializeWebView(string url)
        {
            this.webView = new WebView2
            {
                Dock = System.Windows.Forms.DockStyle.Fill
            };

            // Add the WebView2 into the designated host panel which sits below the nav bar
            webHostPanel.Controls.Add(this.webView);

            // Initialize the browser and the download handler
            try
            {
                // create and use a user data folder in LocalAppData to avoid permission issues
                userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "InstantSKP",
                    "WebView2UserData");

                Directory.CreateDirectory(userDataFolder);

                // Create environment with the user data folder
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);

                // ensure WebView2 uses this environment
                await this.webView.EnsureCoreWebView2Async(env);

                // The handler is attached only after EnsureCoreWebView2Async, because CoreWebView2
                // is null before that.
                downloadHandler = new DownloadHandler(this);
                downloadHandler.InitializeFolder();
                downloadHandler.AttachToCoreWebView2(this.webView.CoreWebView2);

                // store reference so plugin code can reach the download handler
                InstantSKPPlugin.DownloadHandlerInstance = downloadHandler;

                // Navigate to the provided URL
                this.webView.CoreWebView2.Navigate(url);
            }
            catch (Exception ex)
            {
                // try fallback to TEMP folder to avoid permission/protected location issues
                try
                {
                    // Second attempt uses a separate user data folder under TEMP. The same setup
                    // steps are repeated so the handler and plugin reference are set whichever
                    // folder works.
                    var tempRoot = Path.Combine(Path.GetTempPath(), "InstantSKP_WebView2");
                    Directory.CreateDirectory(tempRoot);
                    var env = await CoreWebView2Environment.CreateAsync(null, tempRoot);
                    // A core is made once per control: one that the first attempt made is kept,
                    // and the first attempt's handler is released.
                    if (this.webView.CoreWebView2 == null) await this.webView.EnsureCoreWebView2Async(env);
                    downloadHandler?.Dispose();
                    downloadHandler = new DownloadHandler(this);
                    downloadHandler.InitializeFolder();
                    downloadHandler.AttachToCoreWebView2(this.webView.CoreWebView2);
                    InstantSKPPlugin.DownloadHandlerInstance = downloadHandler;
                    this.webView.CoreWebView2.Navigate(url);
                }
                catch (Exception fallbackEx)
                {
                    // Shown only when both folders fail. The window stays open with an empty
                    // browser area.
                    System.Windows.Forms.MessageBox.Show("WebView2 failed: " + ex.Message + "\nFallback: " + fallbackEx.Message, "WebView2 Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }

            // ensure nav is position 0 even if WebView2 added controls later
            try { this.Controls.SetChildIndex(navPanel, 0); } catch { }

            // After initialization, reflect history state in nav buttons (enabled/disabled)
            try
            {
                // This runs whether or not either setup attempt worked. If both failed,
                // CoreWebView2 is null, the subscription throws, the outer catch absorbs it, and
                // the buttons just stay enabled.
                this.webView.CoreWebView2.HistoryChanged += (s, e) =>
                {
                    try
                    {
                        backButton.Enabled = this.webView.CoreWebView2.CanGoBack;
                        forwardButton.Enabled = this.webView.CoreWebView2.CanGoForward;
                    }
                    catch { }
                };
            }
            catch { }
        }

        /// <summary>
        /// The handler is disposed and nulled here so that Dispose later skips it instead of
        /// disposing it twice.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // detach and dispose downloadHandler when the form closes
            if (downloadHandler != null)
            {
                downloadHandler.Dispose();
                downloadHandler = null;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The WebView is disposed here with the form, after the handler has already been
                // released on closing.
                webView?.Dispose();
                downloadHandler?.Dispose();
                formIcon?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    // Helper to show a closable Yes/No/Cancel-style dialog with explicit labels.
    internal static class DialogHelpers
    {
        // Show a message box with three explicit options (option1, option2, cancel).
        // Returns 0 if option1 chosen, 1 if option2 chosen, -1 if cancelled/closed.
        public static int ShowThreeOptionDialog(string title, string message, IWin32Window owner,
                                                string option1Label, string option2Label, string cancelLabel)
        {
            // The using block disposes the dialog and its controls after the choice has been read.
            using (var dlg = new Form())
            {
                dlg.Text = title;
                // Without an owner there is no parent to center on, so the screen is used.
                dlg.StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.ClientSize = new System.Drawing.Size(640, 140); // wider + taller to avoid cutting
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                // TopMost keeps the choice in front of the host application's windows.
                dlg.TopMost = true;

                var lbl = new Label()
                {
                    AutoSize = false,         // explicit width so it wraps
                    Left = 12,
                    Top = 12,
                    Width = dlg.ClientSize.Width - 24,
                    Text = message
                };
                // slightly smaller font may reduce wrapping pressure; increase height if needed
                lbl.Font = new System.Drawing.Font(lbl.Font.FontFamily, Math.Max(8f, lbl.Font.Size - 1f));
                var measured = System.Windows.Forms.TextRenderer.MeasureText(lbl.Text, lbl.Font,
                    new System.Drawing.Size(lbl.Width, int.MaxValue),
                    System.Windows.Forms.TextFormatFlags.WordBreak);
                // The label height is capped at the client height minus 60. With 140 that is 80,
                // so long messages are clipped rather than pushing the buttons off the dialog.
                lbl.Height = Math.Min(measured.Height + 6, dlg.ClientSize.Height - 60);
                dlg.Controls.Add(lbl);

                // The buttons start 8 pixels below the label. With a 12-pixel top and an 80-pixel
                // label they sit at 100.
                int top = lbl.Top + lbl.Height + 8;

                // place buttons below the measured label height to avoid overlap/cut-off
                int buttonHeight = 30;

                var btn1 = new Button() { Text = option1Label, Left = 40, Width = 180, Top = top, Height = buttonHeight };
                var btn2 = new Button() { Text = option2Label, Left = 240, Width = 260, Top = top, Height = buttonHeight };
                // Max(640 - 110, 520) gives 530, which keeps the cancel button right of btn2,
                // whose right edge is at 500.
                var btnC = new Button() { Text = cancelLabel, Left = Math.Max(dlg.ClientSize.Width - 110, 520), Width = 80, Top = top, Height = buttonHeight };

                // This stays -1 when the dialog is closed with the title-bar X or Esc, matching
                // the cancelled result.
                int choice = -1;
                btn1.Click += (s, e) => { choice = 0; dlg.DialogResult = DialogResult.OK; dlg.Close(); };
                btn2.Click += (s, e) => { choice = 1; dlg.DialogResult = DialogResult.OK; dlg.Close(); };
                btnC.Click += (s, e) => { choice = -1; dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };

                dlg.Controls.Add(btn1);
                dlg.Controls.Add(btn2);
                dlg.Controls.Add(btnC);

                // Enter selects option 1 and Esc triggers the cancel button.
                dlg.AcceptButton = btn1;
                dlg.CancelButton = btnC;

                // expand client if buttons would be too low
                int neededHeight = top + buttonHeight + 12;
                // With top = 100, the needed height is 100 + 30 + 12 = 142. That is more than 140,
                // so the client area grows to 142.
                if (neededHeight > dlg.ClientSize.Height)
                {
                    dlg.ClientSize = new System.Drawing.Size(dlg.ClientSize.Width, neededHeight);
                }

                try
                {
                    // If ShowDialog throws, the catch drops the error and the current choice,
                    // normally -1, is returned.
                    if (owner != null) dlg.ShowDialog(owner);
                    else dlg.ShowDialog();
                }
                catch { }
                return choice;
            }
        }
    }
}
