/*
 * Tests for importing materials from SKM packages. Helper methods build small PNG images and SKM
 * zip packages in a temporary folder, then hand a package to MaterialHandler.ProcessSkm on the
 * host thread. The test thread answers the dialogs that the import raises, then checks the
 * document's materials, texture paths, layers and command history. The cutout test calls
 * MaterialTransparentHandler directly and reads the mask pixels back from disk.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Xunit;
using static InstantSKP.Tests.Session;

namespace InstantSKP.Tests
{
    public class MaterialTests
    {
        /// <summary>
        /// Created once for the class, in a new folder named by a GUID with no hyphens, so
        /// generated files from different runs never share a folder.
        /// </summary>
        private static readonly string Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        private static string Png(Color first, Color second)
        {
            string path = Path.Combine(Temp, Guid.NewGuid().ToString("N") + ".png");
            // The image is 2×1 pixels, with the first colour at x 0 and the second at x 1. The
            // 32bpp ARGB format keeps alpha, so Color.Transparent stays transparent for the cutout
            // test.
            using (var bmp = new Bitmap(2, 1, PixelFormat.Format32bppArgb))
            {
                bmp.SetPixel(0, 0, first);
                bmp.SetPixel(1, 0, second);
                bmp.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>An SKM package: document.xml with these material elements, and the given entries.</summary>
        private static string Skm(string materials, params string[] entries)
        {
            string path = Path.Combine(Temp, Guid.NewGuid().ToString("N") + ".skm");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Passing null leaves out document.xml entirely, which the error test relies on.
                // The m prefix declared here is the namespace that the m:material fragments passed
                // in use.
                if (materials != null)
                    using (var writer = new StreamWriter(zip.CreateEntry("document.xml").Open()))
                        writer.Write("<doc xmlns:m=\"http://sketchup.google.com/schemas/sketchup/1.0/material\">" + materials + "</doc>");
                // Every entry is the same Peru-coloured image. Entry names may contain folders, as
                // in "maps/wood_0001.png".
                foreach (var entry in entries)
                    zip.CreateEntryFromFile(Png(Color.Peru, Color.Peru), entry);
            }
            return path;
        }

        /// <summary>
        /// BeginInvoke only queues the import and returns, so the test thread stays free to answer
        /// the dialogs the import opens. With the default ConvertChoice.No, the import asks about
        /// each material, as the per-material test shows.
        /// </summary>
        private static void Process(string skm, ConvertChoice choice = ConvertChoice.No) =>
            Host.Current.BeginInvoke((Action)(() => MaterialHandler.ProcessSkm(skm, Downloads, choice)));

        /// <summary>
        /// Reads the material table on the UI thread and copies entries 0 to Count-1 into an array.
        /// </summary>
        private static Material[] Materials() => OnUi(() => Enumerable.Range(0, Doc.Materials.Count).Select(i => Doc.Materials[i]).ToArray());

        /// <summary>
        /// The bitmap is disposed straight away so the file is not held open, because the cutout
        /// test writes the same mask path twice.
        /// </summary>
        private static Color Pixel(string png, int x) { using (var bmp = new Bitmap(png)) return bmp.GetPixel(x, 0); }

        [Fact]
        public void ImportMaterialAddsTheMaterialWithItsTexturesAndALayerThatRendersWithIt()
        {
            using (new Session())
            {
                Navigate(OpenBrowser(), Models + "/oak%20grille.skm");
                Answer("Import SKM materials", "Import material");
                Assert.Equal("Material conversion completed.", Answer("InstantSKP", "OK"));
                Assert.Contains("Material conversion completed successfully. Imported materials: 1", History);
                var oak = Assert.Single(Materials());
                Assert.Equal("Oak Grille", oak.Name);
                // Colours are compared as ARGB integers because Color equality also compares
                // named-colour state.
                Assert.Equal(Color.FromArgb(150, 100, 50).ToArgb(), oak.DiffuseColor.ToArgb());
                Assert.Equal(0.25, oak.Transparency, 3);
                Assert.Equal(0.6, oak.RoughnessFactor, 3);
                Assert.Equal(Path.Combine(Downloads, "Oak Grille", "oak_grille.png"), oak.Textures["Bitmap"]);
                // No other map is declared, so the albedo is the only texture.
                Assert.Equal(new[] { "Bitmap" }, oak.Textures.Keys);
                var layer = OnUi(() => Doc.Layers[Doc.Layers.FindByFullPath("material - Oak Grille", -1)]);
                // Index 0 is the oak material, the only one in the table according to the Single
                // check above.
                Assert.Equal(0, layer.RenderMaterialIndex);
                Assert.Equal(MaterialSource.Layer, layer.RenderMaterialSource);
            }
        }

        [Fact]
        public void ImportWithTransparencySetsTheAlphaMaskAsACutoutOpacityTexture()
        {
            using (new Session())
            {
                Navigate(OpenBrowser(), Models + "/oak%20grille.skm");
                Answer("Import SKM materials", "Import with transparency");
                Answer("InstantSKP", "OK");
                var oak = Assert.Single(Materials());
                string mask = Path.Combine(Downloads, "Oak Grille", "oak_grille_alpha.png");
                Assert.Equal(mask, oak.Textures["Opacity"]);
                Assert.Equal(OpacityMode.Cutout, oak.OpacityMode);
                Assert.Equal(Color.White.ToArgb(), Pixel(mask, 0).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), Pixel(mask, 3).ToArgb());
            }
        }

        [Fact]
        public void CutoutMaskComesFromAlphaWhenTheImageHasItAndFromBrightnessOtherwise()
        {
            string mask = Path.Combine(Temp, "mask.png");
            // The first pixel is transparent and the second is opaque red. Because the image has
            // alpha, the mask follows alpha: black where transparent, white where opaque.
            MaterialTransparentHandler.CreateCutoutFromAlbedo(Png(Color.Transparent, Color.Red), mask);
            Assert.Equal(new[] { Color.Black.ToArgb(), Color.White.ToArgb() }, new[] { Pixel(mask, 0).ToArgb(), Pixel(mask, 1).ToArgb() });
            // Both pixels are opaque, so the mask falls back to brightness: white stays white and
            // black stays black.
            MaterialTransparentHandler.CreateCutoutFromAlbedo(Png(Color.White, Color.Black), mask);
            Assert.Equal(new[] { Color.White.ToArgb(), Color.Black.ToArgb() }, new[] { Pixel(mask, 0).ToArgb(), Pixel(mask, 1).ToArgb() });
        }

        [Fact]
        public void ConversionErrorsAreReported()
        {
            using (new Session())
            {
                string notZip = Path.Combine(Temp, "plain.skm");
                File.WriteAllText(notZip, "not a zip");
                Process(notZip, ConvertChoice.Yes);
                Assert.StartsWith("Material conversion failed: ", Answer("InstantSKP", "OK"));
                // The package has a texture entry but no document.xml.
                Process(Skm(null, "wood.png"), ConvertChoice.Yes);
                Assert.Contains("no document.xml", Answer("InstantSKP", "OK"));
                Assert.Empty(Materials());

                // A file where the material's folder goes: its texture cannot be copied.
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Downloads).FullName, "Wood"), "");
                // The copy into the Wood folder fails, yet the material is still counted as
                // imported. The history reports completion with errors and quotes the first error.
                Process(Skm("<m:material name=\"Wood\" textureFilename=\"wood.png\"/>", "wood.png"), ConvertChoice.Yes);
                WaitFor(() => History.Contains("Material conversion completed with errors. Imported materials: 1"));
                Assert.Contains("First error: Failed to copy texture", History);
                Assert.Contains("choose a different material." + Environment.NewLine, History);
            }
        }

        [Fact]
        public void WithNoChoiceEachMaterialIsAskedForAndCancelSkipsIt()
        {
            using (new Session())
            {
                // Wood is accepted and Stone is cancelled, so only one material reaches the
                // document.
                Process(Skm("<m:material name=\"Wood\" textureFilename=\"wood.png\"/><m:material name=\"Stone\" textureFilename=\"stone.png\"/>", "wood.png", "stone.png"));
                Assert.Contains("'Wood'", Answer("Import material", "Import material"));
                Assert.Contains("'Stone'", Answer("Import material", "Cancel"));
                WaitFor(() => History.Contains("Imported materials: 1"));
                Assert.Equal(new[] { "Wood" }, Materials().Select(m => m.Name));
            }
        }

        [Fact]
        public void ATextureIsFoundInAnotherFolderOrWithANumericSuffix()
        {
            using (new Session())
            {
                // The declared wood.png exists only as maps/wood_0001.png, which is in a subfolder
                // and carries a suffix. The declared stone_0002.png exists only as stone.png,
                // without the suffix. Both must still be found.
                Process(Skm("<m:material name=\"Wood\" textureFilename=\"wood.png\"/><m:material name=\"Stone\" textureFilename=\"stone_0002.png\"/>", "maps/wood_0001.png", "stone.png"), ConvertChoice.Yes);
                WaitFor(() => History.Contains("Imported materials: 2"));
                Assert.Equal(new[] { "wood_0001.png", "stone.png" }, Materials().Select(m => Path.GetFileName(m.Textures["Bitmap"])));
                // The copied texture keeps the file name it was found under, inside the material's
                // own folder.
                Assert.True(File.Exists(Path.Combine(Downloads, "Wood", "wood_0001.png")));
            }
        }
    }
}
