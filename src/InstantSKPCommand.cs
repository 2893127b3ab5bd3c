using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Rhino;
using Rhino.Commands;
using Rhino.Input;

namespace InstantSKP
{
    /// <summary>
    /// Opens a single browser window on its own STA thread with its own message loop. Running the
    /// command again brings the existing window forward instead of opening a second one.
    /// </summary>
    public class InstantSKPCommand : Command
    {
        public InstantSKPCommand()
        {
            Instance = this;
        }

        public static InstantSKPCommand Instance { get; private set; }

        public override string EnglishName => "InstantSKP";

        private static Thread browserThread;
        private static BrowserForm browserFormInstance;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // If the browser is already open, bring it to front
            if (browserFormInstance != null && !browserFormInstance.IsDisposed)
            {
                try
                {
                    // The form belongs to the browser thread, so calls from the command thread
                    // must be marshalled to it.
                    if (browserFormInstance.InvokeRequired)
                        browserFormInstance.Invoke((Action)(() => { browserFormInstance.Activate(); browserFormInstance.BringToFront(); browserFormInstance.Focus(); }));
                    else
                    {
                        browserFormInstance.Activate();
                        browserFormInstance.BringToFront();
                        browserFormInstance.Focus();
                    }
                    return Result.Success;
                }
                catch { /* fallthrough to create new */ }
            }
            // A window that its thread is still making will show, so no second one is started; a
            // closed window is forgotten here, as its thread leaves the fields to the new one.
            if (browserThread != null && browserFormInstance == null) return Result.Success;
            browserFormInstance = null;

            // Create browser on separate STA thread
            browserThread = new Thread(() =>
            {
                try
                {
                    Application.EnableVisualStyles();
                    // This throws once the process has windows, as it has inside Rhino; the setting
                    // is then left as it is.
                    try { Application.SetCompatibleTextRenderingDefault(false); } catch (InvalidOperationException) { }
                    browserFormInstance = new BrowserForm("https://3dwarehouse.sketchup.com/search/models");
                    Application.Run(browserFormInstance);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Failed to launch browser: " + ex.Message);
                }
                finally
                {
                    // Clearing these fields when the loop ends lets the next command start a fresh
                    // window; a thread that a newer window has replaced leaves them to it.
                    if (browserThread == Thread.CurrentThread)
                    {
                        browserFormInstance = null;
                        browserThread = null;
                    }
                }
            });
            browserThread.SetApartmentState(ApartmentState.STA);
            browserThread.IsBackground = true;
            browserThread.Start();

            return Result.Success;
        }
    }
}
