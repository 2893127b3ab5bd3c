/*
 * Checks what happens to a downloaded file after each answer in the "Downloaded file ready"
 * dialog: import at the origin, import at a picked point, or no import. Results are read from the
 * active document on the host's UI thread through OnUi, and from the History labels. The browser's
 * minimized state is read from the download handler's private field. Each test ends by waiting for
 * that field to clear, so the browser is restored after an import, a cancel or an empty file.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static InstantSKP.Tests.Session;

namespace InstantSKP.Tests
{
    public class ImportTests
    {
        /// <summary>
        /// Folds every object's box into one, starting from BoundingBox.Empty so the first union
        /// yields that object's box. With no objects the result stays Empty.
        /// </summary>
        private static BoundingBox Imported() => OnUi(() => Doc.Objects.GetObjectList(ObjectType.AnyObject)
            .Aggregate(BoundingBox.Empty, (box, o) => BoundingBox.Union(box, o.Geometry.GetBoundingBox(true))));

        /// <summary>Xvfb has no window manager to iconify a window, so the handler's own record of minimizing it is read.</summary>
        private static bool BrowserMinimized() => (bool)typeof(DownloadHandler).GetField("minimizedByUs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .GetValue(InstantSKPPlugin.DownloadHandlerInstance);

        /// <summary>
        /// The second argument is what FindByFullPath returns when no layer has that path, so -1
        /// means absent.
        /// </summary>
        private static int Layer(string fullPath) => OnUi(() => Doc.Layers.FindByFullPath(fullPath, -1));

        [Fact]
        public void OriginImportsTheModelOnALayerNamedAfterTheFileWithItsLayersNested()
        {
            using (new Session())
            {
                var browser = OpenBrowser();
                Navigate(browser, Models + "/chair.skp");
                Answer("Downloaded file ready", "Origin");
                WaitFor(() => History.Contains("Imported: chair.skp"));
                int chair = Layer("chair");
                Assert.True(chair > 0);
                // An empty parent id puts the file's layer at the top level.
                Assert.Equal(Guid.Empty, OnUi(() => Doc.Layers[chair].ParentLayerId));
                // Full paths join levels with "::", so these are the file's own layers nested
                // under the file's layer.
                Assert.True(Layer("chair::seat") > 0 && Layer("chair::legs") > 0);
                Assert.Equal(2, OnUi(() => Doc.Objects.GetObjectList(ObjectType.AnyObject).Count()));
                var box = Imported();
                // Min then max corners are compared exactly, which fixes where an Origin import
                // places the model.
                Assert.Equal(new[] { 0.0, 0, 0, 4, 4, 5 }, new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z });
                WaitFor(() => !BrowserMinimized());
            }
        }

        [Fact]
        public void PickPointPutsTheBottomCentreOnThePointWhileTheBrowserIsMinimized()
        {
            using (new Session())
            {
                var browser = OpenBrowser();
                Navigate(browser, Models + "/chair.skp");
                Answer("Downloaded file ready", "Pick point");
                var minimized = false;
                // The callback runs on the prompt's thread before OK is clicked. It records
                // whether the browser is minimized while the prompt is open, and types the point
                // into the prompt's first text box.
                Answer("Get point", "OK", prompt =>
                {
                    minimized = BrowserMinimized();
                    Find<TextBox>(prompt)[0].Text = "10, 20, 30";
                });
                Assert.True(minimized);
                WaitFor(() => History.Contains("Imported: chair.skp"));
                var box = Imported();
                // The horizontal centre and the lowest Z must land on the point. With the 4 by 4
                // by 5 box of the origin test, the model would span from (8, 20-2, 30) to (12, 22,
                // 35).
                Assert.Equal(new[] { 10.0, 20, 30 }, new[] { box.Center.X, box.Center.Y, box.Min.Z });
                WaitFor(() => !BrowserMinimized());
            }
        }

        [Fact]
        public void CancelInTheDialogOrAtThePointPromptImportsNothingAndIsNotOfferedAgain()
        {
            using (new Session())
            {
                var browser = OpenBrowser();
                Navigate(browser, Models + "/chair.skp");
                // The first offer is cancelled in the dialog and the second at the point prompt,
                // so both cancel paths are covered by the same checks below.
                Answer("Downloaded file ready", "Cancel");
                Navigate(browser, Models + "/chair.skp");
                Answer("Downloaded file ready", "Pick point");
                Answer("Get point", "Cancel");
                WaitFor(() => !BrowserMinimized());
                Assert.True(NoneShows("Downloaded file ready"));
                Assert.Empty(OnUi(() => Doc.Objects.GetObjectList(ObjectType.AnyObject)));
            }
        }

        [Fact]
        public void ATakenLayerNameGetsTheNextNumberAndAnEmptyFileImportsNothing()
        {
            using (new Session())
            {
                // Taking "chair" and "chair 01" forces the import onto "chair 02". The sum only
                // gives OnUi a value to return.
                OnUi(() => Doc.Layers.Add("chair", System.Drawing.Color.Black) + Doc.Layers.Add("chair 01", System.Drawing.Color.Black));
                var browser = OpenBrowser();
                Navigate(browser, Models + "/chair.skp");
                Answer("Downloaded file ready", "Origin");
                WaitFor(() => History.Contains("Imported: chair.skp"));
                Assert.True(Layer("chair 02::seat") > 0);

                // A fresh temp folder keeps the file name free. The file is opened by its file
                // URI, so it comes in through the same download path as a web file.
                string empty = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, "empty.skp");
                File.WriteAllText(empty, "");
                Navigate(browser, new Uri(empty).AbsoluteUri);
                Answer("Downloaded file ready", "Origin");
                WaitFor(() => History.Contains("No objects imported."));
                // An empty file creates no layer for itself.
                Assert.Equal(-1, Layer("empty"));
                WaitFor(() => !BrowserMinimized());
            }
        }
    }
}
