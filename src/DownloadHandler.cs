using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.PlugIns;
using Rhino.UI;

namespace InstantSKP
{
    /// <summary>
    /// Saves WebView2 downloads into one folder and imports each finished file into the active
    /// Rhino document, one at a time on Rhino's idle event. A path is handled at most once per
    /// handler instance, because importedPaths is never cleared.
    /// </summary>
    public class DownloadHandler : IDisposable
    {
        private string instantFolder;
        private CoreWebView2 attachedCore;
        private readonly IWin32Window ownerWindow;
        private readonly object importLock = new object();
        private readonly List<string> pendingImports = new List<string>();
        // Track which files we queued or already imported to avoid duplicate prompts
        private readonly HashSet<string> queuedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> importedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool isImporting = false;
        private bool disposed = false;
        // track whether we minimized the owner window because we prompted for an import
        private FormWindowState? previousWindowState = null;
        private bool minimizedByUs = false;

        /// <summary>
        /// The owner may be null or something other than a Form; in either case window minimize and
        /// restore do nothing and message boxes have no owner.
        /// </summary>
        public DownloadHandler(IWin32Window owner = null)
        {
            this.ownerWindow = owner;
        }

        /// <summary>
        /// Call this before downloads start, because Core_DownloadStarting combines its names with
        /// instantFolder. Creating a folder that already exists is not an error, so repeated calls
        /// are harmless.
        /// </summary>
        public string InitializeFolder(string baseDownloadsFolder = null)
        {
            string userDownloads = baseDownloadsFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // Path.Combine never returns null, so this fallback does not run when the first line
            // succeeds.
            if (userDownloads == null)
                userDownloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Downloads");

            instantFolder = Path.Combine(userDownloads, "InstantSKP");
            Directory.CreateDirectory(instantFolder);
            return instantFolder;
        }

        /// Attach to WebView2 CoreWebView2 and register download handler.
        public void AttachToCoreWebView2(CoreWebView2 core)
        {
            if (core == null) return;
            attachedCore = core;
            core.DownloadStarting += Core_DownloadStarting;
        }

        /// <summary>
        /// The deferral holds WebView2's save decision until ResultFilePath is rewritten. It is
        /// completed in finally so a throw cannot leave the download stalled.
        /// </summary>
        private void Core_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            if (disposed) return;

            var deferral = e.GetDeferral();
            try
            {
                // Determine a safe unique filename inside our download folder
                string orig = Path.GetFileName(e.ResultFilePath ?? e.DownloadOperation?.ResultFilePath ?? "download");
                string name = Path.GetFileNameWithoutExtension(orig);
                string ext = Path.GetExtension(orig);
                string newPath = Path.Combine(instantFolder, orig);
                int attempt = 1;
                // Adds a counter instead of overwriting, e.g. "chair.skp" becomes "chair (1).skp",
                // then "chair (2).skp". The check only sees files already on disk, so two
                // downloads starting together can pick the same name.
                while (File.Exists(newPath))
                {
                    string candidate = $"{name} ({attempt}){ext}";
                    newPath = Path.Combine(instantFolder, candidate);
                    attempt++;
                }

                // Redirect WebView2 to save into our folder at the safe path
                e.ResultFilePath = newPath;

                // Subscribe to state change to detect completion
                var downloadOp = e.DownloadOperation;
                if (downloadOp != null)
                {
                    // StateChanged can fire more than once per download. Duplicate Completed
                    // handling is absorbed by the queued and imported sets in QueueImportForIdle.
                    downloadOp.StateChanged += (s2, args2) =>
                    {
                        if (downloadOp.State == CoreWebView2DownloadState.Completed)
                        {
                            if (!disposed)
                            {
                                // Runs on the thread pool so the stability polling never blocks
                                // the WebView2 UI thread.
                                _ = Task.Run(async () =>
                                {
                                    await ProcessCompletedDownload(downloadOp, newPath);
                                });
                            }
                        }
                    };
                }
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// Waits for the file to stop changing before queuing it, so the import never starts on a
        /// half-flushed file.
        /// </summary>
        private async Task ProcessCompletedDownload(CoreWebView2DownloadOperation downloadOp, string finishedPath)
        {
            // Wait until the file is stable (size unchanged for a short period)
            await WaitForFileStability(finishedPath);

            // small safety delay before enqueueing
            await Task.Delay(300);
            QueueImportForIdle(finishedPath);
        }

        /// <summary>
        /// Polls for at most 20 rounds. Each round costs about 400 ms (a 200 ms check inside
        /// IsFileStable plus the 200 ms delay), so the wait ends after roughly 8 s whether or not
        /// the file settled.
        /// </summary>
        private async Task WaitForFileStability(string path)
        {
            const int checksMax = 20;
            int checks = 0;

            while (checks < checksMax)
            {
                if (await IsFileStable(path))
                    return;

                await Task.Delay(200);
                checks++;
            }

            // If we reached here, best effort - continue and let import validate file
        }

        /// <summary>
        /// Counts as stable when the length stays the same across a 200 ms gap. A missing file, or
        /// any IO exception, counts as unstable.
        /// </summary>
        private async Task<bool> IsFileStable(string path)
        {
            try
            {
                var fi = new System.IO.FileInfo(path);
                if (!fi.Exists) return false;

                long firstSize = fi.Length;
                await Task.Delay(200);
                fi.Refresh();
                long secondSize = fi.Length;
                return firstSize == secondSize;
            }
            catch
            {
                // file might be locked by the process
                return false;
            }
        }

        /// <summary>
        /// Can be called from any thread. The list and sets are only touched under importLock,
        /// while the actual import is left to Rhino's Idle handler on the main thread.
        /// </summary>
        private void QueueImportForIdle(string path)
        {
            if (string.IsNullOrEmpty(path) || disposed) return;

            lock (importLock)
            {
                // Normalize path comparison
                path = System.IO.Path.GetFullPath(path);

                // Skip if already imported or already queued to avoid duplicate prompts when
                // multiple Completed events/statechanges fire for the same file.
                if (importedPaths.Contains(path)) return;
                if (queuedPaths.Contains(path)) return;

                pendingImports.Add(path);
                queuedPaths.Add(path);
            }

            // Subscribe to Rhino.Idle (main thread)
            Rhino.RhinoApp.Idle -= RhinoApp_Idle;
            Rhino.RhinoApp.Idle += RhinoApp_Idle;
        }

        /// <summary>
        /// Takes one path per Idle tick, first in first out. Dialogs and Sleep calls run inside
        /// this handler, so Rhino's UI waits until it returns.
        /// </summary>
        private void RhinoApp_Idle(object sender, EventArgs e)
        {
            // Ensure single import at a time
            if (isImporting || disposed) return;

            string pathToImport = null;
            lock (importLock)
            {
                if (pendingImports.Count > 0)
                {
                    pathToImport = pendingImports[0];
                    pendingImports.RemoveAt(0);
                }
            }

            if (pathToImport == null) return;

            // Set before the dialogs, so while a dialog or the point prompt is open, Idle cannot
            // start the next file.
            isImporting = true;
            try
            {
                // Different behavior for SKM vs SKP
                Point3d? insertPoint = null;
                ImportChoice importChoice = ImportChoice.Origin;
                bool isSkm = false;
                if (Path.GetExtension(pathToImport).Equals(".skm", StringComparison.OrdinalIgnoreCase))
                {
                    // Material files: prompt for Ordinary/With transparency/Cancel
                    isSkm = true;
                    var mat = SkmMaterialDialog.Show(pathToImport, ownerWindow);
                    // The cancelling return still runs finally, so a cancelled file is marked
                    // imported and will not be offered again.
                    if (mat == ConvertChoice.Cancel)
                        return;

                    // if Ordinary or With-transparency selected: perform ZIP processing
                    if (mat == ConvertChoice.Yes || mat == ConvertChoice.WithTransparency)
                    {
                        try
                        {
                            MaterialHandler.ProcessSkm(pathToImport, instantFolder, mat);

                            // show a confirmation on the UI thread
                            try
                            {
                                var owner = ownerWindow as Form;
                                if (owner != null)
                                {
                                    if (owner.InvokeRequired)
                                        owner.Invoke((Action)(() => MessageBox.Show(owner, "Material conversion completed.", "InstantSKP", MessageBoxButtons.OK, MessageBoxIcon.Information)));
                                    else
                                        MessageBox.Show(owner, "Material conversion completed.", "InstantSKP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                                else
                                {
                                    MessageBox.Show("Material conversion completed.", "InstantSKP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                            }
                            catch { }
                        }
                        catch (Exception ex)
                        {
                            Rhino.RhinoApp.WriteLine("SKM: failed to process: " + ex.Message);
                        }
                    }

                    // Do not import the .skm into the Rhino model; conversion is the extent of the handling.
                }
                else
                {
                    var result = SkpImportDialog.Show(pathToImport, ownerWindow);
                    if (result.ImportChoice == ImportChoice.Cancel)
                        return; // User cancelled — skip import silently
                    importChoice = result.ImportChoice;

                    if (importChoice == ImportChoice.PickPoint)
                    {
                        // Minimize the owner window so the user can see the canvas for picking
                        MinimizeOwnerWindow();
                        // Small delay to allow minimize to take effect and Rhino window to render
                        System.Threading.Thread.Sleep(300);

                        // Prompt the user to pick a point in Rhino's UI thread.
                        Point3d? picked = null;
                        bool cancelledPick = false;
                        try
                        {
                            // GetPoint needs Rhino's UI thread. picked and cancelledPick are read
                            // right after this call, so this relies on the invoke finishing before
                            // the code below runs.
                            RhinoApp.InvokeOnUiThread((Action)(() =>
                            {
                                try
                                {
                                    Point3d point;
                                    if (RhinoGet.GetPoint("Pick insertion point for imported model", false, out point) == Result.Success)
                                        picked = point;
                                    else
                                        cancelledPick = true;
                                }
                                catch { cancelledPick = true; }
                            }));
                        }
                        catch { cancelledPick = true; }

                        if (cancelledPick || !picked.HasValue)
                        {
                            RestoreOwnerWindow();
                            return; // skip import
                        }
                        insertPoint = picked;
                    }
                }

                if (!isSkm)
                {
                    // Only minimize/restore for regular model imports
                    if (importChoice == ImportChoice.Origin)
                        MinimizeOwnerWindow();

                    ImportAndPlace(pathToImport, insertPoint);
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("Import failed: " + ex.Message);
            }
            finally
            {
                // remove from queued and mark as imported to prevent reprocessing
                lock (importLock)
                {
                    if (pathToImport != null)
                    {
                        queuedPaths.Remove(pathToImport);
                        importedPaths.Add(pathToImport);
                    }
                }

                // Any early return or failure after a minimize still brings the window back.
                RestoreOwnerWindow();
                isImporting = false;
                lock (importLock)
                {
                    // Unsubscribes only when the queue is empty. Paths added later re-subscribe
                    // through QueueImportForIdle.
                    if (pendingImports.Count == 0)
                    {
                        Rhino.RhinoApp.Idle -= RhinoApp_Idle;
                    }
                }
            }
        }

        /// <summary>
        /// Saves the pre-minimize state only the first time, so minimizing twice cannot overwrite
        /// the real state with Minimized.
        /// </summary>
        private void MinimizeOwnerWindow()
        {
            try
            {
                var ownerForm = ownerWindow as Form;
                if (ownerForm != null)
                {
                    if (ownerForm.InvokeRequired)
                    {
                        ownerForm.Invoke((Action)(() =>
                        {
                            if (previousWindowState == null) previousWindowState = ownerForm.WindowState;
                            ownerForm.WindowState = FormWindowState.Minimized;
                            minimizedByUs = true;
                        }));
                    }
                    else
                    {
                        if (previousWindowState == null) previousWindowState = ownerForm.WindowState;
                        ownerForm.WindowState = FormWindowState.Minimized;
                        minimizedByUs = true;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Restores only after our own minimize, then clears both fields so the next prompt starts
        /// fresh.
        /// </summary>
        private void RestoreOwnerWindow()
        {
            try
            {
                var ownerForm = ownerWindow as Form;
                if (ownerForm != null)
                {
                    if (!minimizedByUs) return;
                    if (ownerForm.InvokeRequired)
                    {
                        ownerForm.Invoke((Action)(() =>
                        {
                            try
                            {
                                if (previousWindowState.HasValue)
                                    ownerForm.WindowState = previousWindowState.Value;
                            }
                            finally
                            {
                                previousWindowState = null;
                                minimizedByUs = false;
                            }
                        }));
                    }
                    else
                    {
                        try
                        {
                            if (previousWindowState.HasValue)
                                ownerForm.WindowState = previousWindowState.Value;
                        }
                        finally
                        {
                            previousWindowState = null;
                            minimizedByUs = false;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds the new objects by comparing object ids before and after _Import, since RunScript
        /// does not return them. Any other change made during the script would be counted as
        /// imported too.
        /// </summary>
        private void ImportAndPlace(string path, Point3d? insertPoint)
        {
            if (!File.Exists(path) || RhinoDoc.ActiveDoc == null) return;

            var doc = RhinoDoc.ActiveDoc;

            // Record existing object ids and layer ids before import
            var existingIds = new HashSet<Guid>(doc.Objects.GetObjectList(Rhino.DocObjects.ObjectType.AnyObject).Select(o => o.Id));
            var layerIdsBefore = new HashSet<Guid>();
            for (int i = 0; i < doc.Layers.Count; i++)
            {
                layerIdsBefore.Add(doc.Layers[i].Id);
            }

            // Use script import to reuse SketchUp plug-in if installed
            string script = $"_Import \"{path}\"";
            RhinoApp.RunScript(script, false);

            // New objects are those not present before
            var newObjects = doc.Objects.GetObjectList(Rhino.DocObjects.ObjectType.AnyObject)
                .Where(o => !existingIds.Contains(o.Id)).ToList();

            if (newObjects.Count == 0)
            {
                RhinoApp.WriteLine("No objects imported.");
                // restore window since no placement will occur
                RestoreOwnerWindow();
                return;
            }

            // Create a layer name based on the file name and append a number if needed
            string baseTitle = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrWhiteSpace(baseTitle)) baseTitle = "Imported Model";
            string layerName = baseTitle;
            int counter = 1;
            // Picks the first unused top-level name, e.g. "chair", then "chair 01", "chair 02". D2
            // pads to two digits, and the number simply grows past 99.
            while (doc.Layers.FindByFullPath(layerName, -1) >= 0)
            {
                // If layer exists, append an increasing 2-digit number after a space
                layerName = baseTitle + " " + counter.ToString("D2");
                counter++;
            }

            // Add the imported objects to this new layer
            int layerIndex = doc.Layers.Add(layerName, System.Drawing.Color.Black);
            var newLayerId = doc.Layers[layerIndex].Id;

            // Determine which layers were imported (exist now but didn't exist before)
            var importedLayerIndices = new List<int>();
            for (int i = 0; i < doc.Layers.Count; i++)
            {
                var id = doc.Layers[i].Id;
                // Excludes the new layer itself so it is never made its own parent.
                if (!layerIdsBefore.Contains(id) && id != newLayerId)
                    importedLayerIndices.Add(i);
            }

            // Mark imported layers as children of the new layer (preserve structure)
            foreach (var idx in importedLayerIndices)
            {
                try
                {
                    var l = doc.Layers[idx];
                    // A layer whose parent came with the import stays under that parent.
                    if (l.ParentLayerId != Guid.Empty && !layerIdsBefore.Contains(l.ParentLayerId)) continue;
                    l.ParentLayerId = newLayerId;
                    doc.Layers.Modify(l, idx, true);
                }
                catch { }
            }

            // Use pre-picked insertion point if provided; otherwise keep the imported placement
            if (insertPoint.HasValue)
            {
                // Compute an overall bounding box for the imported objects and translate so that
                // the model's horizontal center is at the picked point and its base (lowest Z)
                // sits on the picked point.
                BoundingBox overall = BoundingBox.Empty;
                foreach (var o in newObjects)
                {
                    var g = o.Geometry;
                    if (g != null)
                    {
                        var bb = g.GetBoundingBox(true);
                        // An empty box is invalid, so the first valid box seeds the union.
                        if (!overall.IsValid) overall = bb;
                        else overall = BoundingBox.Union(overall, bb);
                    }
                }

                if (overall.IsValid)
                {
                    var targetPoint = new Point3d(overall.Center.X, overall.Center.Y, overall.Min.Z);
                    var delta = insertPoint.Value - targetPoint;
                    var xform = Transform.Translation(delta);
                    foreach (var o in newObjects)
                        doc.Objects.Transform(o.Id, xform, true);
                    doc.Views.Redraw();
                }
            }

            RhinoApp.WriteLine($"Imported: {Path.GetFileName(path)}");
            // Restore window after import placement
            RestoreOwnerWindow();
        }

        // ---------- Utility ----------
        public List<string> GetDownloadedFiles()
        {
            try
            {
                if (string.IsNullOrEmpty(instantFolder)) return new List<string>();
                return Directory.GetFiles(instantFolder).ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        public string FolderPath => instantFolder;

        // ---------- Dispose ----------
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try
            {
                Rhino.RhinoApp.Idle -= RhinoApp_Idle;
                if (attachedCore != null) attachedCore.DownloadStarting -= Core_DownloadStarting;
            }
            catch { }
        }
    }
}
