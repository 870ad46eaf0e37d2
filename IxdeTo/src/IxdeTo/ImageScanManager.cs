/*
 * Manages background reference images in a Rhino document: each image is a textured, locked mesh
 * on its own child layer under one fixed parent layer, and a user string on the mesh marks it
 * active or inactive. Loading runs OpenFileImage, which turns a PDF page into a temporary bitmap
 * through ExtractFromPdf, then PlaceImageScripted to pick two image points and two world points,
 * ComputeScaleFactor to derive the size and a rotated plane, and CreateImageMesh on a new or
 * replaced child layer. Visibility toggling reads the active flags through NeedToShow and
 * GetCurrentImageLayers. One shared instance holds the document last passed to AcquireFromDoc, and
 * the instance methods work on that document, so AcquireFromDoc must be called before them.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Filters;
using PdfSharp.Pdf.IO;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace IxdeTo
{
    /// <summary>
    /// Singleton manager for managing image features
    /// </summary>
    public class ImageScanManager
    {
        /// <summary>
        /// Name of the parent layer containing images
        /// </summary>
        public const string ImageLayerName = "Background image";

        /// <summary>
        /// Key for image mesh state
        /// </summary>
        public const string ImageActiveKey = "scan-image-active";
        /// <summary>
        /// Values stored under ImageActiveKey; a mesh with no such user string, or with any other
        /// value, matches neither filter in GetCurrentImageLayers and counts as inactive everywhere
        /// else.
        /// </summary>
        const string ImageActiveString = "true";
        const string ImageNonActiveString = "false";

        /// <summary>
        /// Document that every instance method reads and edits; it is replaced on each
        /// AcquireFromDoc call and stays null until the first one.
        /// </summary>
        Rhino.RhinoDoc m_doc;

        /// <summary>
        /// Singleton
        /// </summary>
        private static ImageScanManager s_instance;

        /// <summary>
        /// Return a reference to a ImageScanManager
        /// </summary>
        public static ImageScanManager Instance
        {
            // Lazily creates the single instance on first access; the creation is not guarded by a
            // lock, and the instance is never released, so it outlives any one document.
            get
            {
                if (s_instance == null)
                    s_instance = new ImageScanManager();
                return s_instance;
            }
        }

        /// <summary>
        /// Get reference to ImageScanManager singleton
        /// </summary>
        public static ImageScanManager AcquireFromDoc(Rhino.RhinoDoc doc)
        {
            // Rebinds the shared instance to the given document, so callers holding an earlier
            // reference now also operate on this document.
            Instance.m_doc = doc;
            return Instance;
        }

        /// <summary>
        /// Warn the user when the image root layer gets renamed and restore the old name if they decline
        /// </summary>
        public static void AlertLayerRename(Rhino.RhinoDoc doc, int idx, string oldName)
        {

            // Only a rename away from the fixed parent name matters, because every lookup here
            // finds the image tree by that exact full path.
            if (oldName == ImageLayerName)
            {
                if (MessageBox.Show(I18n.Tr("Renaming this layer will disable any control on background images. Do you want to proceed?"), I18n.Tr("Zalmedex background image"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                {
                    // Declining writes the old name back onto the same layer index; choosing Yes
                    // leaves the new name, and the image layers are then no longer found.
                    doc.Layers[idx].Name = oldName;
                    return;
                }

            }
        }


        /// <summary>
        /// Given a layer name return the corresponing layer object
        /// </summary>
        public Layer GetLayerNamed(string name)
        {
            // Compares only the short layer name, so with duplicate names under different parents
            // the first one in table order is returned; no match gives null.
            foreach (var layer in m_doc.Layers)
            {
                if (layer.Name == name)
                    return layer;
            }
            return null;
        }

        /// <summary>
        /// Delete image layer
        /// </summary>
        public bool DeleteImageLayer(string layerName)
        {
            // Children are matched by short name under the fixed parent, so only image layers can
            // be deleted through this method.
            var index = Utility.FindLayerByFullPath(m_doc, ImageLayerName);
            var children = m_doc.Layers[index].GetChildren();
            if (children != null)
            {
                foreach (var layer in children)
                {
                    if (layer.Name == layerName)
                    {
                        // The material is found through the mesh on the layer, so the material
                        // must exist and be deleted before the layer is purged; a layer without a
                        // mesh material is not deleted and the method returns false.
                        var mat = GetMaterialForLayerNamed(layerName);
                        if (mat != null)
                        {
                            // Returns false when the name matches no child, no material is found,
                            // or the material cannot be deleted; otherwise the result of the
                            // purge.
                            if(m_doc.Materials.Delete(mat))
                                return m_doc.Layers.Purge(layer.Index, true);
                            else
                                return false;
                        }

                    }
                }
            }
            // Also reached when the parent has no children.
            return false;
        }

        /// <summary>
        /// Get a list of layer images. Can be filtered by active status
        /// </summary>
        /// <param name="active">If not null return respectively on/off images</param>
        public List<Layer> GetCurrentImageLayers(bool? active = null)
        {
            // Stays empty when the parent layer does not exist.
            var result = new List<Layer>();
            var parentIndex = Utility.FindLayerByFullPath(m_doc, ImageLayerName);
            if (parentIndex != -1)
            {
                var parent = m_doc.Layers[parentIndex];
                var currentChildren = parent.GetChildren();
                if (active != null)
                {
                    // The requested state is turned into the stored string so it can be compared
                    // directly with the mesh user string.
                    var bvalue = (bool)active ? ImageActiveString : ImageNonActiveString;

                    // GetChildren can return null, so a null list is treated as empty here, as in
                    // the unfiltered branch below.
                    foreach (var child in currentChildren ?? Array.Empty<Layer>())
                    {
                        // A child is added once, on its first mesh with the requested flag; the
                        // break keeps it from being added again for further matching meshes.
                        foreach (var rhinoObject in m_doc.Objects.FindByLayer(child))
                        {
                            // Only meshes are checked, so other objects on an image layer never
                            // change the result.
                            if (rhinoObject.Geometry is Mesh && rhinoObject.Attributes.GetUserString(ImageActiveKey) == bvalue)
                            {
                                result.Add(child);
                                break;
                            }

                        }
                    }

                }
                else if (currentChildren != null)
                    return new List<Layer>(currentChildren);
                else
                    return new List<Layer>();
            }
            return result;
        }


        /// <summary>
        /// Prepare layer for image loading
        /// </summary>
        public Layer AcquireImageLayer()
        {
            var index = Utility.FindLayerByFullPath(m_doc, ImageLayerName);
            if (index == -1)
            {

                // Created as a top-level layer with a fixed colour the first time an image is
                // loaded; later calls reuse the layer found by full path.
                index = m_doc.Layers.Add(ImageLayerName, Color.BlanchedAlmond);
            }
            return m_doc.Layers[index];
        }


        /// <summary>
        /// Set the visibility of the given image layers
        /// </summary>
        public void UpdateImageVisibilty(List<Layer> currentChildren, bool visible)
        {
            // Each call to SetImageVisibility redraws the views, so N layers cause N redraws.
            foreach (var child in currentChildren)
            {
                SetImageVisibility(visible, child);
            }
        }


        /// <summary>
        /// Sets both the current and the persistent visibility, so the state also holds when the
        /// parent layer is turned off and on again, then commits and redraws.
        /// </summary>
        public void SetImageVisibility(bool visible, Layer layer)
        {

            layer.IsVisible = visible;
            layer.SetPersistentVisibility(visible);
            Utility.CommitLayerChanges(layer);

            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Return true if there is some images to show, false if they should be hidden
        /// </summary>
        /// <param name="activeSet">this is the actual set of active images the actual to be shown can be less but not more</param>
        /// <param name="all">if true we want full control over all background images</param>
        public bool NeedToShow(out HashSet<Layer> activeSet, bool all = false)
        {
            // activeVisible collects visible layers with an active mesh, activeNonVisible collects
            // visible layers with an object that is not active, and activeSet collects every layer
            // with an active mesh whether visible or not; hash sets keep a layer with several
            // objects from being counted twice.
            var activeVisible = new HashSet<Layer>();
            var activeNonVisible = new HashSet<Layer>();
            activeSet = new HashSet<Layer>();
            foreach (var child in GetCurrentImageLayers())
            {
                foreach (var rhinoObject in m_doc.Objects.FindByLayer(child))
                {
                    // Objects are kept only when their own layer index is this child, so the
                    // counts use only objects placed directly on the child layer.
                    if (rhinoObject.Attributes.LayerIndex == child.Index)
                    {
                        if (rhinoObject.Attributes.GetUserString(ImageActiveKey) == ImageActiveString)
                        {
                            if (child.IsVisible)
                                activeVisible.Add(child);
                            activeSet.Add(child);
                        }
                        else if (child.IsVisible)
                            activeNonVisible.Add(child);
                    }
                }
            }
            // With all set, images are shown only when no image layer is visible at all, so one
            // visible layer makes the next toggle hide everything.
            if (all)
                return activeVisible.Count == 0 && activeNonVisible.Count == 0;

            // Without all, true means the visible layers do not match the active set: with 2
            // active layers both visible and no other visible layer, 2 + 0 == 2 gives false
            // (hide); with only one of them visible, 1 + 0 != 2 gives true (show).
            return !(activeVisible.Count + activeNonVisible.Count == activeSet.Count);
        }


        /// <summary>
        /// Flip visibility for background images. If all is on all of them, otherwise only active
        /// </summary>
        public void ToggleImageVisibility(bool all = false)
        {
            // Unfiltered list of every child of the image parent, active or not.
            var children = GetCurrentImageLayers();
            var need = NeedToShow(out var set, all);
            // In all mode every image layer takes the single computed state.
            if(all)
            {
                UpdateImageVisibilty(children, need);
            }
            else
            {
                // Everything is hidden first, so after the call only the active layers can be
                // visible and inactive ones never are.
                UpdateImageVisibilty(children, false);
                if (need)
                    UpdateImageVisibilty(new List<Layer>(set), true);
            }
        }

        /// <summary>
        /// Return a material if there is.
        /// A material is associated to a mesh which is assoiciated to a layer
        /// </summary>
        public Material GetMaterialForLayerNamed(string layerName)
        {
            // The lookup uses the full path under the image parent, with int.MinValue as the
            // not-found value, so a same-named layer elsewhere in the tree is not matched.
            var parentIndex = m_doc.Layers.FindByFullPath(ImageLayerName + "::" + layerName, int.MinValue);
            if (parentIndex == int.MinValue)
            {
                Logger.Error("No layer with name " + layerName);
                return null;
            }

            var roList = m_doc.Objects.FindByLayer(m_doc.Layers[parentIndex]);
            foreach (var ro in roList)
            {
                if (ro.Geometry is Mesh)
                {
                    // The material of the first mesh on the layer is returned; CreateImageMesh
                    // puts one mesh on each image layer and gives it its own material named after
                    // the layer.
                    return ro.GetMaterial(true);
                }
            }

            Logger.Error("No material with name " + layerName);
            return null;
        }

        /// <summary>
        /// Return a mesh id having a particular material
        /// </summary>
        private Guid GetMeshHavingMaterial(int materialIndex)
        {
            // Hidden objects are included so a mesh can still be found while its image is switched
            // off.
            var settings = new ObjectEnumeratorSettings()
            {
                HiddenObjects = true
            };
            foreach (var rhinoObject in m_doc.Objects.GetObjectList(settings))
            {
                if ((rhinoObject.Geometry is Mesh) && rhinoObject.Attributes.MaterialIndex == materialIndex)
                {
                    // First mesh in enumeration order that uses the material index wins;
                    // Guid.Empty means none was found.
                    return rhinoObject.Id;
                }
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Compute the scale factor and the relative plane we need to
        /// place the image
        /// </summary>
        public void ComputeScaleFactor(Rhino.RhinoDoc doc, Image image, Point3d src0, Point3d src1, Point3d dst0, Point3d dst1, out double imageWidth, 
            out double imageHeight, out Plane plane, out double scaleFactor, out double rotationAngle, out Point3d originPoint)
        {
            // Two-point case: the scale comes from the ratio of the picked distances, and the
            // rotation from the angle between where the second image point lands and where it
            // should land.
            if(src1 != Point3d.Unset)
            {
                // The source points are in inches (pixels divided by DPI in PlaceImageScripted):
                // image points 2 inches apart mapped to world points 100 units apart give a scale
                // of 50.
                scaleFactor = dst0.DistanceTo(dst1) / src0.DistanceTo(src1);

                // Subtracting -src0.Y flips the image Y axis, so a is where the image top-left
                // goes when src0 is pinned to dst0.
                var a = new Point3d(dst0.X - src0.X * scaleFactor, dst0.Y - -src0.Y * scaleFactor, 0);
                // b is where src1 lands without rotation, that is dst0 plus the scaled source
                // offset with Y negated.
                var b = new Point3d(a.X + src1.X * scaleFactor, a.Y + -src1.Y * scaleFactor, 0);

                var v1x = b.X - dst0.X;
                var v1y = b.Y - dst0.Y;

                var v2x = dst1.X - dst0.X;
                var v2y = dst1.Y - dst0.Y;

                // Difference of the two direction angles, each measured with Atan2(x, y);
                // Plane.Rotate below applies it about dst0.
                rotationAngle = Math.Atan2(v1x, v1y) - Math.Atan2(v2x, v2y);
            }
            else
            {
                // One-point case: the image keeps its physical size from its DPI, so with a model
                // in millimetres the factor is 25.4 and a 300-pixel-wide image at 300 dpi becomes
                // 25.4 mm wide; no rotation is applied.
                scaleFactor = RhinoMath.UnitScale(Rhino.UnitSystem.Inches, doc.ModelUnitSystem);
                rotationAngle = 0;
            }



            // Bottom-left corner of the image: the top-left derived from dst0 minus the image
            // height in inches times the scale, because the mesh plane grows in +X and +Y from its
            // origin.
            originPoint = new Point3d(
                dst0.X - src0.X * scaleFactor,
                dst0.Y - -src0.Y * scaleFactor - image.Height / image.VerticalResolution * scaleFactor,
                0
            );

            plane = new Plane(originPoint, new Vector3d(0, 0, 1));
            plane.Rotate(rotationAngle, new Vector3d(0, 0, 1), dst0);
            // Width and height are pixels over DPI times the scale: 1200 pixels at 300 dpi with a
            // scale of 50 gives 4 × 50 = 200 units.
            imageWidth = image.Width / image.HorizontalResolution * scaleFactor;
            imageHeight = image.Height / image.VerticalResolution * scaleFactor;

        }

        /// <summary>
        /// Compute the scale factor and the relative plane we need to
        /// place the image
        /// </summary>
        public void ComputeScaleFactor(Rhino.RhinoDoc doc, Image image, Point3d src0, Point3d src1, Point3d dst0, Point3d dst1, out double imageWidth, out double imageHeight, out Plane plane)
        {
            // Keeps only the size and the plane and discards the scale, the angle and the origin.
            ComputeScaleFactor(doc,image, src0, src1, dst0, dst1, out imageWidth, out imageHeight, out plane, out double scaleFactor, out double rotationAngle, out Point3d originPoint);
        }

        /// <summary>
        /// Create a mesh having image as texture and with a specifi layer
        /// </summary>
        public void CreateImageMesh(string name, Plane plane, double imgWidth, double imgHeight, Layer targetLayer)
        {
            // check if texture file is really there, then put texture with its full path on the material
            string file = "";
            // When the bitmap table has the name, file becomes the path it reports; otherwise the
            // given name is used as the texture path directly.
            if(m_doc.Bitmaps.Find(name, false, out file) is null)
            {
                file = name;
            }
            // Default attributes are then bound to the target layer, to an object-level material
            // and to the active flag, so each new mesh starts out active.
            var objectAttributes = m_doc.CreateDefaultAttributes();
            objectAttributes.LayerIndex = targetLayer.Index;
            objectAttributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            objectAttributes.SetUserString(ImageActiveKey, ImageActiveString);
            // Each image gets its own new material, named after its layer;
            // GetMaterialForLayerNamed and DeleteImageLayer rely on this one-to-one link.
            int materialIndex = m_doc.Materials.Add();

            Material material = m_doc.Materials[materialIndex];

            material.DiffuseColor = Color.White;
            material.Name = targetLayer.Name;
            material.Transparency = 0;
            material.SetBitmapTexture(file);
            material.CommitChanges();

            objectAttributes.MaterialIndex = materialIndex;
            // The display mode override shows the texture in viewports that are not rendered;
            // FindByName may not find a mode with that name on some installations.
            objectAttributes.SetDisplayModeOverride(Rhino.Display.DisplayModeDescription.FindByName("Rendered"));
            // The layer is made visible and locked, both now and persistently, so the image shows
            // at once and cannot be picked or moved.
            targetLayer.IsVisible = true;
            targetLayer.SetPersistentVisibility(true);
            targetLayer.IsLocked = true;
            targetLayer.SetPersistentLocking(true);
            Utility.CommitLayerChanges(targetLayer);

            // create mesh
            Mesh mesh = Mesh.CreateFromPlane(plane,
              new Interval(0, imgWidth),
              new Interval(0, imgHeight), 1, 1);

            // The plane mapping uses the same plane and intervals as the mesh, so texture
            // coordinates 0..1 span the mesh exactly once, with no tiling or cropping.
            Rhino.Render.TextureMapping texMap = Rhino.Render.TextureMapping.CreatePlaneMapping(plane,
              new Interval(0, imgWidth),
              new Interval(0, imgHeight),
              new Interval(0, 1));

            // Existing texture data from CreateFromPlane is cleared before the mapping's
            // coordinates are applied.
            mesh.ClearTextureData();
            mesh.TextureCoordinates.SetTextureCoordinates(texMap);

            // The mesh takes the attributes built above, so its layer, material and active flag
            // are set as it is added.
            m_doc.Objects.AddMesh(mesh, objectAttributes);
        }

        /// <summary>
        /// Based on given name activate or deactivate a mesh
        /// </summary>
        public void SetMeshActive(string layerName, bool active)
        {
            // Chain: layer name to material, material index to the first mesh using it, mesh id to
            // object; any missing link ends the call without change.
            var mat = GetMaterialForLayerNamed(layerName);
            if (mat is null)
                return;
            var object_id = GetMeshHavingMaterial(mat.MaterialIndex);
            var mesh = Utility.FindObject(m_doc, object_id);
            if (mesh is not null)
            {
                // The flag is written as user text on the object attributes, and CommitChanges
                // stores it in the document.
                mesh.Attributes.SetUserString(ImageActiveKey, active ? ImageActiveString : ImageNonActiveString);
                mesh.CommitChanges();
            }
        }

        /// <summary>
        /// Return true if mesh attached to a layer is active, false otherwise
        /// </summary>
        public bool IsMeshActive(string layerName)
        {
            // Same lookup chain as SetMeshActive; any missing link reads as inactive.
            var mat = GetMaterialForLayerNamed(layerName);
            if (mat is null)
                return false;
            var object_id = GetMeshHavingMaterial(mat.MaterialIndex);
            var mesh = Utility.FindObject(m_doc, object_id);
            if (mesh is null)
                return false;

            // A missing or empty value counts as inactive, as does any value other than the active
            // string.
            var value = mesh.Attributes.GetUserString(ImageActiveKey);
            if (string.IsNullOrEmpty(value))
                return false;
            return value == ImageActiveString;
        }



        /// <summary>
        /// Scripted version for loading a raster file in selected layer
        /// replacing or creating its image layer.
        /// </summary>
        public bool AddOrReplaceLayerImageScripted(string filename, out Layer layer, Layer layerToReplace = null)
        {

            // Set first so every early return leaves layer null.
            layer = null;
            // The user wants to show an image
            if (!OpenFileImage(filename, RunMode.Scripted, out Image image, out string tempFile))
            {
                return false;
            }

            // The possibly converted file, a temporary BMP for PDFs, is registered in the document
            // bitmap table; CreateImageMesh later looks it up by this path.
            var index = m_doc.Bitmaps.AddBitmap(tempFile, true);
            if (index == -1)
                return false;
            // Select 2 points on the image
            if (!PlaceImageScripted(m_doc, image, out Point3d src0, out Point3d src1, out Point3d dst0, out Point3d dst1))
            {
                return false;
            }

            // Manage image sizes
            ComputeScaleFactor(m_doc, image, src0, src1, dst0, dst1, out double imageWidth, out double imageHeight, out Plane plane);


            // AcquireImageLayer
            var imageBaseLayer = AcquireImageLayer();
            // Replacing keeps the old layer name, so the new image takes the place of the one it
            // replaces.
            string layerName = "";
            if (layerToReplace != null)
            {
                
                layerName = layerToReplace.Name;
                // We need to unlock it or the delete op will fail
                layerToReplace.IsLocked = false;
                layerToReplace.SetPersistentLocking(false);
                Utility.CommitLayerChanges(layerToReplace);
                // On failure the method returns with the old layer already unlocked and nothing
                // new added.
                if (!DeleteImageLayer(layerToReplace.Name))
                    return false;
            }
            else
            {
                // Compute name
                int maxProgr = -1;
                // New layers are named from the highest existing progressive plus one: with no
                // children maxProgr stays -1 and the first name comes from 0; with children whose
                // progressives are 0 and 2 the next is 3.
                var currentChildren = imageBaseLayer.GetChildren();
                if (currentChildren != null)
                {
                    foreach (var l in currentChildren)
                    {

                        var progr = Utility.GetProgressiveFromString(l.Name);
                        if (progr > maxProgr)
                            maxProgr = progr;
                    }
                }
                // Gaps are not reused, because only the maximum is tracked.
                layerName = Utility.GetProgressiveString(maxProgr + 1);
            }

            // Add image sub layer
            var subLayer = new Layer
            {
                Name = layerName,
                ParentLayerId = m_doc.Layers[imageBaseLayer.Index].Id
            };

            // A negative index means the layer table refused the layer, for example over the name,
            // and nothing is created.
            var subLayerIndex = m_doc.Layers.Add(subLayer);
            if (subLayerIndex < 0)
                return false;
            layer = m_doc.Layers[subLayerIndex];

            // The mesh is built only after the layer exists, because CreateImageMesh needs its
            // index and name.
            CreateImageMesh(tempFile, plane, imageWidth, imageHeight, layer);

            return true;
        }

        /// <summary>
        /// Load an image from file, converting a PDF page to a bitmap file
        /// </summary>
        /// <param name="mode">1 for scripted</param>
        public bool OpenFileImage(string filename, RunMode mode, out Image image, out string savedImageFile)
        {
            // For non-PDF files savedImageFile stays the input path; only PDFs produce a new file.
            image = null;
            savedImageFile = filename;
            // The extension test is case-insensitive, so ".PDF" also goes through the PDF path.
            if (Path.GetExtension(filename).ToLower() == ".pdf")
            {
                image = ExtractFromPdf(filename, mode);
                if (image == null)
                {
                    RhinoApp.WriteLine(I18n.Tr("Couldn't convert PDF to image"));
                    Logger.Error("Couldn't find or convert images");
                    return false;
                }
                // GetTempFileName is used only for a unique base name; the image is written in the
                // temp folder as a differently named .bmp file.
                var tempName = Path.GetTempFileName();
                var name = Path.Combine(Path.GetDirectoryName(tempName), Path.GetFileNameWithoutExtension(tempName) + "_jeverobkgimg.bmp");

                image.Save(name);
                savedImageFile = name;
            }
            else
            {
                // Any loading error, such as a missing file or an unsupported format, is reported
                // as a cancel and returns false.
                try
                {
                    image = Image.FromFile(filename);
                }
                catch (Exception)
                {
                    RhinoApp.WriteLine(I18n.Tr("Command canceled"));
                    return false; ;
                }
            }
            return true;
        }

        /// <summary>
        /// Use PdfSharp to extract raster from PDF
        /// </summary>
        private Image ExtractFromPdf(string filename, RunMode mode)
        {
            // Stays null unless some XObject decodes; the loop overwrites it, so the last
            // decodable non-JPEG image on the page is returned.
            Image result = null;

            PdfDocument document = null;
            FileStream stream = new FileStream(filename, FileMode.Open);
            try
            {
                // Import mode opens the PDF for reading its objects; a failed open logs the stack
                // trace and returns null.
                document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message + "\n" + e.StackTrace);
                RhinoApp.WriteLine(I18n.Tr("Cannot read given PDF file"));

                return null;
            }
            // A single-page PDF uses page 1 without prompting.
            double pageNumber = 1;
            if (document.PageCount > 1)
            {
                // Interactive runs show a number box limited to 1..PageCount, where cancel returns
                // null; other runs prompt on the command line and clamp the value, so 7 on a
                // 5-page file becomes 5 and 0 becomes 1.
                if (mode == RunMode.Interactive)
                {
                    if (!Rhino.UI.Dialogs.ShowNumberBox(I18n.Tr("Select page"), I18n.Tr("Select the page to import"),
                        ref pageNumber, 1, document.PageCount))
                    {
                        return null;
                    }
                }
                else
                {
                    using (var getInt = new Rhino.Input.Custom.GetNumber())
                    {
                        getInt.SetCommandPrompt("Set page number");

                        getInt.Get();

                        pageNumber = getInt.Number();
                        pageNumber = Math.Min(pageNumber, document.PageCount);
                        pageNumber = Math.Max(pageNumber, 1);
                    }
                }
            }

            // The double is truncated, so 2.7 selects page 2, index 1.
            PdfPage page = document.Pages[(int)pageNumber - 1];
            PdfDictionary resources = page.Elements.GetDictionary("/Resources");

            if (resources == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Couldn't convert PDF to image"));
                Logger.Error("Couldn't find Resources dictionary in first page");
                return null;
            }

            // Only images in the page's own XObject resources are searched, not images nested
            // inside form XObjects.
            PdfDictionary xObjects = resources.Elements.GetDictionary("/XObject");

            if (xObjects == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Couldn't convert PDF to image"));
                Logger.Error("Couldn't find XObject dictionary in Resources");
                return null;
            }

            // Only indirect references are kept, because the value is read through
            // PdfReference.Value.
            var references = xObjects.Elements.Values.OfType<PdfReference>().ToArray();

            foreach (var item in references)
            {
                PdfDictionary xObject = item.Value as PdfDictionary;

                if (xObject != null)
                {
                    var pdfStream = xObject.Stream;

                    if (pdfStream == null)
                    {
                        PdfItem val;
                        xObject.Elements.TryGetValue("/Length", out val);
                        // Length must be a number from zero to the file length; otherwise the
                        // object is skipped.
                        var streamLength = val.ToDouble(double.NaN);
                        if (double.IsNaN(streamLength) || streamLength < 0 || streamLength > stream.Length)
                            continue;
                        // Workaround for invalid files
                        var zeroBytes = new byte[(int)streamLength];
                        pdfStream = xObject.CreateStream(zeroBytes);
                    }
                    var filter = "";

                    xObject.Elements.TryGetString("/Filter", out filter);
                    // One-byte placeholder: when the filter is none of the three handled, this
                    // fails the size check below for any image needing more than one byte, and the
                    // object is skipped.
                    var array = new byte[1];

                    // The first JPEG found ends the search at once, even if other images follow.
                    if (filter == "/DCTDecode")
                    {
                        array = pdfStream.Value;
                        // The JPEG bytes decode directly through GDI+, with embedded colour
                        // management and image data validation turned on.
                        var jpegImage = Image.FromStream(new MemoryStream(array), true, true);
                        if (jpegImage != null)
                        {
                            // Width and height are taken from the page width and height in points,
                            // in that order, and the bitmap is set to 72 dpi, so one pixel is one
                            // point: a 612 x 792 pt page gives 612 x 792 pixels.
                            var pageBitmap = new Bitmap(jpegImage, (int)page.Width.Point, (int)page.Height.Point);
                            pageBitmap.SetResolution(72f, 72f);
                            return pageBitmap;
                        }
                    }
                    else if (filter == "/FlateDecode")
                    {
                        // When PDFsharp cannot decompress in place, the raw bytes are inflated
                        // with the object's DecodeParms.
                        if (!pdfStream.TryUncompress())
                        {
                            PdfDictionary decodeParams = xObject.Elements.GetDictionary("/DecodeParms");
                            array = new FlateDecode().Decode(xObject.Stream.UnfilteredValue, decodeParams);
                        }
                        else
                        {
                            array = pdfStream.Value;
                        }
                        // Reversing the whole buffer reverses the pixel order (and the byte order
                        // within each pixel); the Rotate180 after the copy puts the pixels back in
                        // place.
                        array = Enumerable.Reverse(array).ToArray();

                    }
                    else if (filter == "/CCITTFaxDecode")
                    {
                        // CCITT data goes through XImage and PdfImage to get the stream bytes; a
                        // null result is skipped at the check below.
                        var memoryStream = new MemoryStream(pdfStream.Value);
                        var image = XImage.FromStream(memoryStream);
                        array = new PdfImage(document, image).Stream?.Value;

                    }


                    var width = xObject.Elements.GetInteger("/Width");
                    var height = xObject.Elements.GetInteger("/Height");
                    var bitsPerComponent = xObject.Elements.GetInteger("/BitsPerComponent");


                    PixelFormat pf = new PixelFormat();
                    // BitsPerComponent is used as bits per pixel: 8 gives an 8-bit indexed bitmap,
                    // 24 gives 24-bit RGB, and any value not listed leaves Undefined, which is
                    // skipped.
                    switch (bitsPerComponent)
                    {
                        case 4:
                            pf = PixelFormat.Format4bppIndexed;
                            break;
                        case 8:
                            pf = PixelFormat.Format8bppIndexed;
                            break;
                        case 16:
                            pf = PixelFormat.Format16bppArgb1555;
                            break;
                        case 24:
                            pf = PixelFormat.Format24bppRgb;
                            break;
                        case 32:
                            pf = PixelFormat.Format32bppArgb;
                            break;
                        case 64:
                            pf = PixelFormat.Format64bppArgb;
                            break;
                    }

                    // A missing buffer, a zero or negative size, or an unsupported bit depth skips
                    // to the next XObject.
                    if (array == null || width <= 0 || height <= 0 || pf == PixelFormat.Undefined)
                        continue;
                    // Bytes per row are rounded up then multiplied by rows: width 5 at 4 bits
                    // gives ceil(2.5) = 3 bytes × height; a shorter buffer skips the image.
                    long requiredBytes = (long)Math.Ceiling(width * (bitsPerComponent / 8.0)) * height;
                    if (requiredBytes > array.Length)
                        continue;

                    // The bitmap is locked for writing only, so the raw rows can be copied
                    // straight into its memory.
                    Bitmap bmp = new Bitmap(width, height, pf);
                    BitmapData bmd = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, pf);

                    // Source rows are packed with no padding, while bitmap rows sit Stride bytes
                    // apart (GDI+ pads each row to a multiple of 4), so offsets differ per row.
                    int bytesPerLine = (int)Math.Ceiling(bmd.Width * (bitsPerComponent / 8.0));

                    for (int line = 0; line < height; line++)
                    {
                        int bmpOffset = line * bytesPerLine;
                        int strideOffset = line * bmd.Stride;
                        var buffer = bmd.Scan0 + strideOffset;

                        // Copies one packed source row into the start of the matching bitmap row;
                        // the padding bytes are not written.
                        Marshal.Copy(array, bmpOffset, buffer, bytesPerLine);
                    }

                    bmp.UnlockBits(bmd);

                    bmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
                    result = bmp;
                }
            }
            // Reached after all references are tried; the JPEG and PDF-open early returns leave
            // the method before this Close.
            stream.Close();
            return result;
        }


        /// <summary>
        /// Place image in document getting points from user
        /// </summary>
        private bool PlaceImageScripted(RhinoDoc doc, Image image, out Point3d src0, out Point3d src1, out Point3d dst0, out Point3d dst1)
        {
            // All points start Unset, so a cancelled pick is seen by the final check and by
            // ComputeScaleFactor.
            src0 = Point3d.Unset;
            src1 = Point3d.Unset;
            dst0 = Point3d.Unset;
            dst1 = Point3d.Unset;

            // DPI is read once, to turn picked pixel coordinates into inches for
            // ComputeScaleFactor.
            var imgXRes = image.HorizontalResolution;
            var imgYRes = image.VerticalResolution;
            using (GetPoint gp = new GetPoint())
            {
                gp.SetCommandPrompt("First image point");
                if (gp.Get() == GetResult.Point)
                {
                    var p0 = gp.Point();
                    // Dividing by DPI means a pick at 300, 600 on a 300 dpi image gives 1, 2
                    // inches.
                    src0 = new Point3d(p0.X / imgXRes, p0.Y / imgYRes, 0);
                }
            }
            using (GetPoint gp = new GetPoint())
            {
                gp.SetCommandPrompt("Second image point");
                if (gp.Get() == GetResult.Point)
                {
                    var p1 = gp.Point();
                    src1 = new Point3d(p1.X / imgXRes, p1.Y / imgYRes, 0);
                }


            }
            // World points are kept in model units as picked, without conversion.
            using (GetPoint gp = new GetPoint())
            {
                gp.SetCommandPrompt("First world point");
                if (gp.Get() == GetResult.Point)
                    dst0 = gp.Point();
            }
            using (GetPoint gp = new GetPoint())
            {
                gp.SetCommandPrompt("Second world point");
                if (gp.Get() == GetResult.Point)
                    dst1 = gp.Point();
            }
            // The first image point and the first world point are required, and the second world
            // point is required when a second image point was picked.
            return src0 != Point3d.Unset && dst0 != Point3d.Unset && (src1 == Point3d.Unset || dst1 != Point3d.Unset);
        }

        /// <summary>
        /// One ImageScanManagerWin.ParamsLayer per Layer key; it lives on the singleton, so it is
        /// shared across every document passed to AcquireFromDoc.
        /// </summary>
        public Dictionary<Layer, ImageScanManagerWin.ParamsLayer> ParamsForLayer = new();
    }
}
