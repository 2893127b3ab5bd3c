/*
 * Drives the plug-in's browser window through the Session helpers and checks its navigation
 * buttons and its downloads. Each test opens a Session, which starts the host on its own STA
 * thread. OpenBrowser clicks the panel button and waits until the browser shows the Models page.
 * Results are polled with WaitFor rather than asserted at once, because navigation and downloads
 * finish on other threads.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static InstantSKP.Tests.Session;

namespace InstantSKP.Tests
{
    public class BrowserTests
    {
        [Fact]
        public void BackForwardAndHomeFollowTheHistory()
        {
            using (new Session())
            {
                var browser = OpenBrowser();
                var buttons = Find<Button>(browser);
                // Find walks the control tree depth-first in Controls order, so this relies on
                // back, forward and home being the first three buttons the form holds.
                Button back = buttons[0], forward = buttons[1], home = buttons[2];
                // The form belongs to another thread, so the click is marshalled onto it with
                // Invoke.
                Action<Button> click = b => browser.Invoke((Action)b.PerformClick);
                // Passes only once the page and both button states match together, so states in
                // between don't fail the test; it gives up with a TimeoutException after 15
                // seconds.
                Action<string, bool, bool> expect = (url, canBack, canForward) =>
                    WaitFor(() => Core(browser).Source == url && back.Enabled == canBack && forward.Enabled == canForward);

                expect(Models, false, false);
                string search = "https://3dwarehouse.sketchup.com/search";
                Navigate(browser, search);
                expect(search, true, false);
                click(back);
                expect(Models, false, true);
                click(forward);
                expect(search, true, false);
                click(back);
                // Home starts a new navigation to Models rather than going back, so back stays
                // enabled and the forward entry left by the back click is dropped.
                click(home);
                expect(Models, true, false);
            }
        }

        [Fact]
        public void EachDownloadIsSavedUnderItsOwnNameAndOfferedOnce()
        {
            using (new Session())
            {
                var browser = OpenBrowser();
                Navigate(browser, Models + "/chair.skp");
                WaitFor(() => File.Exists(Path.Combine(Downloads, "chair.skp")));
                Navigate(browser, Models + "/chair.skp");
                // The two dialogs may come in either order, so each name is checked to appear
                // exactly once among the returned texts.
                var offered = new[] { Answer("Downloaded file ready", "Cancel"), Answer("Downloaded file ready", "Cancel") };
                Assert.Single(offered, text => text.EndsWith(Path.Combine(Downloads, "chair.skp")));
                Assert.Single(offered, text => text.EndsWith(Path.Combine(Downloads, "chair (1).skp")));
                // NoneShows waits 1.5 seconds, so a third offer for either file would fail here.
                Assert.True(NoneShows("Downloaded file ready"));
                // Ordinal order puts a space (0x20) before a dot (0x2E), so "chair (1).skp" sorts
                // before "chair.skp" whatever order the downloads finished in.
                Assert.Equal(new[] { "chair (1).skp", "chair.skp" },
                    InstantSKPPlugin.DownloadHandlerInstance.GetDownloadedFiles().Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            }
        }
    }
}
