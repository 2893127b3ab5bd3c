/*
 * Asks the user where to place a downloaded SKP model and returns the answer as an ImportChoice
 * inside a Result. With a Form owner it builds a custom dialog on that form's UI thread. With any
 * other owner, or none, it falls back to a Yes/No/Cancel message box, where Yes means pick point
 * and No means origin. InsertPoint is null in every Result returned here, and any failure comes
 * back as Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Rhino.Geometry;

namespace InstantSKP
{
    public enum ImportChoice { PickPoint, Origin, Cancel }

    public class SkpImportDialog
    {
        public class Result
        {
            public ImportChoice ImportChoice { get; set; }
            public Point3d? InsertPoint { get; set; }
            /// <summary>
            /// Builds a fresh instance on each read, so one caller changing it cannot affect
            /// another.
            /// </summary>
            public static Result Cancel { get { return new Result { ImportChoice = ImportChoice.Cancel, InsertPoint = null }; } }
        }

        // Shows a modal dialog prompting the user to either Pick a point (deferred)
        // or place at Origin. InsertPoint is left null until picked.
        public static Result Show(string path, IWin32Window owner = null)
        {
            try
            {
                Form ownerForm = owner as Form;
                if (ownerForm != null)
                {
                    // Invoke runs the dialog on the form's UI thread and blocks until it returns,
                    // so the Result still comes back synchronously.
                    if (ownerForm.InvokeRequired)
                        return (Result)ownerForm.Invoke(new Func<Result>(() => ShowDialog(path, ownerForm)));
                    return ShowDialog(path, ownerForm);
                }

                // The message box uses the same Yes and No mapping that the custom dialog's
                // buttons set through DialogResult.
                var dr = MessageBox.Show(owner, "Downloaded:\n" + path + "\n\nPick point or Origin?","Import Ready", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (dr == DialogResult.Yes) return new Result { ImportChoice = ImportChoice.PickPoint, InsertPoint = null };
                if (dr == DialogResult.No) return new Result { ImportChoice = ImportChoice.Origin, InsertPoint = null };
                return Result.Cancel;
            }
            catch { }
            return Result.Cancel;
        }

        /// <summary>
        /// parent must be non-null, which Show guarantees by only passing a Form. The dialog is
        /// disposed in finally whether it returns or throws, and exceptions reach Show's catch as
        /// Cancel.
        /// </summary>
        private static Result ShowDialog(string path, Form parent)
        {
            Form dlg = null;
            try
            {
                dlg = new Form();
                dlg.Text = "Downloaded file ready";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.ClientSize = new Size(560, 160);
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                // ensure dialog is always on top to avoid hidden popups
                dlg.TopMost = true;

                var lbl = new Label { AutoSize = false, Left = 12, Top = 12, Width = 536, Height = 68, Text = "Import SKP model. Select any option:\n" + path };
                dlg.Controls.Add(lbl);

                // Each button closes the dialog through its DialogResult. Closing from the title
                // bar also yields Cancel, which maps to ImportChoice.Cancel below.
                var btnPick = new Button { Text = "Pick point", Left = 80, Width = 120, Top = 88, Height = 36, DialogResult = DialogResult.Yes };
                var btnOrigin = new Button { Text = "Origin", Left = 220, Width = 120, Top = 88, Height = 36, DialogResult = DialogResult.No };
                var btnCancel = new Button { Text = "Cancel", Left = 360, Width = 120, Top = 88, Height = 36, DialogResult = DialogResult.Cancel };

                dlg.Controls.Add(btnPick);
                dlg.Controls.Add(btnOrigin);
                dlg.Controls.Add(btnCancel);
                dlg.AcceptButton = btnPick;
                dlg.CancelButton = btnCancel;

                // When shown bring the dialog to the front
                dlg.Shown += (s, a) => DialogSetForeground(dlg);

                // Ensure owner window is visible/active before showing sub-dialog
                parent.Activate();

                var dr = dlg.ShowDialog(parent);
                if (dr == DialogResult.Yes) return new Result { ImportChoice = ImportChoice.PickPoint, InsertPoint = null };
                if (dr == DialogResult.No) return new Result { ImportChoice = ImportChoice.Origin, InsertPoint = null };
                return Result.Cancel;
            }
            finally
            {
                dlg?.Dispose();
            }
        }

        /// <summary>
        /// Re-applies TopMost once the dialog is shown; any exception is ignored.
        /// </summary>
        private static void DialogSetForeground(Form dlg)
        {
            try
            {
                // Ensure dialog goes on top via TopMost; avoid Control.Handle access from different threads
                if (dlg != null) dlg.TopMost = true;
            }
            catch { }
        }
    }
}
