/*
 * Unpacks a material package (a zip archive under another extension) into a private temp folder
 * and reads its XML description. Each material element becomes a Rhino material with its textures
 * copied out, is added to the active document and gets a new layer of its own. ProcessSkm drives
 * the flow: FindFileInTemp maps texture names from the XML onto extracted files, the parse helpers
 * read values with defaults, and the reflection helpers try several member names so texture and
 * enum slots are set only where Material has them. Per material, the import mode comes from the
 * global choice or a three-option dialog, and two pixel-sampling tests decide whether an image
 * also becomes an opacity mask. Errors go into one list, shared with the UI-thread callbacks and
 * summarized on the command line at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Rhino;
using Rhino.DocObjects;
using System.IO.Compression;
using System.Xml.Linq;

namespace InstantSKP
{
    /// <summary>
    /// Holds no fields, so each call keeps its state in locals and in its own uniquely named temp
    /// folder.
    /// </summary>
    public static class MaterialHandler
    {
        /// <summary>
        /// Failures inside one material are caught and recorded, so one bad material does not stop
        /// the rest. With globalChoice WithTransparency every textured material is imported with a
        /// cutout mask, with Yes every one is imported in standard mode, and any other value asks
        /// per material. Materials with no texture file found are never prompted.
        /// </summary>
        public static void ProcessSkm(string skmPath, string targetFolder, ConvertChoice globalChoice = ConvertChoice.No)
        {
            // A missing package returns silently: nothing is created and nothing is written to the
            // command line.
            if (!File.Exists(skmPath)) return;
            bool autoWithTransparency = (globalChoice == ConvertChoice.WithTransparency);
            bool autoYes = (globalChoice == ConvertChoice.Yes);

            var errors = new List<string>();
            int createdMaterials = 0;
            int skipped = 0;

            try
            {
                // A failure here is ignored; an unusable target folder shows up later as
                // per-material copy errors.
                Directory.CreateDirectory(targetFolder);
            }
            catch { }

            // Work in temp folder
            string tempDir = Path.Combine(Path.GetTempPath(), "InstantSKP_SKM", Path.GetFileNameWithoutExtension(skmPath) + "_" + Guid.NewGuid().ToString("N"));
            // The GUID suffix keeps repeated imports of the same package from sharing a folder.
            // This step and the copy below are not guarded, so their exceptions reach the caller.
            Directory.CreateDirectory(tempDir);
            string localCopy = Path.Combine(tempDir, Path.GetFileName(skmPath));
            // Working on a copy leaves the source package untouched when the copy is renamed to
            // .zip below.
            File.Copy(skmPath, localCopy, overwrite: true);

            string asZip = Path.ChangeExtension(localCopy, ".zip");
            try
            {
                if (File.Exists(asZip))
                {
                    try { File.Delete(asZip); } catch { }
                }
                // If the move fails, a copy is tried instead; if both fail, the extraction step
                // below fails and reports it.
                File.Move(localCopy, asZip);
            }
            catch
            {
                try { File.Copy(localCopy, asZip, true); } catch { }
            }

            try
            {
                // Entries are extracted next to the .zip itself, which is why the name search
                // later skips .zip, .skm and .xml files.
                ZipFile.ExtractToDirectory(asZip, tempDir);
            }
            catch (Exception ex)
            {
                // The message is recorded and shown, and the temp folder is removed before
                // returning, so no material is imported.
                errors.Add("Extraction failed: " + ex.Message);
                try
                {
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        MessageBox.Show($"Material conversion failed: {ex.Message}\n\nPlease try again or import materials manually.", "InstantSKP", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                }
                catch { }
                try { Directory.Delete(tempDir, true); } catch { }
                return;
            }

            // Find document.xml (recursive)
            var xmlFiles = Directory.GetFiles(tempDir, "*.xml", SearchOption.AllDirectories);
            // Prefers the first XML whose file name contains "document" in any case, e.g.
            // "Document.xml" in a subfolder, and otherwise takes any XML found; the order is that
            // of Directory.GetFiles.
            string docXml = xmlFiles.FirstOrDefault(f => Path.GetFileName(f).IndexOf("document", StringComparison.OrdinalIgnoreCase) >= 0) ?? xmlFiles.FirstOrDefault();
            if (docXml == null)
            {
                // Extraction produced no XML at all; as with a failed extraction, this reports,
                // cleans up and imports nothing.
                errors.Add("No document.xml found in SKM archive.");
                try
                {
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        MessageBox.Show($"Material conversion failed: no document.xml found inside the SKM archive.\n\nPlease try again or extract textures manually.", "InstantSKP", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                }
                catch { }
                try { Directory.Delete(tempDir, true); } catch { }
                return;
            }

            // Load errors are not caught here and reach the caller, leaving the temp folder in
            // place.
            var doc = XDocument.Load(docXml);
            // Material elements and their image, texture and pbrMR children must all be in this
            // namespace to be found.
            XNamespace ns = "http://sketchup.google.com/schemas/sketchup/1.0/material";

            // Each iteration has its own try, so an exception skips only the rest of that material
            // and is recorded as a processing failure.
            foreach (var matEl in doc.Descendants(ns + "material"))
            {
                try
                {
                    // A missing name becomes "skp_material", but a name of only spaces stays
                    // empty; the folder and layer names cope with that below.
                    string name = ((string)matEl.Attribute("name"))?.Trim() ?? "skp_material";
                    // Missing or non-integer channels fall back to 200, so a material with no
                    // color attributes gets (200,200,200).
                    int colorR = ParseIntAttribute(matEl, "colorRed", 200);
                    int colorG = ParseIntAttribute(matEl, "colorGreen", 200);
                    int colorB = ParseIntAttribute(matEl, "colorBlue", 200);
                    // trans is applied only when useTrans is exactly 1 and the material has no
                    // metallic concept.
                    double trans = ParseDoubleAttribute(matEl, "trans", 0.0);
                    int useTrans = ParseIntAttribute(matEl, "useTrans", 0);
                    string texFilename = (string)matEl.Attribute("textureFilename");

                    // The material's own textureFilename attribute wins over the one on its
                    // texture child.
                    if (string.IsNullOrEmpty(texFilename))
                    {
                        var textureEl = matEl.Element(ns + "texture");
                        if (textureEl != null) texFilename = (string)textureEl.Attribute("textureFilename");
                    }

                    // Locate linked image names
                    var wantedImageNames = new List<string>();
                    // Collection order matters: image elements in document order, then the texture
                    // file, then the PBR maps. The first of these found on disk becomes the
                    // albedo.
                    foreach (var im in matEl.Descendants(ns + "image"))
                    {
                        // Takes the first non-null attribute among path, file_name and fileName.
                        string p = (string)im.Attribute("path") ?? (string)im.Attribute("file_name") ?? (string)im.Attribute("fileName");
                        if (!string.IsNullOrEmpty(p)) wantedImageNames.Add(p);
                    }
                    if (!string.IsNullOrEmpty(texFilename))
                    {
                        wantedImageNames.Add(texFilename);
                    }

                    // pbrMR block
                    var pbr = matEl.Element(ns + "pbrMR");
                    string normalTex = null;
                    string occlusionTex = null;
                    string roughnessTex = null;
                    // metallic texture support (some exports include a <metalnessTexture> element)
                    string metallicTex = null;
                    // NaN marks a factor as not given, so a factor is written later only when the
                    // XML held a parseable number.
                    double roughnessFactor = double.NaN;
                    double metallicFactor = double.NaN;
                    if (pbr != null)
                    {
                        roughnessFactor = ParseDoubleElement(pbr, "roughnessFactor", double.NaN);
                        metallicFactor = ParseDoubleElement(pbr, "metallicFactor", double.NaN);

                        // Children are classified by lowercase local name, with the first branch
                        // that matches winning. E.g. "metallicRoughnessTexture" contains
                        // "roughness" but not "normal", "occlusion" or "ao", so it lands in
                        // roughnessTex, not metallicTex. The factor elements also enter this chain
                        // but are ignored unless they carry a file_name or path attribute. A later
                        // child of one kind replaces an earlier one.
                        foreach (var child in pbr.Elements())
                        {
                            string cn = child.Name.LocalName.ToLowerInvariant();
                            if (cn.Contains("normal"))
                            {
                                string p = (string)child.Attribute("file_name") ?? (string)child.Attribute("path");
                                if (!string.IsNullOrEmpty(p)) normalTex = p;
                            }
                            else if (cn.Contains("occlusion") || cn.Contains("ao"))
                            {
                                string p = (string)child.Attribute("file_name") ?? (string)child.Attribute("path");
                                if (!string.IsNullOrEmpty(p)) occlusionTex = p;
                            }
                            else if (cn.Contains("roughness"))
                            {
                                string p = (string)child.Attribute("file_name") ?? (string)child.Attribute("path");
                                if (!string.IsNullOrEmpty(p)) roughnessTex = p;
                            }
                            else if (cn.Contains("metal"))
                            {
                                string p = (string)child.Attribute("file_name") ?? (string)child.Attribute("path");
                                if (!string.IsNullOrEmpty(p)) metallicTex = p;
                            }
                        }

                        // Add to wanted lists so we copy them too
                        if (!string.IsNullOrEmpty(normalTex)) wantedImageNames.Add(normalTex);
                        if (!string.IsNullOrEmpty(occlusionTex)) wantedImageNames.Add(occlusionTex);
                        if (!string.IsNullOrEmpty(roughnessTex)) wantedImageNames.Add(roughnessTex);
                        if (!string.IsNullOrEmpty(metallicTex)) wantedImageNames.Add(metallicTex);
                    }

                    // Resolve actual names from extracted files
                    var copiedFiles = new List<string>();
                    // Names with no match among the extracted files are dropped, so a material
                    // whose first image is missing gets its next found image as albedo.
                    foreach (var requested in wantedImageNames)
                    {
                        var found = FindFileInTemp(tempDir, requested);
                        if (found != null) copiedFiles.Add(found);
                    }

                    // Determine whether the material declares metallic behavior (texture or positive factor)
                    bool hasMetallicConcept = false;
                    try
                    {
                        // && binds tighter than ||, so a metallic texture alone sets the flag,
                        // while a factor alone must be a number above 0. metallicFactor 0 or NaN
                        // with no texture leaves the flag false.
                        if (!string.IsNullOrEmpty(metallicTex) || !double.IsNaN(metallicFactor) && metallicFactor > 0.0)
                        {
                            hasMetallicConcept = true;
                        }
                    }
                    catch { }

                    // Create a dedicated subfolder for this material and copy textures there
                    string safeName = "material";
                    try
                    {
                        string trimmed = (name ?? "material").Trim();
                        if (string.IsNullOrEmpty(trimmed)) trimmed = "material";
                        // Invalid file-name characters act as separators: "Brick/Red:01" splits
                        // into Brick, Red and 01 and becomes "Brick_Red_01". Materials whose names
                        // reduce to the same text share one folder, and same-named files in it
                        // overwrite each other.
                        string[] parts = trimmed.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries);
                        safeName = parts.Length == 0 ? "material" : string.Join("_", parts).Trim();
                        if (string.IsNullOrEmpty(safeName)) safeName = "material";
                    }
                    catch { safeName = "material"; }
                    string materialFolder = Path.Combine(targetFolder, safeName);
                    try
                    {
                        Directory.CreateDirectory(materialFolder);
                    }
                    catch { }

                    // Copy all discovered files into the material folder
                    var copiedLocalPaths = new List<string>();
                    // Distinct drops repeat matches, e.g. two requested names that resolved to one
                    // extracted file. It keeps first-appearance order, so entry 0 stays the
                    // albedo.
                    foreach (var src in copiedFiles.Distinct())
                    {
                        try
                        {
                            // Only the file name is kept, so sources with one name in different
                            // archive folders land on the same path and the later copy overwrites
                            // the earlier.
                            string destPath = Path.Combine(materialFolder, Path.GetFileName(src));
                            File.Copy(src, destPath, overwrite: true);
                            copiedLocalPaths.Add(destPath);
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"Failed to copy texture {src} : {ex.Message}");
                        }
                    }

                    // The material is built outside the document and is added on the UI thread
                    // only after all settings are made.
                    var mat = new Material { Name = name };
                    // Only set diffuse color; alpha/perforation handling happens below
                    try { mat.DiffuseColor = Color.FromArgb(ClampColor(colorR), ClampColor(colorG), ClampColor(colorB)); } catch { }

                    // Only set transparency intentionally for non-metallic materials
                    try { if (!hasMetallicConcept && useTrans == 1) mat.Transparency = (float)trans; } catch { }

                    // Assign first image as diffuse/albedo
                    if (copiedLocalPaths.Count > 0)
                    {
                        try
                        {
                            // Entry 0 of the copied list becomes the diffuse bitmap; a failure is
                            // recorded, but the material is still imported.
                            mat.SetBitmapTexture(copiedLocalPaths[0]);
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"SetBitmapTexture failed for {name} : {ex.Message}");
                        }
                    }

                    // Ask how to import this material unless a global choice was given:
                    // 0 = standard import, 1 = with transparency (perforated), -1 = skip
                    int chosen = 0;
                    try
                    {
                        // With no copied texture there is nothing to mask, so chosen stays 0 and
                        // no dialog appears.
                        if (copiedLocalPaths.Count > 0)
                        {
                            if (autoWithTransparency)
                            {
                                chosen = 1;
                            }
                            else if (autoYes)
                            {
                                chosen = 0;
                            }
                            else
                            {
                                // The owner is the first open form whose type name contains
                                // "BrowserForm", else the active form, else the first open form;
                                // if none is found the dialog has no owner.
                                IWin32Window owner = null;
                                try
                                {
                                    var openForms = Application.OpenForms.Cast<Form>().ToList();
                                    var browser = openForms.FirstOrDefault(f => f.GetType().Name.IndexOf("BrowserForm", StringComparison.OrdinalIgnoreCase) >= 0);
                                    if (browser != null) owner = browser;
                                    else if (Form.ActiveForm != null) owner = Form.ActiveForm;
                                    else if (openForms.Count > 0) owner = openForms[0];
                                }
                                catch { }

                                string prompt = "Import options for material '" + name + "':\n\nChoose how to import this material:\n\nImport material = standard import\nImport material with transparency = treat as perforated (create alpha mask)\nCancel = skip this material";
                                try
                                {
                                    // If the dialog throws, chosen stays 0 and the material is
                                    // imported in standard mode.
                                    chosen = DialogHelpers.ShowThreeOptionDialog("Import material", prompt, owner, "Import material", "Import material with transparency", "Cancel");
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }

                    if (chosen == -1)
                    {
                        // Skipped materials are counted, but their textures have already been
                        // copied into the target folder.
                        skipped++;
                        continue;
                    }

                    // If user chose "with transparency", create a cutout/alpha mask from the albedo and assign it.
                    if (chosen == 1 && copiedLocalPaths.Count > 0)
                    {
                        try
                        {
                            string albedoPath = copiedLocalPaths[0];
                            // E.g. albedo "wood.jpg" yields the mask "wood_alpha.png" in the same
                            // material folder.
                            string alphaName = Path.GetFileNameWithoutExtension(albedoPath) + "_alpha.png";
                            string alphaOutPath = Path.Combine(materialFolder, alphaName);
                            // The cutout file is written next to the albedo as "<albedo
                            // name>_alpha.png" and overwrites any earlier one. 0.9f is passed
                            // through to the cutout helper unchanged. Null means that it was not
                            // written: the failure is reported and nothing is assigned.
                            if (MaterialTransparentHandler.CreateCutoutFromAlbedo(albedoPath, alphaOutPath, 0.9f) == null)
                                throw new IOException("the alpha mask could not be written to " + alphaOutPath);
                            try
                            {
                                // A one-item list is passed, so the mask path itself is the
                                // candidate; the names are tried in order until one exists on
                                // Material.
                                TryAssignTexture(mat, new List<string> { alphaOutPath }, Path.GetFileName(alphaOutPath), "SetOpacityTexture", "OpacityTexture", "SetAlphaTexture", "AlphaMask", "SetOpacityMask", "OpacityMask", "SetTransparencyTexture", "TransparencyTexture", "TranspTexture", "SetTranspTexture");
                            }
                            catch (Exception ex)
                            {
                                errors.Add($"Failed to assign alpha cutout to material {name} : {ex.Message}");
                            }

                            // Attempt to set any Perforated/Cutout enum on the material so Rhino uses the alpha.
                            try
                            {
                                string[] desiredEnumSubstrings = new[] { "Cutout", "Cut", "Mask", "AlphaCutout", "CutoutMask", "Cutoff" };
                                string[] candidateEnumProps = new[] { "OpacityMode", "OpacitySource", "AlphaSource", "TransparencyMode", "TransparencySource", "AlphaMode" };
                                // Only the first writable enum property with a matching value name
                                // is set; if none matches, the material is left as it is.
                                TrySetEnumProperty(mat, candidateEnumProps, desiredEnumSubstrings);
                            }
                            catch { }
                        }
                        catch (Exception ex)
                        {
                            // Catches every failure in mask creation, including the IOException
                            // thrown above when no mask was written.
                            errors.Add($"CreateCutoutFromAlbedo failed for {name} : {ex.Message}");
                        }
                    }

                    // Decide whether to treat textures as alpha/perforation masks via pixel analysis
                    bool assignedAlphaFromAnalysis = false;
                    string candidateAlphaPath = null;
                    // This analysis runs whichever mode was chosen, so a standard import can still
                    // gain an opacity texture.
                    try
                    {
                        // If metallic concept present, analyze the metallic/specular image for black regions (keep holes)
                        if (hasMetallicConcept && !string.IsNullOrEmpty(metallicTex))
                        {
                            string metalPath = Path.Combine(materialFolder, Path.GetFileName(metallicTex));
                            // The metallic file may have been resolved under a different name by
                            // the fuzzy search. So the direct path is checked first, then a
                            // case-insensitive file-name match among the copies.
                            if (!File.Exists(metalPath)) metalPath = copiedLocalPaths.FirstOrDefault(p => Path.GetFileName(p).Equals(Path.GetFileName(metallicTex), StringComparison.OrdinalIgnoreCase));
                            // Flagged when at least 40% of the sampled pixels have a luma of 16 or
                            // less; the metallic image itself then serves as the mask.
                            if (metalPath != null && File.Exists(metalPath) && AnalyzeImageForBlackRegions(metalPath, 0.40, 16))
                            {
                                assignedAlphaFromAnalysis = true;
                                candidateAlphaPath = metalPath;
                            }
                        }

                        // If metallic didn't flag perforation, analyze albedo for bright regions (holes)
                        if (!assignedAlphaFromAnalysis && copiedLocalPaths.Count > 0)
                        {
                            string albedoPath = copiedLocalPaths[0];
                            // Flagged when at least 40% of the sampled pixels have all three
                            // channels at 240 or more; the albedo itself then serves as the mask.
                            if (albedoPath != null && File.Exists(albedoPath) && AnalyzeImageForWhiteRegions(albedoPath, 0.40, 240))
                            {
                                assignedAlphaFromAnalysis = true;
                                candidateAlphaPath = albedoPath;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Perforation analysis failed for {name} : {ex.Message}");
                    }

                    // If we decided to treat as perforated, attempt to set alpha/opacity texture
                    if (assignedAlphaFromAnalysis && !string.IsNullOrEmpty(candidateAlphaPath))
                    {
                        try
                        {
                            // These names are the first six the cutout step tried, so after a
                            // cutout this writes through the same member.
                            TryAssignTexture(mat, new List<string> { candidateAlphaPath }, Path.GetFileName(candidateAlphaPath), "SetOpacityTexture", "OpacityTexture", "SetAlphaTexture", "AlphaMask", "SetOpacityMask", "OpacityMask");
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"Failed to assign detected alpha mask for {name} : {ex.Message}");
                        }
                    }

                    // Assign normal, occlusion, roughness by filename (best-effort)
                    TryAssignTexture(mat, copiedLocalPaths, normalTex, "SetBumpTexture", "BumpTexture", "NormalMap");
                    TryAssignTexture(mat, copiedLocalPaths, occlusionTex, "SetOcclusionTexture", "OcclusionTexture", "AOTexture");
                    TryAssignTexture(mat, copiedLocalPaths, roughnessTex, "SetRoughnessTexture", "RoughnessTexture", "GlossTexture");

                    // Assign metallic texture if present (best-effort)
                    TryAssignTexture(mat, copiedLocalPaths, metallicTex, "SetMetallicTexture", "MetallicTexture", "MetalnessTexture");

                    // Set numeric factors if they have properties
                    if (!double.IsNaN(roughnessFactor)) TrySetNumericProperty(mat, "RoughnessFactor", roughnessFactor);
                    if (!double.IsNaN(metallicFactor)) TrySetNumericProperty(mat, "MetallicFactor", metallicFactor);

                    // Commits the edits made to the material before it is handed to the document's
                    // material table.
                    mat.CommitChanges();

                    // Add to document (UI thread) and create a layer assigned to this material
                    int index = -1;
                    // Document tables are touched only inside UI-thread callbacks. Exceptions
                    // inside a callback are recorded there; those raised while dispatching are
                    // caught here.
                    try
                    {
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            try
                            {
                                var doc_ = Rhino.RhinoDoc.ActiveDoc;
                                if (doc_ != null)
                                {
                                    // Add returns the new table index, which the layer step
                                    // reuses; index stays -1 when no document is active.
                                    index = doc_.Materials.Add(mat);
                                }
                            }
                            catch (Exception exAdd)
                            {
                                errors.Add($"Failed to add material {name} to document: {exAdd.Message}");
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"InvokeOnUiThread failed while adding material {name} : {ex.Message}");
                    }

                    // createdMaterials counts only materials that received an index, and it is the
                    // number reported at the end.
                    if (index >= 0) createdMaterials++;
                    else errors.Add($"Failed to add material {name} to document (index={index})");

                    try
                    {
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            try
                            {
                                var doc_ = Rhino.RhinoDoc.ActiveDoc;
                                // The layer step runs only for a material that was added to the
                                // document.
                                if (doc_ != null && index >= 0)
                                {
                                    string baseLayerName = ("material - " + name).Trim();
                                    string layerName = baseLayerName;
                                    int suffix = 1;
                                    // Picks the first free full path: "material - Oak", then
                                    // "material - Oak 01", "material - Oak 02" and so on, with two
                                    // digits from 1.
                                    while (doc_.Layers.FindByFullPath(layerName, -1) >= 0)
                                    {
                                        layerName = baseLayerName + " " + suffix.ToString("D2");
                                        suffix++;
                                    }
                                    // New layers are white; the material link is set by reflection
                                    // below, so the code runs whether or not those properties
                                    // exist.
                                    int layerIndex = doc_.Layers.Add(layerName, System.Drawing.Color.White);
                                    if (layerIndex >= 0)
                                    {
                                        var layer = doc_.Layers[layerIndex];
                                        try
                                        {
                                            var layerType = layer.GetType();
                                            // The index is set only if the layer type exposes this
                                            // property as writable; otherwise the layer gets no
                                            // material link.
                                            var renderIndexProp = layerType.GetProperty("RenderMaterialIndex");
                                            if (renderIndexProp != null && renderIndexProp.CanWrite)
                                            {
                                                renderIndexProp.SetValue(layer, index);
                                            }

                                            // RenderMaterialSource is tried first, then
                                            // MaterialSource.
                                            var sourceProp = layerType.GetProperty("RenderMaterialSource") ?? layerType.GetProperty("MaterialSource");
                                            if (sourceProp != null && sourceProp.CanWrite)
                                            {
                                                var sourceType = sourceProp.PropertyType;
                                                try
                                                {
                                                    var enumNames = Enum.GetNames(sourceType);
                                                    // Takes the first value name containing "Layer" in
                                                    // any case, else the first name returned by
                                                    // Enum.GetNames.
                                                    string desired = enumNames.FirstOrDefault(n => n.IndexOf("Layer", StringComparison.OrdinalIgnoreCase) >= 0) ?? enumNames.FirstOrDefault();
                                                    if (desired != null)
                                                    {
                                                        var enumValue = Enum.Parse(sourceType, desired);
                                                        sourceProp.SetValue(layer, enumValue);
                                                    }
                                                }
                                                catch { }
                                            }

                                            // Writes the changed layer back into the table with
                                            // the quiet flag set, then redraws the views.
                                            doc_.Layers.Modify(layer, layerIndex, true);
                                            doc_.Views.Redraw();
                                        }
                                        catch (Exception exLayerAssign)
                                        {
                                            errors.Add($"Failed to assign material {name} to layer {layerName} : {exLayerAssign.Message}");
                                        }
                                    }
                                    else
                                    {
                                        errors.Add($"Failed to create layer '{layerName}' for material {name}");
                                    }
                                }
                            }
                            catch (Exception exCreateLayer)
                            {
                                errors.Add($"Layer creation failed for material {name} : {exCreateLayer.Message}");
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"InvokeOnUiThread for create layer failed for {name} : {ex.Message}");
                    }

                }
                catch (Exception exMat)
                {
                    // A material that fails here is counted neither as created nor as skipped.
                    errors.Add($"Material processing failed: {exMat.Message}");
                }
            }

            // The textures were copied out of the temporary folder, so it is no longer needed.
            try { Directory.Delete(tempDir, true); } catch { }

            // Notify and bring UI to front
            try
            {
                // The summary runs on the UI thread because it touches open forms.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    System.Windows.Forms.Form browserForm = null;
                    try
                    {
                        var open = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList();
                        // Uses the same owner order as the dialog. Setting TopMost here and
                        // clearing it in finally lifts the form above other windows without
                        // leaving it pinned there.
                        browserForm = open.FirstOrDefault(f => f.GetType().Name.IndexOf("BrowserForm", StringComparison.OrdinalIgnoreCase) >= 0)
                                      ?? System.Windows.Forms.Form.ActiveForm
                                      ?? open.FirstOrDefault();
                        if (browserForm != null)
                        {
                            try { browserForm.Activate(); browserForm.BringToFront(); browserForm.TopMost = true; } catch { }
                        }
                    }
                    catch { browserForm = null; }

                    try
                    {
                        // Success means that no stage recorded an error, including texture copy
                        // and layer steps.
                        if (errors.Count == 0)
                        {
                            // No dialog is shown on success.
                            RhinoApp.WriteLine("Material conversion completed successfully. Imported materials: " + createdMaterials);
                        }
                        else
                        {
                            string msg = $"Material conversion completed with errors. Imported materials: {createdMaterials}\n\n";
                            // Only the first error is reported; the rest stay in the list.
                            msg += $"First error: {errors[0]}\n\nPlease try again, import materials manually, or choose a different material.";
                            RhinoApp.WriteLine(msg);
                        }
                    }
                    finally
                    {
                        try
                        {
                            if (browserForm != null)
                            {
                                browserForm.TopMost = false;
                                browserForm.BringToFront();
                            }
                        }
                        catch { }
                    }
                }));
            }
            catch { }
        }

        // Find a previously-extracted file inside temp folder that matches the requested name
        private static string FindFileInTemp(string tempFolder, string requestedName)
        {
            // Returns null for an empty name and for any exception, e.g. a name that
            // Directory.GetFiles rejects as a search pattern.
            if (string.IsNullOrEmpty(requestedName)) return null;
            try
            {
                // search recursively for exact filename
                var found = Directory.GetFiles(tempFolder, requestedName, SearchOption.AllDirectories).FirstOrDefault();
                if (found != null) return found;

                // fallback - search by file name part only
                string nameOnly = Path.GetFileName(requestedName);
                // Drops any folder part, e.g. "textures/brick.jpg" searches for "brick.jpg" in
                // every folder.
                found = Directory.GetFiles(tempFolder, nameOnly, SearchOption.AllDirectories).FirstOrDefault();
                if (found != null) return found;

                // try case-insensitive search across all files by comparing names without extension
                string requestedBase = Path.GetFileNameWithoutExtension(nameOnly).ToLowerInvariant();

                // also strip trailing numeric suffix like "_0001" from requested base
                string trimmedBase = System.Text.RegularExpressions.Regex.Replace(requestedBase, "_[0-9]+$", "");

                // Every extracted file but the package's own XML and the copy of the package is a
                // candidate. The first file in enumeration order that passes any test below is
                // returned.
                foreach (var f in Directory.GetFiles(tempFolder, "*", SearchOption.AllDirectories))
                {
                    // E.g. "Brick_0001.JPG" gives requestedBase "brick_0001" and trimmedBase
                    // "brick". Then "brick.png" matches by stem and "brick_normal.png" by prefix.
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext == ".xml" || ext == ".zip" || ext == ".skm") continue;
                    string candidateBase = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();

                    // exact or stem matches
                    if (candidateBase == requestedBase || candidateBase == trimmedBase) return f;

                    // substring or prefix matching on stems
                    if (candidateBase.StartsWith(requestedBase) || candidateBase.StartsWith(trimmedBase)) return f;
                    if (candidateBase.Contains(requestedBase) || candidateBase.Contains(trimmedBase)) return f;
                }
            }
            catch { }
            return null;
        }

        private static int ParseIntAttribute(XElement el, string name, int defaultValue)
        {
            try
            {
                var a = el.Attribute(name);
                if (a != null)
                {
                    // Uses the current culture and integer syntax only, so "200.0" falls back to
                    // the default.
                    if (int.TryParse((string)a, out var v)) return v;
                }
            }
            catch { }
            return defaultValue;
        }

        private static double ParseDoubleAttribute(XElement el, string name, double defaultValue)
        {
            try
            {
                var a = el.Attribute(name);
                if (a != null)
                {
                    // NumberStyles.Any with the invariant culture reads "0.5" as 0.5 and also
                    // accepts group separators, so "1,000" gives 1000.
                    if (double.TryParse((string)a, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v)) return v;
                }
            }
            catch { }
            return defaultValue;
        }

        private static double ParseDoubleElement(XElement parent, string name, double defaultValue)
        {
            try
            {
                // The child is looked up in the parent's namespace, so pbrMR children must share
                // it.
                var el = parent.Element(parent.Name.Namespace + name);
                if (el != null)
                {
                    if (double.TryParse(el.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v)) return v;
                }
            }
            catch { }
            return defaultValue;
        }

        private static int ClampColor(int v)
        {
            if (v < 0) return 0;
            if (v > 255) return 255;
            return v;
        }

        // Try to assign texture by trying different API names on Rhino.DocObjects.Material.
        // Uses reflection fallback so we don't require specific Rhino SDK method names to compile.
        private static void TryAssignTexture(Material mat, List<string> copiedFiles, string requestedName, params string[] methodOrPropNames)
        {
            // if no copied files or requestedName is null/empty => nothing to assign
            if (string.IsNullOrEmpty(requestedName) || (copiedFiles == null || copiedFiles.Count == 0)) return;

            // find candidate that matches requested filename
            string candidate = null;
            if (!string.IsNullOrEmpty(requestedName))
            {
                // The match compares file names only, ignoring case.
                candidate = copiedFiles.FirstOrDefault(p => Path.GetFileName(p).Equals(Path.GetFileName(requestedName), StringComparison.OrdinalIgnoreCase));
            }
            // fallback: use second copied texture (first is usually albedo), else the first
            if (candidate == null && copiedFiles.Count > 1) candidate = copiedFiles[1];
            if (candidate == null && copiedFiles.Count > 0) candidate = copiedFiles[0];

            if (candidate == null) return;

            // Try various names (some SDKs have SetBumpTexture(string) etc.)
            foreach (var name in methodOrPropNames)
            {
                try
                {
                    var mt = mat.GetType();
                    // Only a public method taking one string counts. The first method or writable
                    // property found ends the loop, even if later names also exist.
                    var m = mt.GetMethod(name, new Type[] { typeof(string) });
                    if (m != null)
                    {
                        m.Invoke(mat, new object[] { candidate });
                        break;
                    }
                    // A writable string property takes the path; a Bitmap property receives a new
                    // Bitmap loaded from the file.
                    var p = mt.GetProperty(name);
                    if (p != null && p.CanWrite)
                    {
                        // assign string or Bitmap if supported
                        if (p.PropertyType == typeof(string)) p.SetValue(mat, candidate);
                        else if (p.PropertyType == typeof(System.Drawing.Bitmap)) p.SetValue(mat, new System.Drawing.Bitmap(candidate));
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A failing name is logged and the next name is tried.
                    RhinoApp.WriteLine("MaterialHandler: TryAssignTexture failed for " + name + " : " + ex.Message);
                }
            }
        }

        // Set numeric properties via reflection if present (e.g., RoughnessFactor, MetallicFactor)
        private static void TrySetNumericProperty(Material mat, string propName, double value)
        {
            try
            {
                var p = mat.GetType().GetProperty(propName);
                if (p != null && p.CanWrite)
                {
                    var t = p.PropertyType;
                    if (t == typeof(double) || t == typeof(float))
                    {
                        // Convert.ChangeType narrows to float where needed, e.g. 0.35 becomes
                        // 0.35f.
                        p.SetValue(mat, Convert.ChangeType(value, t));
                    }
                }
            }
            catch { }
        }

        // Analyze a material PNG for significant black (dark) regions. Returns true when a threshold fraction
        // of pixels are considered dark (black). Conservative parameters: luminance <= 16 (0-255).
        private static bool AnalyzeImageForBlackRegions(string filePath, double fractionThreshold = 0.40, int darkThreshold = 16)
        {
            try
            {
                using (var bmp = new Bitmap(filePath))
                {
                    int w = bmp.Width;
                    int h = bmp.Height;
                    int maxDim = Math.Max(w, h);
                    // Samples one pixel per maxDim/300 in each direction, clamped to 1..16. So
                    // 1200x900 gives a stride of 4 and 300x225 = 67,500 samples, 600 px gives 2,
                    // and 9000 px gives 16.
                    int step = Math.Max(1, Math.Min(16, maxDim / 300));
                    long total = 0;
                    long darkCount = 0;

                    for (int y = 0; y < h; y += step)
                    {
                        for (int x = 0; x < w; x += step)
                        {
                            var c = bmp.GetPixel(x, y);
                            // Weighted luma with truncation: (10,20,30) gives 2.99+11.74+3.42 =
                            // 18.15, so 18, which is not counted as dark at the default of 16.
                            int lum = (int)(c.R * 0.299 + c.G * 0.587 + c.B * 0.114);
                            if (lum <= darkThreshold) darkCount++;
                            total++;
                        }
                    }

                    // Guards the division when no pixel was sampled.
                    if (total == 0) return false;
                    double frac = (double)darkCount / total;
                    RhinoApp.WriteLine($"MaterialHandler: AnalyzeImageForBlackRegions {Path.GetFileName(filePath)} darkFrac={frac:F3} (threshold={fractionThreshold})");
                    return frac >= fractionThreshold;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("MaterialHandler: AnalyzeImageForBlackRegions failed: " + ex.Message);
                return false;
            }
        }

        // Analyze a material PNG for significant very-light (white-ish) regions. Returns true when a threshold
        // fraction of pixels are considered "very light". This is used as a heuristic to decide whether a texture
        // likely represents holes/cutouts or perforation. whiteThreshold is in 0-255 and conservative (default 240).
        private static bool AnalyzeImageForWhiteRegions(string filePath, double fractionThreshold = 0.40, int whiteThreshold = 240)
        {
            try
            {
                using (var bmp = new Bitmap(filePath))
                {
                    int w = bmp.Width;
                    int h = bmp.Height;
                    int maxDim = Math.Max(w, h);
                    // Same sampling stride as the dark-region test.
                    int step = Math.Max(1, Math.Min(16, maxDim / 300));
                    long total = 0;
                    long lightCount = 0;

                    for (int y = 0; y < h; y += step)
                    {
                        for (int x = 0; x < w; x += step)
                        {
                            var c = bmp.GetPixel(x, y);
                            // consider a pixel "light" when all channels are high (very pale)
                            if (c.R >= whiteThreshold && c.G >= whiteThreshold && c.B >= whiteThreshold) lightCount++;
                            total++;
                        }
                    }

                    if (total == 0) return false;
                    double frac = (double)lightCount / total;
                    return frac >= fractionThreshold;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("MaterialHandler: AnalyzeImageForWhiteRegions failed: " + ex.Message);
                return false;
            }
        }

        // Try to find and set an enum-like property on `obj` whose valid value names contain any of the `enumValueSubstrings`.
        // `propNameCandidates` is an array of property names to try (e.g. "OpacityMode").
        private static void TrySetEnumProperty(object obj, string[] propNameCandidates, string[] enumValueSubstrings)
        {
            // Read-only and non-enum properties are passed over below; a null object sets nothing.
            if (obj == null) return;
            var t = obj.GetType();
            // Candidates are tried in order, and the loop stops after the first property that is
            // set.
            foreach (var propName in propNameCandidates)
            {
                var p = t.GetProperty(propName);
                if (p == null || !p.CanWrite) continue;
                var pt = p.PropertyType;
                if (!pt.IsEnum) continue;
                try
                {
                    var names = Enum.GetNames(pt);
                    string chosen = null;
                    // Value names come in Enum.GetNames order, and for each name the substrings
                    // are tried in order; the first name containing any substring in any case is
                    // chosen.
                    foreach (var n in names)
                    {
                        foreach (var sub in enumValueSubstrings)
                        {
                            if (n.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                chosen = n; break;
                            }
                        }
                        if (chosen != null) break;
                    }
                    if (chosen != null)
                    {
                        var val = Enum.Parse(pt, chosen);
                        p.SetValue(obj, val);
                        RhinoApp.WriteLine("MaterialHandler: set enum property '" + propName + "' to '" + chosen + "' on type " + t.Name);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("MaterialHandler: TrySetEnumProperty failed for " + propName + " : " + ex.Message);
                }
            }
        }
    }
}
