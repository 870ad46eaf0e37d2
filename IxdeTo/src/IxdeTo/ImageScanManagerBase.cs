/*
 * Manages background images in a Rhino document. Each image is a flat, textured mesh on its own
 * child layer under the "Background image" parent layer. An image is added by calling
 * CreateOrReplaceLayer, then CreateMeshFromImage, then FinalizeAndAddMeshImage, which adds the
 * mesh and marks it active through a user string on its attributes. These active flags, together
 * with layer visibility, drive the show/hide logic in NeedToShow and ToggleImageVisibility.
 * AcquireFromDoc reuses one static instance across documents, and subclasses supply the file
 * dialog and image loading. ImageScanRemappingData combines a translation, rotation and scale into
 * one transform.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Eto.Forms;
using Rhino.Display;
using Rhino.Commands;

namespace IxdeTo
{
    public class ImageScanManagerBase
    {
        /// <summary>
        /// Short name of the top-level parent layer. Image layers are its direct children, and full
        /// paths are built as this name plus "::" plus the child's name.
        /// </summary>
        public const string ImageLayerName = "Background image";
        /// <summary>
        /// The value is "true" or "false". A mesh without the key matches neither filter in
        /// GetCurrentImageLayers, and IsMeshActive treats it as inactive.
        /// </summary>
        public const string ImageActiveKey = "scan-image-active";
        protected const string ImageActiveString = "true";
        protected const string ImageNonActiveString = "false";
        
        public Dictionary<Layer, ImageScanRemappingData> ImageScanRemappings = new Dictionary<Layer, ImageScanRemappingData>();

        protected RhinoDoc m_doc;
        protected static ImageScanManagerBase s_instance;
        /// <summary>
        /// Creates the shared instance on the first call, through reflection, with T's RhinoDoc
        /// constructor. Later calls only rebind it to the given doc and keep its type, so a later
        /// call with a different T gets null from the as cast.
        /// </summary>
        public static T AcquireFromDoc<T>(RhinoDoc doc) where T : ImageScanManagerBase
        {
            if (s_instance == null)
            {
                s_instance = (ImageScanManagerBase)Activator.CreateInstance(typeof(T), doc);
            }

            s_instance.m_doc = doc;

            return s_instance as T;
        }

        /// <summary>
        /// Called with a layer's previous name. If that name was the image parent's name and the
        /// user answers No, the layer at idx is renamed back.
        /// </summary>
        public static void AlertLayerRename(RhinoDoc doc, int idx, string oldName)
        {
            if (oldName == ImageLayerName)
            {
                if (MessageBox.Show(I18n.Tr("Renaming this layer will disable any control on background images. Do you want to proceed?", new object[0]), I18n.Tr("Zalmedex background image", new object[0]), MessageBoxButtons.YesNo, MessageBoxType.Warning) == DialogResult.No)
                {
                    doc.Layers[idx].Name = oldName;
                }
            }
        }

        /// <summary>
        /// Searches every layer in the document, not only image layers, and returns the first one
        /// whose short name matches.
        /// </summary>
        public Layer GetLayerNamed(string name)
        {
            foreach (Layer layer in m_doc.Layers)
            {
                if (layer.Name == name)
                    return layer;
            }
            return null;
        }

        /// <summary>
        /// Removes the image child with this name together with its material. Returns false when no
        /// child matches or the purge fails.
        /// </summary>
        public bool DeleteImageLayer(string layerName)
        {
            int parentLayerIndex = Utility.FindLayerByFullPath(m_doc, ImageLayerName);
            Layer[] layerChildren = m_doc.Layers[parentLayerIndex].GetChildren();
            if (layerChildren != null)
            {
                foreach (Layer layer in layerChildren)
                {
                    if (layer.Name == layerName)
                    {
                        Material mat = GetMaterialForLayerNamed(layerName);
                        // The layer, with the image mesh on it, is purged before the material: the
                        // host refuses to delete a material that a mesh still uses.
                        if (!m_doc.Layers.Purge(layer.Index, true))
                        {
                            return false;
                        }
                        // A layer with no image mesh has no material to delete, which counts as
                        // success.
                        return mat == null || m_doc.Materials.Delete(mat);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// With active null, returns every child of the image parent. With true or false, returns
        /// only children holding a mesh whose flag equals that value, and the break lists each
        /// child once. Returns an empty list when the parent layer is missing.
        /// </summary>
        public List<Layer> GetCurrentImageLayers(bool? active = null)
        {
            List<Layer> currentImageLayers = new List<Layer>();

            int parentLayerIndex = Utility.FindLayerByFullPath(m_doc, ImageLayerName);
            if (parentLayerIndex != -1)
            {
                Layer[] layerChildren = m_doc.Layers[parentLayerIndex].GetChildren();
                if(active.HasValue)
                {
                    if (layerChildren == null)
                        return currentImageLayers;

                    string status = active.Value ? ImageActiveString : ImageNonActiveString;
                    foreach (Layer item in layerChildren)
                    {
                        IEnumerable<RhinoObject> objs = m_doc.Objects.FindByLayer(item);
                        foreach (RhinoObject obj in objs)
                        {
                            if (obj.Geometry is Mesh && obj.Attributes.GetUserString(ImageActiveKey) == status)
                            {
                                currentImageLayers.Add(item);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    if (layerChildren != null)
                        return new List<Layer>(layerChildren);
                    else
                        return new List<Layer>();
                }
            }

            return currentImageLayers;
        }

        /// <summary>
        /// Returns the image parent layer. On first use it is created at top level with a
        /// BlanchedAlmond colour.
        /// </summary>
        public Layer AcquireImageLayer()
        {
            int imgParent = Utility.FindLayerByFullPath(m_doc, ImageLayerName);
            if (imgParent == -1)
            {
                imgParent = m_doc.Layers.Add(ImageLayerName, Color.BlanchedAlmond);
            }

            return m_doc.Layers[imgParent];
        }

        public void UpdateImageVisibilty(List<Layer> currentChildren, bool visible)
        {
            foreach (Layer currentChild in currentChildren)
            {
                SetImageVisibility(visible, currentChild);
            }
        }

        /// <summary>
        /// Sets both the session visibility and the persistent visibility, then commits and redraws
        /// all views. UpdateImageVisibilty therefore redraws once per layer.
        /// </summary>
        public void SetImageVisibility(bool visible, Layer layer)
        {
            layer.IsVisible = visible;
            layer.SetPersistentVisibility(visible);

            Utility.CommitLayerChanges(layer);
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Sorts each image layer by its objects. A mesh flagged active puts the layer in
        /// activeSet, and also in visibleSet if the layer is visible. Any other object on a visible
        /// layer puts it in hiddenSet. A layer can be in more than one set.
        /// </summary>
        public bool NeedToShow(out HashSet<Layer> activeSet, bool all = false)
        {
            HashSet<Layer> visibleSet = new HashSet<Layer>();
            HashSet<Layer> hiddenSet = new HashSet<Layer>();
            activeSet = new HashSet<Layer>();

            foreach (Layer child in GetCurrentImageLayers())
            {
                IEnumerable<RhinoObject> objs = m_doc.Objects.FindByLayer(child);
                foreach (RhinoObject obj in objs)
                {
                    // Only objects whose layer index is exactly this child's are counted.
                    if(obj.Attributes.LayerIndex == child.Index)
                    {
                        if (obj.Attributes.GetUserString(ImageActiveKey) == ImageActiveString)
                        {
                            if (child.IsVisible)
                                visibleSet.Add(child);
                            activeSet.Add(child);
                        }
                        else
                        {
                            if (child.IsVisible)
                                hiddenSet.Add(child);
                        }
                    }
                }
            }

            // With all, returns true only when no visible image layer holds any object, meaning
            // everything is hidden and should be shown.
            if (all)
                return (visibleSet.Count == 0 && hiddenSet.Count == 0);
            // Otherwise returns true unless the visible counts add up to the active count. For two
            // active layers with one visible, 1+0 is not 2, so the result is true (show). With
            // both visible, 2 equals 2, so the result is false (hide).
            return (visibleSet.Count + hiddenSet.Count == activeSet.Count) == false;
        }

        /// <summary>
        /// With all, every image layer takes the result of NeedToShow. Otherwise every image layer
        /// is hidden first and, when showing, only the active layers are made visible again.
        /// </summary>
        public void ToggleImageVisibility(bool all = false)
        {
            List<Layer> activeLayers = GetCurrentImageLayers();

            bool show = NeedToShow(out HashSet<Layer> activeSet, all);
            if (all)
            {
                UpdateImageVisibilty(activeLayers, show);
                return;
            }

            UpdateImageVisibilty(activeLayers, false);
            if (show)
                UpdateImageVisibilty(new List<Layer>(activeSet), true);
        }

        /// <summary>
        /// Finds the child by full path, with int.MinValue as the not-found value, and returns the
        /// material of the first mesh on it. Logs and returns null when either the layer or a mesh
        /// is missing.
        /// </summary>
        public Material GetMaterialForLayerNamed(string layerName)
        {
            int index = m_doc.Layers.FindByFullPath(ImageLayerName + "::" + layerName, int.MinValue);
            if (index == int.MinValue)
            {
                Logger.Error("No layer with name " + layerName);
                return null;
            }

            IEnumerable<RhinoObject> objs = m_doc.Objects.FindByLayer(m_doc.Layers[index]);
            foreach (RhinoObject obj in objs)
            {
                if (obj.Geometry is Mesh)
                    return obj.GetMaterial(true);
            }

            Logger.Error("No material with name " + layerName);
            return null;
        }

        /// <summary>
        /// Scans every object, hidden ones included, and returns the first mesh whose attribute
        /// material index matches. Returns Guid.Empty when none matches.
        /// </summary>
        Guid GetMeshHavingMaterial(int materialIndex)
        {
            ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings();
            settings.HiddenObjects = true;
            foreach (RhinoObject rhinoObj in m_doc.Objects.GetObjectList(settings))
            {
                if (rhinoObj.Geometry is Mesh &&
                    rhinoObj.Attributes.MaterialIndex == materialIndex)
                {
                    return rhinoObj.Id;
                }
            }
            return Guid.Empty;
        }

        /// <summary>
        /// The mesh is reached through its layer's material. If several meshes share that material
        /// index, the first one in the object list is changed.
        /// </summary>
        public void SetMeshActive(string layerName, bool active)
        {
            Material mat = GetMaterialForLayerNamed(layerName); // image
            if (mat == null)
                return;

            Guid guid = GetMeshHavingMaterial(mat.MaterialIndex);
            RhinoObject rhObj = Utility.FindObject(m_doc, guid);
            if (rhObj != null)
            {
                rhObj.Attributes.SetUserString(ImageActiveKey, active ? ImageActiveString : ImageNonActiveString);
                rhObj.CommitChanges();
            }
        }

        public bool IsMeshActive(string layerName)
        {
            Material mat = GetMaterialForLayerNamed(layerName); // image
            if (mat == null)
                return false;

            Guid guid = GetMeshHavingMaterial(mat.MaterialIndex);
            RhinoObject rhObj = Utility.FindObject(m_doc, guid);
            if (rhObj == null)
                return false;

            string value = rhObj.Attributes.GetUserString(ImageActiveKey);
            if (string.IsNullOrEmpty(value))
                return false;
            return value == ImageActiveString;
        }

        /// <summary>
        /// The base class has no dialog and returns null; the platform subclasses override this.
        /// </summary>
        public virtual string AskForImageFile()
        {
            return null;
        }

        /// <summary>
        /// The base class always fails and leaves both outputs null.
        /// </summary>
        public virtual bool OpenImageFile(string filename, RunMode mode, out Bitmap image, out string savedImageFile)
        {
            image = null;
            savedImageFile = null;
            return false;
        }

        /// <summary>
        /// When replacing, the new layer reuses the old name. The old layer is unlocked
        /// (CreateMeshFromImage locks image layers) before it and its material are deleted.
        /// Otherwise the name comes from one more than the highest progressive among existing
        /// children, so with no children progressive 0 is used.
        /// </summary>
        public Layer CreateOrReplaceLayer(Layer layerToReplace = null)
        {
            Layer parentLayer = AcquireImageLayer();

            string layerName;

            if (layerToReplace != null)
            {
                layerName = layerToReplace.Name;
                layerToReplace.IsLocked = false;
                layerToReplace.SetPersistentLocking(false);
                Utility.CommitLayerChanges(layerToReplace);
                DeleteImageLayer(layerToReplace.Name);
            }
            else
            {
                int progressive = -1;
                Layer[] children = parentLayer?.GetChildren();
                if (children != null)
                {
                    foreach (Layer layer in children)
                    {
                        int current = Utility.GetProgressiveFromString(layer.Name);
                        if (current > progressive)
                            progressive = current;
                    }
                }

                layerName = Utility.GetProgressiveString(progressive + 1);
            }

            // The new layer becomes a child of the image parent. The document's copy is returned,
            // looked up by the index that Add reports.
            Layer imgLayer = new Layer
            {
                Name = layerName,
                ParentLayerId = m_doc.Layers[parentLayer.Index].Id
            };
            var ret = m_doc.Layers.Add(imgLayer);
            imgLayer = m_doc.Layers[ret];

            return imgLayer;
        }

        /// <summary>
        /// Adds a white, opaque material textured with the image, then makes the target layer
        /// visible and locked. Returns a single-face mesh on WorldXY, sized from the bitmap, which
        /// the caller passes to FinalizeAndAddMeshImage.
        /// </summary>
        public Mesh CreateMeshFromImage(string imagePath, Layer targetLayer, out Material material)
        {
            Bitmap bmp = new Bitmap(imagePath);

            material = new Material
            {
                DiffuseColor = Color.White,
                Transparency = 0.0
            };
            m_doc.Materials.Add(material);
            material.SetBitmapTexture(imagePath);

            targetLayer.IsVisible = true;
            targetLayer.SetPersistentVisibility(true);
            targetLayer.IsLocked = true;
            targetLayer.SetPersistentLocking(true);

            Utility.CommitLayerChanges(targetLayer);

            double scale = RhinoMath.UnitScale(UnitSystem.Inches, m_doc.ModelUnitSystem);

            // Pixels divided by DPI gives inches, which are then converted to model units. For
            // example, 1200 px at 300 DPI is 4 inches; in a millimetre model the scale is 25.4,
            // giving 101.6.
            double width = (bmp.Width / bmp.HorizontalResolution) * scale;
            double height = (bmp.Height / bmp.VerticalResolution) * scale;

            return Mesh.CreateFromPlane(Plane.WorldXY, new Interval(0, width), new Interval(0.0, height), 1, 1);
        }

        /// <summary>
        /// Wraps the material in a basic render material named after the layer. The mesh is added
        /// on the layer with its material taken from the object and the Rendered display mode, and
        /// then gets that render material.
        /// </summary>
        public void FinalizeAndAddMeshImage(Layer layer, Material material, Mesh imageMesh)
        {
            // Create render material
            RenderMaterial rm = RenderMaterial.CreateBasicMaterial(material, m_doc);
            rm.Name = layer.Name;

            // Add render material to the document
            m_doc.RenderMaterials.Add(rm);

            // Add the mesh to the document
            ObjectAttributes attributes = new ObjectAttributes
            {
                MaterialSource = ObjectMaterialSource.MaterialFromObject,
                LayerIndex = layer.Index
            };
            attributes.SetDisplayModeOverride(DisplayModeDescription.FindByName("Rendered"));
                
            Guid meshGuid = m_doc.Objects.AddMesh(imageMesh, attributes);
            RhinoObject drawnObject = m_doc.Objects.Find(meshGuid);
            drawnObject.RenderMaterial = rm;
            drawnObject.CommitChanges();

            // SetMeshActive finds the mesh through the material of the first mesh on this layer,
            // so it must run after the mesh has been added to the layer.
            SetMeshActive(layer.Name, true);
        }

        /// <summary>
        /// The base class always fails with a null layer; subclasses implement the interactive
        /// flow.
        /// </summary>
        public virtual Result AddOrReplaceImageLayer(out Layer layer, Layer layerToReplace = null)
        {
            layer = null;
            return Result.Failure;
        }

        public virtual bool AddOrReplaceLayerImageScripted(string filename, out Layer layer, Layer layerToReplace = null)
        {
            layer = null;
            return false;
        }
    }

    /// <summary>
    /// Holds a mapping made from a translation and an optional pair of vectors. Rotation is the
    /// angle from the source vector to the target vector in WorldXY, and scale is the ratio of
    /// their lengths. Without both vectors, rotation is 0 and scale is 1, which leaves a pure
    /// translation.
    /// </summary>
    public class ImageScanRemappingData
    {
        public Point3d Origin { get; set; }
        public Vector3d TranslationVector { get; set; }
        public Vector3d SourceMappingVector { get; set; }
        public Vector3d TargetMappingVector { get; set; }
        public double RotationAngle
        {
            get
            {
                if (SourceMappingVector != Vector3d.Unset && TargetMappingVector != Vector3d.Unset)
                    return Vector3d.VectorAngle(SourceMappingVector, TargetMappingVector, Plane.WorldXY);
                return 0;
            }
        }

        public double ScaleFactor
        {
            get
            {
                if (SourceMappingVector != Vector3d.Unset && TargetMappingVector != Vector3d.Unset)
                    return TargetMappingVector.Length / SourceMappingVector.Length;
                return 1;
            }
        }

        public Transform Transform
        {
            get
            {
                Transform t = Transform.Identity;
                Point3d orig = Origin + TranslationVector;
                // Transforms apply right to left: first the translation, then scaling and rotation
                // about the translated origin. With Origin (0,0,0), translation (10,0,0) and scale
                // 2, the point (1,0,0) moves to (11,0,0) and then to (12,0,0).
                return t * Transform.Rotation(RotationAngle, orig) * Transform.Scale(orig, ScaleFactor) * Transform.Translation(TranslationVector);
            }
        }

        /// <summary>
        /// Origin is not set here, so it keeps the Point3d default of (0,0,0).
        /// </summary>
        public ImageScanRemappingData(Vector3d translationVector, Vector3d? sourceMappingVector = null, Vector3d? targetMappingVector = null)
        {
            TranslationVector = translationVector;
            SourceMappingVector = sourceMappingVector ?? Vector3d.Unset;
            TargetMappingVector = targetMappingVector ?? Vector3d.Unset;
        }

        public ImageScanRemappingData(ImageScanRemappingData other)
        {
            Origin = other.Origin;
            TranslationVector = other.TranslationVector;
            SourceMappingVector = other.SourceMappingVector;
            TargetMappingVector = other.TargetMappingVector;
        }
    }
}
