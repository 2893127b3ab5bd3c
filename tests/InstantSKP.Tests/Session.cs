using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Rhino;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace InstantSKP.Tests
{
    /// <summary>
    /// The plug-in loaded into the Rhino stand-in's host on its own UI thread, as the start command
    /// does; the test command gives the process a temporary HOME, so downloads and the marker stay there.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        public static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "InstantSKP");
        public static readonly string Marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InstantSKP", "panel_shown.marker");
        public static readonly string Models = "https://3dwarehouse.sketchup.com/search/models";
        private readonly Thread thread;

        /// <summary>A first load deletes the marker first, so the panel opens.</summary>
        public Session(bool firstLoad = true)
        {
            if (!Downloads.StartsWith(Path.GetTempPath()))
                throw new InvalidOperationException("Run the tests with the README's command: it gives them a temporary HOME.");
            if (firstLoad) File.Delete(Marker);
            Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_WEB", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/web")));
            if (Directory.Exists(Downloads)) Directory.Delete(Downloads, true);
            Exception failure = null;
            thread = new Thread(() =>
            {
                try { Host.Run(typeof(InstantSKPPlugin).Assembly); }
                catch (Exception e) { failure = e; }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            WaitFor(() => failure != null || (Host.Current != null && Host.Current.Visible));
            if (failure != null) throw new InvalidOperationException("The host failed", failure);
        }

        public static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        public static string History => OnUi(() => string.Join("\n", Find<Label>(Host.Current).Select(l => l.Text)));

        public static T OnUi<T>(Func<T> f) => (T)Host.Current.Invoke(f);

        public static void WaitFor(Func<bool> condition, int milliseconds = 15000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!Safely(condition))
            {
                if (DateTime.Now > end) throw new TimeoutException();
                Thread.Sleep(50);
            }
        }

        /// <summary>Windows of other threads come and go while they are read.</summary>
        private static bool Safely(Func<bool> condition)
        {
            try { return condition(); }
            catch (InvalidOperationException) { return false; }
        }

        public static List<T> Find<T>(Control root) where T : Control
        {
            var found = new List<T>();
            foreach (Control c in root.Controls)
            {
                if (c is T t) found.Add(t);
                found.AddRange(Find<T>(c));
            }
            return found;
        }

        public static Form[] Forms(string title) => Application.OpenForms.Cast<Form>().ToArray().Where(f => f.Text == title && f.Visible).ToArray();

        /// <summary>Waits for the window with this title and clicks its button; returns the window's text.</summary>
        public static string Answer(string title, string button, Action<Form> before = null)
        {
            Form form = null;
            WaitFor(() => (form = Forms(title).FirstOrDefault(f => Find<Button>(f).Any(b => b.Text == button))) != null);
            return (string)form.Invoke((Func<string>)(() =>
            {
                before?.Invoke(form);
                var field = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                string text = (string)field?.GetValue(form) ?? string.Join("\n", Find<Label>(form).Select(l => l.Text));
                Find<Button>(form).First(b => b.Text == button).PerformClick();
                return text;
            }));
        }

        /// <summary>True when no window with this title shows up for a while.</summary>
        public static bool NoneShows(string title)
        {
            Thread.Sleep(1500);
            return Forms(title).Length == 0;
        }

        /// <summary>Clicks without waiting, as a dialog may follow.</summary>
        public static void ClickPanelButton(string text) => Host.Current.BeginInvoke((Action)(() => Find<Button>(Host.Current).First(b => b.Text == text).PerformClick()));

        /// <summary>Opens the browser through the panel's button and waits until it shows its home page.</summary>
        public static BrowserForm OpenBrowser()
        {
            ClickPanelButton("Open 3D Warehouse");
            BrowserForm browser = null;
            WaitFor(() => (browser = Application.OpenForms.OfType<BrowserForm>().FirstOrDefault()) != null);
            WaitFor(() => InstantSKPPlugin.DownloadHandlerInstance != null && Core(browser).Source == Models);
            return browser;
        }

        public static Microsoft.Web.WebView2.Core.CoreWebView2 Core(BrowserForm browser) => Find<WebView2>(browser)[0].CoreWebView2;

        /// <summary>Navigates the browser as a click on a link does; a file is downloaded.</summary>
        public static void Navigate(BrowserForm browser, string url) => browser.Invoke((Action)(() => Core(browser).Navigate(url)));

        public void Stop()
        {
            if (!thread.IsAlive) return;
            Host.Current.Invoke((Action)(() => Host.Current.Close()));
            thread.Join();
        }

        public void Dispose()
        {
            foreach (var browser in Application.OpenForms.OfType<BrowserForm>().ToArray())
                browser.Invoke((Action)browser.Close);
            // The command's browser thread clears its window last.
            var field = typeof(InstantSKPCommand).GetField("browserFormInstance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            WaitFor(() => field.GetValue(null) == null);
            Stop();
        }
    }
}
