// Stand-in for the Edge WebView2 browser control (its runtime is Windows-only). The web is a
// local folder named by the environment variable WEBVIEW2_STANDIN_WEB: https://host/path is
// <folder>/host/path, a file:// URL is its local path. A folder shows as a page listing its
// entries (double-click or Enter opens one); a file is downloaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        internal readonly ListBox Page = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };

        public WebView2()
        {
            Controls.Add(Page);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment is ignored and the returned task is already complete, so CoreWebView2 is
        /// set before the caller's await resumes; WebView2 itself creates its browser
        /// asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder) { UserDataFolder = userDataFolder; }

        public string UserDataFolder { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public class CoreWebView2Deferral
    {
        private readonly Action completed;
        internal CoreWebView2Deferral(Action completed) { this.completed = completed; }
        public void Complete() => completed();
    }

    public class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation(string uri) { Uri = uri; }

        public string Uri { get; }
        public string ResultFilePath { get; internal set; }
        public CoreWebView2DownloadState State { get; internal set; }
        public event EventHandler<object> StateChanged;

        internal void Finish(string source, string target)
        {
            ResultFilePath = target;
            try
            {
                // If a file already exists at the target, the copy throws and the download ends
                // Interrupted, while WebView2 overwrites a file at a path set by the handler.
                File.Copy(source, target);
                State = CoreWebView2DownloadState.Completed;
            }
            catch (Exception)
            {
                State = CoreWebView2DownloadState.Interrupted;
            }
            StateChanged?.Invoke(this, null);
        }
    }

    /// <summary>
    /// Has no Cancel or Handled property, unlike WebView2's event args, so a handler can only
    /// change ResultFilePath or take a deferral.
    /// </summary>
    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        private int deferrals = 1;
        private readonly Action start;

        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string resultFilePath, Action<string> start)
        {
            DownloadOperation = operation;
            ResultFilePath = resultFilePath;
            this.start = () => start(ResultFilePath);
        }

        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public string ResultFilePath { get; set; }

        public CoreWebView2Deferral GetDeferral()
        {
            Interlocked.Increment(ref deferrals);
            return new CoreWebView2Deferral(Release);
        }

        /// <summary>The download starts once the handlers have returned and every deferral is completed.</summary>
        internal void Release()
        {
            if (Interlocked.Decrement(ref deferrals) == 0) start();
        }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 control;
        private readonly List<string> history = new List<string>();
        private int current = -1;

        internal CoreWebView2(WinForms.WebView2 control)
        {
            this.control = control;
            // Events are raised later on the control's thread, through its handle.
            _ = control.Handle;
            control.Page.MouseDoubleClick += (s, e) => OpenSelected();
            control.Page.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) OpenSelected(); };
        }

        public string Source => current >= 0 ? history[current] : "about:blank";
        public bool CanGoBack => current > 0;
        public bool CanGoForward => current < history.Count - 1;

        public event EventHandler<object> HistoryChanged;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        /// <summary>A folder (or a URL that names nothing) is a new page; a file is a download.</summary>
        public void Navigate(string uri)
        {
            // The page is listed before Navigate returns, and no NavigationStarting or
            // NavigationCompleted event is raised; WebView2 navigates asynchronously and raises
            // both.
            string local = LocalPath(uri);
            if (File.Exists(local))
            {
                Download(uri, local);
                return;
            }
            history.RemoveRange(current + 1, history.Count - current - 1);
            history.Add(uri);
            current++;
            Show();
        }

        public void GoBack()
        {
            if (!CanGoBack) return;
            current--;
            Show();
        }

        public void GoForward()
        {
            if (!CanGoForward) return;
            current++;
            Show();
        }

        private static string LocalPath(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return "";
            if (u.IsFile) return u.LocalPath;
            string web = Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_WEB") ?? "";
            return Path.Combine(web, u.Host, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
        }

        private void Show()
        {
            string local = LocalPath(Source);
            var page = control.Page;
            page.Items.Clear();
            if (Directory.Exists(local))
                foreach (var entry in Directory.GetFileSystemEntries(local))
                    page.Items.Add(Path.GetFileName(entry));
            else
                page.Items.Add("This page can't be reached: " + Source);
            control.BeginInvoke((Action)(() => HistoryChanged?.Invoke(this, null)));
        }

        private void OpenSelected()
        {
            if (control.Page.SelectedItem is string name && Directory.Exists(LocalPath(Source)))
                Navigate(Source.TrimEnd('/') + "/" + Uri.EscapeDataString(name));
        }

        private void Download(string uri, string local)
        {
            var operation = new CoreWebView2DownloadOperation(uri);
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var args = new CoreWebView2DownloadStartingEventArgs(operation, Path.Combine(downloads, Path.GetFileName(local)),
                target => control.BeginInvoke((Action)(() => operation.Finish(local, target))));
            DownloadStarting?.Invoke(this, args);
            args.Release();
        }
    }
}
