/*
 * Covers the plug-in's lifetime and panel: opening the panel on first load, disposing the download
 * handler on shutdown, keeping one browser window, and the Open Folder button. A first-load
 * Session deletes the marker file before starting the host, and Session(firstLoad: false) keeps
 * it. Stop closes the host window and joins its thread. After that, the Stop inside Dispose
 * returns at once because the thread is no longer alive.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Xunit;
using static InstantSKP.Tests.Session;

namespace InstantSKP.Tests
{
    public class PluginTests
    {
        [Fact]
        public void FirstLoadOpensThePanelOnceAndShutdownDisposesTheDownloadHandler()
        {
            using (var session = new Session())
            {
                Assert.True(File.Exists(Marker));
                Assert.Single(OnUi(() => Find<InstantSKPPanel>(Host.Current)));
                Assert.Contains("InstantSKP plugin loaded.", History);
                var browser = OpenBrowser();
                // The browser form runs on the command's own thread, so it stays open after the
                // host stops and can still navigate.
                session.Stop();
                Assert.Null(InstantSKPPlugin.DownloadHandlerInstance);
                // A disposed handler leaves a download where the browser puts it.
                Navigate(browser, Models + "/chair.skp");
                // Downloads is the InstantSKP folder inside the user's Downloads folder, so ".."
                // is where the browser puts a file when no handler moves it.
                WaitFor(() => File.Exists(Path.Combine(Downloads, "..", "chair.skp")));
                File.Delete(Path.Combine(Downloads, "..", "chair.skp"));
                Assert.Empty(Directory.GetFiles(Downloads));
            }
            // The marker left by the first session is kept, so the panel must not open again.
            using (new Session(firstLoad: false))
                Assert.Empty(OnUi(() => Find<InstantSKPPanel>(Host.Current)));
        }

        [Fact]
        public void PanelButtonRunsTheCommandWhichKeepsOneBrowserWindow()
        {
            using (new Session())
            {
                var browser = OpenBrowser();
                Assert.Equal("InstantSKP", browser.Text);
                ClickPanelButton("Open 3D Warehouse");
                // The button and the script both ask for the browser. The sleep gives a second
                // window time to appear before the forms are counted.
                RhinoApp.RunScript("_InstantSKP", false);
                System.Threading.Thread.Sleep(500);
                Assert.Single(Application.OpenForms.OfType<BrowserForm>());
            }
        }

        [Fact]
        public void OpenFolderShowsTheDownloadFolderOnceTheBrowserHasSetItUp()
        {
            string bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            string explorer = Path.Combine(bin, "explorer.exe"), given = explorer + ".args";
            // A shell script named explorer.exe writes its arguments to explorer.exe.args, which
            // captures the folder the plug-in asks to show.
            File.WriteAllText(explorer, "#!/bin/sh\nprintf '%s' \"$*\" > \"$0.args\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + explorer + "\"").WaitForExit();
            // Putting the script's folder first on a colon-separated PATH makes it found before
            // any other explorer.exe.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            using (new Session())
            {
                // No browser has been opened yet, so no download folder exists and a message box
                // is expected instead of a launch.
                ClickPanelButton("Open Folder");
                Assert.Contains("Download folder not available.", Answer("InstantSKP", "OK"));
                Assert.False(File.Exists(given));
                OpenBrowser();
                ClickPanelButton("Open Folder");
                // The script may create the file before writing to it, so the wait also needs a
                // non-zero length.
                WaitFor(() => File.Exists(given) && new FileInfo(given).Length > 0);
                Assert.Equal(Downloads, File.ReadAllText(given));
            }
        }
    }
}
