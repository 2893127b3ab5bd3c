/*
 * Asks the user how to import a material and turns an albedo texture into a black-and-white cutout
 * mask. SkmMaterialDialog builds a fixed-size WinForms dialog and maps its three buttons to a
 * ConvertChoice, running on the owner form's thread when called from another thread.
 * MaterialTransparentHandler picks an owner window from the open forms, asks through
 * DialogHelpers.ShowThreeOptionDialog, then clears that owner's TopMost. CreateCutoutFromAlbedo
 * first scans the image for partial transparency. It then either masks by alpha or darkens and
 * desaturates the colours before a luminance threshold, and both paths write a PNG through
 * MaterialUtils.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rhino;

using Rhino.Geometry;

namespace InstantSKP
{
    /// <summary>
    /// Result of SkmMaterialDialog.Show; No is also what the caller gets when the dialog was closed
    /// without a button or could not be shown, so it is kept apart from Cancel.
    /// </summary>
    public enum ConvertChoice { Yes, No, Cancel, WithTransparency }

    // Dialog for SKM materials — three buttons: Import material / Import with transparency / Cancel
    public static class SkmMaterialDialog
    {
        /// <summary>
        /// Any exception, from building or showing the dialog or from Invoke, is swallowed and
        /// reported as No. An owner that is an IWin32Window but not a Form is dropped, and the
        /// dialog is shown ownerless, centred on screen.
        /// </summary>
        public static ConvertChoice Show(string path, IWin32Window owner = null)
        {
            try
            {
                Form ownerForm = owner as Form;
                if (ownerForm != null)
                {
                    // Invoke blocks until the dialog closes on the form's UI thread, so the caller
                    // still gets a synchronous answer; the boxed ConvertChoice is cast back.
                    if (ownerForm.InvokeRequired)
                        return (ConvertChoice)ownerForm.Invoke(new Func<ConvertChoice>(() => ShowSkmDialog(path, ownerForm)));
                    return ShowSkmDialog(path, ownerForm);
                }

                return ShowSkmDialog(path, null);
            }
            catch { }
            return ConvertChoice.No;
        }

        private static ConvertChoice ShowSkmDialog(string path, IWin32Window owner)
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Import SKM materials";
                // CenterParent only takes effect when an owner is passed to ShowDialog, so
                // ownerless dialogs fall back to the screen centre.
                dlg.StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.ClientSize = new Size(600, 140);
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.TopMost = true;

                string text = "1. Import material\n2. Import material with transparency (mesh, perforated)\n" + path;
                var lbl = new Label { AutoSize = false, Left = 12, Top = 12, Width = dlg.ClientSize.Width - 24, Text = text };
                // Shrinks the default label font by one point but never below 8, e.g. a 9 pt
                // default becomes 8 and an 8.25 pt default also becomes 8.
                lbl.Font = new Font(lbl.Font.FontFamily, Math.Max(8, lbl.Font.Size - 1));
                // Height is measured with word wrapping at the label width, then capped at client
                // height minus 60 (80 px for the 140 px client), so very long paths are clipped
                // rather than pushing the buttons off the form.
                var sz = TextRenderer.MeasureText(lbl.Text, lbl.Font, new Size(lbl.Width, int.MaxValue), TextFormatFlags.WordBreak);
                lbl.Height = Math.Min(sz.Height + 6, dlg.ClientSize.Height - 60);
                dlg.Controls.Add(lbl);

                // The button row starts 8 px below the label, so it moves with the measured label
                // height.
                int btnTop = lbl.Top + lbl.Height + 8;
                int btnH = 30;

                var btnImport = new Button { Text = "Import material", Left = 60, Width = 140, Top = btnTop, Height = btnH };
                var btnImportTransparency = new Button { Text = "Import with transparency", Left = 220, Width = 220, Top = btnTop, Height = btnH };
                // Cancel goes near the right edge (600 - 100 = 500) but never left of 460, the end
                // of the transparency button plus a 20 px gap, so the two cannot overlap.
                var btnCancel = new Button { Text = "Cancel", Left = Math.Max(dlg.ClientSize.Width - 100, 60 + 140 + 20 + 220 + 20), Width = 80, Top = btnTop, Height = btnH };

                // Closing the window without a button, through the title bar, keeps No; Escape
                // clicks Cancel through CancelButton and returns Cancel.
                ConvertChoice choice = ConvertChoice.No;
                // The lambdas capture choice, so the value each handler sets is read after
                // ShowDialog returns.
                btnImport.Click += (s, e) => { choice = ConvertChoice.Yes; dlg.DialogResult = DialogResult.OK; dlg.Close(); };
                btnImportTransparency.Click += (s, e) => { choice = ConvertChoice.WithTransparency; dlg.DialogResult = DialogResult.OK; dlg.Close(); };
                btnCancel.Click += (s, e) => { choice = ConvertChoice.Cancel; dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };

                dlg.Controls.Add(btnImport);
                dlg.Controls.Add(btnImportTransparency);
                dlg.Controls.Add(btnCancel);
                dlg.AcceptButton = btnImport;
                dlg.CancelButton = btnCancel;

                // Grows the client height when the buttons would not fit. With the label at its 80
                // px cap, btnTop is 12 + 80 + 8 = 100 and need is 100 + 30 + 12 = 142, so the form
                // gains 2 px.
                int need = btnTop + btnH + 12;
                if (need > dlg.ClientSize.Height) dlg.ClientSize = new Size(dlg.ClientSize.Width, need);

                try
                {
                    // A failure while showing is swallowed; control then leaves the using block,
                    // which disposes the form, and No is returned.
                    if (owner != null) dlg.ShowDialog(owner);
                    else dlg.ShowDialog();
                    return choice;
                }
                catch { }
            }
            return ConvertChoice.No;
        }
    }
    internal static class MaterialTransparentHandler
    {
        // Prompt the user with three options.
        public static int AskUserImportChoice(string name, System.Collections.Generic.List<string> copiedFiles)
        {
            // A null or empty list returns 0 without showing anything. Otherwise the number from
            // ShowThreeOptionDialog is returned unchanged, or 0 if any step throws.
            if (copiedFiles == null || copiedFiles.Count == 0) return 0;
            int choice = 0;
            try
            {
                if (copiedFiles.Count > 0)
                {
                    // Show a dialog asking how to handle this material
                    string msg = $"Import options for material '{name}':\n\nChoose how to import this material:\n\nImport material = standard import\nImport material with transparency = treat as perforated (create alpha mask)\nCancel = skip this material";
                    // Owner preference is an open form whose type name contains BrowserForm
                    // (case-insensitive), then the active form, then the first open form; a
                    // failure here leaves the owner null.
                    System.Windows.Forms.IWin32Window owner = null;
                    try
                    {
                        // OpenForms is copied to a list so the search and the forms[0] fallback
                        // see the same set of forms.
                        var forms = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList();
                        var f = forms.FirstOrDefault(frm => frm.GetType().Name.IndexOf("BrowserForm", StringComparison.OrdinalIgnoreCase) >= 0);
                        if (f != null) owner = f;
                        else if (System.Windows.Forms.Form.ActiveForm != null) owner = System.Windows.Forms.Form.ActiveForm;
                        else if (forms.Count > 0) owner = forms[0];
                    }
                    catch { }
                    try
                    {
                        choice = InstantSKP.DialogHelpers.ShowThreeOptionDialog("Import material", msg, owner, "Import material", "Import material with transparency", "Cancel");
                    }
                    catch { }
                    try
                    {
                        // After the dialog, a Form owner has TopMost cleared and is brought
                        // forward; an owner that is not a Form, or a null owner, is left alone.
                        var ownerForm = owner as System.Windows.Forms.Form;
                        if (ownerForm != null)
                        {
                            ownerForm.TopMost = false;
                            ownerForm.BringToFront();
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return choice;
        }

        // Create a cutout (perforated) mask from albedo. Prefer alpha-based mask if image has transparency.
        // threshold: 0..1
        public static string CreateCutoutFromAlbedo(string albedoPath, string outputPath, float threshold = 0.9f)
        {
            try
            {
                // Loading the bitmap here throws for a missing or unreadable file, which the outer
                // catch turns into null.
                using (var src = new System.Drawing.Bitmap(albedoPath))
                {
                    int w = src.Width, h = src.Height;
                    // check whether image has any alpha < 255
                    bool hasAlpha = false;
                    try
                    {
                        // The scan stops at the first pixel with alpha below 255, so a single
                        // partly transparent pixel selects the alpha path, while a fully opaque
                        // image is read in full.
                        for (int yy = 0; yy < h && !hasAlpha; yy++)
                        {
                            for (int xx = 0; xx < w; xx++)
                            {
                                var pc = src.GetPixel(xx, yy);
                                if (pc.A < 255) { hasAlpha = true; break; }
                            }
                        }
                    }
                    catch { hasAlpha = false; }

                    // Images with transparency are masked from alpha alone and threshold is
                    // ignored; if the save failed, a log line is written and null is returned.
                    if (hasAlpha)
                    {
                        // Mask transparent areas black, visible areas white
                        try
                        {
                            // Only pixels with alpha exactly 0 become black in this mask, so
                            // partly transparent pixels still come out white.
                            using (var outBmp = MaterialUtils.ColorToWhiteTransparentToBlack(src))
                            {
                                outBmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                            }
                        }
                        catch (Exception ex)
                        {
                            Rhino.RhinoApp.WriteLine($"MaterialTransparentHandler: ColorToWhiteTransparentToBlack failed: {ex.Message}");
                            return null;
                        }
                        // silent on success
                        return outputPath;
                    }

                    // Opaque images are composited over white, cut to 10% of their saturation and
                    // 40% of their lightness, then thresholded by SaveCutout. With the default
                    // 0.9, a grey pixel is cut only when its lightness was below about 0.25: white
                    // (L = 1) becomes L = 0.4 with alpha 0.6 and stays white.
                    using (var colorSrc = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        for (int y = 0; y < h; y++)
                        {
                            for (int x = 0; x < w; x++)
                            {
                                var c = src.GetPixel(x, y);
                                var compC = MaterialUtils.CompositeOverWhite(c);
                                float hh, ss, ll;
                                MaterialUtils.RgbToHsl(compC.R, compC.G, compC.B, out hh, out ss, out ll);
                                ss = ss * 0.1f;
                                ll = ll * 0.4f;
                                var newc = MaterialUtils.HslToRgb(hh, ss, ll);
                                colorSrc.SetPixel(x, y, System.Drawing.Color.FromArgb(newc.R, newc.G, newc.B));
                            }
                        }

                        MaterialUtils.SaveCutout(colorSrc, outputPath, threshold);
                    }
                }
            }
            catch { return null; }
            // Any failure, even a missing input file, returns null above, so outputPath is
            // returned only once the file is written.
            return outputPath;
        }
    }
}
