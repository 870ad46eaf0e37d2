/*
 * A dialog lists the document's image layers that have a material, one grid row each, with an
 * active check box, an editable name, a 0–100 transparency slider and Remove, Replace and
 * AutoTracing buttons. FillForm builds ScanItemData rows from the image scan manager and
 * subscribes each one to OnItemChanged, which writes grid edits back to layers, materials and mesh
 * activity and redraws the views. Adding or replacing an image asks for a file and builds a mesh
 * on a layer. It then runs two pick stages: TranslateOrStartMapping either moves the mesh or
 * collects a source segment, and RotateAndScale collects a target segment. The result is recorded
 * as remapping data, and the layer is then finalized or deleted depending on how the picks ended.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Bitmap = System.Drawing.Bitmap;
using Color = System.Drawing.Color;

namespace FenreRio.UX
{
    public class ScanManagementDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// Document whose views are redrawn after each change and whose layer table is modified
        /// when a row is renamed.
        /// </summary>
        RhinoDoc m_doc;

        /// <summary>
        /// Obtained from the document in the constructor; the dialog's layer, material and mesh
        /// lookups all go through it by layer name.
        /// </summary>
        ImageScanManagerBase m_imageScanManager;

        ObservableCollection<ScanItemData> m_scanItems = new ObservableCollection<ScanItemData>();

        readonly int RowHeight = 24;

        /// <summary>
        /// InitializeComponent must run first because LocalizeForm, FillForm and MapEvents all use
        /// the controls it creates.
        /// </summary>
        public ScanManagementDialog(RhinoDoc doc)
        {
            InitializeComponent();
            m_doc = doc;
            m_imageScanManager = ImageScanManagerBase.AcquireFromDoc<ImageScanManagerMacOS>(doc);

            LocalizeForm();
            FillForm();
            MapEvents();
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_closeBtn;
        }

        protected override void MapEvents()
        {
            m_addBtn.Click += OnAddButtonClick;
            m_closeBtn.Click += OnCloseBtnClick;
        }

        protected override void FillForm()
        {
            // Rows are rebuilt from scratch on each call, so existing items are dropped rather
            // than updated in place.
            m_grid.DataStore = null;
            m_scanItems.Clear();
            m_grid.Invalidate();

            List<Layer> imageLayers = m_imageScanManager.GetCurrentImageLayers();

            // A null list leaves the grid empty with no data store attached.
            if (imageLayers == null)
                return;

            foreach (Layer layer in imageLayers)
            {
                Material layerMaterial = m_imageScanManager.GetMaterialForLayerNamed(layer.Name);
                // Layers without a material get no row, since the row's transparency is read from
                // that material.
                if (layerMaterial == null)
                    continue;

                bool isActive = m_imageScanManager.IsMeshActive(layer.Name);

                // Converts the material's 0–1 transparency to a percent; for example 0.456 gives
                // 45.6, which the int cast truncates to 45, and 1.2 would clamp to 100.
                ScanItemData item = new ScanItemData(
                    layer.Name, 
                    (int)RhinoMath.Clamp(layerMaterial.Transparency * 100, 0, 100), 
                    isActive);

                // Subscribed after construction, so building the row raises no change and only
                // later edits reach the document.
                item.PropertyChanged += OnItemChanged;

                m_scanItems.Add(item);
            }

            // Reattaching the collection and pushing from the source makes the cells show the
            // freshly read values.
            m_grid.DataStore = m_scanItems;
            m_grid.UpdateBindings(BindingUpdateMode.Source);
        }

        void LocalizeForm()
        {
            Title = I18n.Tr("Image management");
            m_purgeEmbeddedImagesBtn.Text = I18n.Tr("Purge embedded images");
            m_closeBtn.Text = I18n.Tr("Close");
            m_addBtn.Text = I18n.Tr("Add...");
        }

        void OnAddButtonClick(object sender, EventArgs e)
        {
            // FillForm runs afterwards so the new layer shows up as a row.
            AddOrReplaceImage();
            FillForm();
            m_doc.Views.Redraw();
        }

        void OnCloseBtnClick(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Dispatches on PropertyName, which SetField fills from the property's own name, so each
        /// case string must match a ScanItemData property name exactly.
        /// </summary>
        void OnItemChanged(object sender, PropertyChangedEventArgs args)
        {
            ScanItemData changedItem = sender as ScanItemData;
            if (changedItem == null)
                return;

            switch (args.PropertyName)
            {
                case "Transparency":
                    int newTransparency = changedItem.Transparency;

                    Material material = m_imageScanManager.GetMaterialForLayerNamed(changedItem.Name);
                    if (material == null)
                        return;

                    // Percent back to the 0–1 range, e.g. 45 becomes 0.45; CommitChanges writes
                    // the edit to the document's material.
                    material.Transparency = newTransparency / 100.0;
                    material.CommitChanges();

                    m_doc.Views.Redraw();
                    break;

                case "IsActive":
                    bool newActiveCheckState = changedItem.IsActive;

                    m_imageScanManager.SetMeshActive(changedItem.Name, newActiveCheckState);

                    HashSet<Layer> layersToShow;
                    // Visibility is only changed when NeedToShow returns true, and the layer is
                    // looked up by the row's current name.
                    bool needToShow = m_imageScanManager.NeedToShow(out layersToShow);
                    if (needToShow)
                        m_imageScanManager.SetImageVisibility(newActiveCheckState, m_imageScanManager.GetLayerNamed(changedItem.Name));

                    break;

                case "Name":
                    // The layer is renamed with the row, so the lookups by name keep finding it.
                    Layer renamedLayer = m_imageScanManager.GetLayerNamed(changedItem.LayerName);
                    if (renamedLayer != null)
                    {
                        renamedLayer.Name = changedItem.Name;
                        m_doc.Layers.Modify(renamedLayer, renamedLayer.Index, true);
                        // LayerName catches up only after a successful modify: renaming "Scan1" to
                        // "Front" looks up "Scan1", renames it, then stores "Front" for the next
                        // rename; if the lookup fails LayerName keeps the old name.
                        changedItem.LayerName = changedItem.Name;
                    }
                    break;

                default:
                    break;
            }
        }

        public void AddOrReplaceImage(Layer layerToReplace = null)
        {
            string filename = m_imageScanManager.AskForImageFile();
            Bitmap bitmap;
            // Nothing is created when the file can't be opened; the filename handed back through
            // the out parameter is the one used from here on.
            if (!m_imageScanManager.OpenImageFile(filename, RunMode.Interactive, out bitmap, out filename))
                return;

            int height = bitmap.Height;
            // The bitmap is released at once, since the mesh is built from the filename.
            bitmap.Dispose();

            Layer layer = null;
            Material material = null;
            Mesh imageMesh = null;
            // These locals are captured by the action below and read after it is run, to decide
            // between finalizing and deleting.
            OperationType state = OperationType.Cancelled;

            Action<object, EventArgs> action = delegate (object s, EventArgs e)
            {
                layer = m_imageScanManager.CreateOrReplaceLayer(layerToReplace);
                imageMesh = m_imageScanManager.CreateMeshFromImage(filename, layer, out material);
                BoundingBox bbox = imageMesh.GetBoundingBox(false);

                Point3d anchorPnt1 = Point3d.Unset;
                Point3d anchorPnt2 = Point3d.Unset;
                bool showPreview = false;
                ImageScanRemappingData remappingData;

                using (ImageScanConduit conduit = new ImageScanConduit(m_doc, filename))
                {
                    conduit.MeshToShow = imageMesh;
                    conduit.MaterialTransparency = 0.7;
                    // The box is measured before the move, so a center of (50,30,0) shifts the
                    // mesh by (-50,-30,0) and centers it on the world origin.
                    imageMesh.Translate(Plane.WorldXY.Origin - bbox.Center);
                    conduit.Toggle(true);
                    m_doc.Views.Redraw();

                    // Starts with a zero vector; pressing Enter at the first prompt leaves it that
                    // way and the Completed state applies that transform.
                    remappingData = new ImageScanRemappingData(new Vector3d());

                    showPreview = false;
                    using (var gp = new GetPoint())
                    {
                        gp.SetCommandPrompt(I18n.Tr("Pick a point to start transforming or enter to confirm"));
                        gp.ClearConstraints();
                        gp.AcceptNothing(true);
                        // Each frame draws an unmoved duplicate; once showPreview is set, after
                        // Enter at the second prompt, it also draws a duplicate moved by the
                        // cursor minus anchorPnt1, so both positions are visible.
                        gp.DynamicDraw += (s, e) =>
                        {
                            Mesh transientMesh = imageMesh.DuplicateMesh();
                            
                            if (anchorPnt1 != Point3d.Unset)
                                e.Display.DrawPoint(anchorPnt1, Color.Red);

                            if (showPreview)
                            {
                                if (anchorPnt1 != Point3d.Unset)
                                {
                                    Mesh previewMesh = imageMesh.DuplicateMesh();
                                    previewMesh.Translate(e.CurrentPoint - anchorPnt1);
                                    conduit.OnDynamicDraw(e, previewMesh);
                                }

                                if (anchorPnt2 != Point3d.Unset)
                                {
                                    e.Display.DrawPoint(anchorPnt2, Color.Red);
                                    e.Display.DrawLine(new Line(anchorPnt1, anchorPnt2), Color.Red, 2);
                                }
                            }

                            conduit.OnDynamicDraw(e, transientMesh);

                        };

                        state = TranslateOrStartMapping(gp, remappingData, ref anchorPnt1, ref anchorPnt2, ref showPreview);
                    }
                    // Reset so the second stage's preview stays off until RotateAndScale has its
                    // first target point.
                    showPreview = false;

                    using (GetPoint gp = new GetPoint())
                    {
                        Point3d targetPnt1 = Point3d.Unset;
                        Point3d targetPnt2 = Point3d.Unset;

                        // The preview sets its vectors on a new ImageScanRemappingData built from
                        // remappingData, never on remappingData itself; red marks the source
                        // segment and blue the target segment that follows the cursor.
                        gp.DynamicDraw += (s, e) =>
                        {
                            if (showPreview)
                            {
                                Mesh previewMesh = imageMesh.DuplicateMesh();

                                ImageScanRemappingData data = new ImageScanRemappingData(remappingData);
                                data.TranslationVector = targetPnt1 - data.Origin;
                                data.TargetMappingVector = e.CurrentPoint - targetPnt1;

                                previewMesh.Transform(data.Transform);

                                Point3d anchorStart = data.Origin;
                                Point3d anchorEnd = data.Origin + data.SourceMappingVector;
                                e.Display.DrawPoint(anchorStart, Color.Red);
                                e.Display.DrawPoint(anchorEnd, Color.Red);
                                e.Display.DrawLine(new Line(anchorStart, anchorEnd), Color.Red, 2);

                                Point3d targetStart = data.Origin + data.TranslationVector;
                                Point3d targetEnd = targetStart + data.TargetMappingVector;
                                e.Display.DrawPoint(targetStart, Color.Blue);
                                e.Display.DrawPoint(targetEnd, Color.Blue);
                                e.Display.DrawLine(new Line(targetStart, targetEnd), Color.Blue, 2);

                                conduit.MaterialTransparency = 0.7;
                                conduit.OnDynamicDraw(e, previewMesh);
                            }
                        };
                        

                        // Only RotationScale enters the second stage; anchors (0,0,0) and (10,0,0)
                        // give a source vector of (10,0,0).
                        if (state == OperationType.RotationScale)
                        {
                            remappingData.SourceMappingVector = anchorPnt2 - anchorPnt1;
                            state = RotateAndScale(gp, remappingData, ref targetPnt1, ref targetPnt2, ref showPreview);
                        }

                        // Returning here leaves the action before the remapping is recorded; the
                        // caller then sees Cancelled and deletes the created layer.
                        if (state == OperationType.Cancelled)
                            return;
                        // Applies to both a translation-only result and a completed rotation and
                        // scale.
                        if (state == OperationType.Completed)
                            imageMesh.Transform(remappingData.Transform);
                    }
                    conduit.Toggle(true);
                    m_doc.Views.Redraw();
                    // The remapping is stored keyed by the image's layer.
                    m_imageScanManager.ImageScanRemappings.Add(layer, remappingData);
                }
            };

            // Reset before the action runs so the check below reflects only what the action set.
            state = OperationType.Cancelled;
            PatternNodePushButton(new EventHandler<EventArgs>(action));
            if (state == OperationType.Completed && layer != null && material != null && imageMesh != null)
            {
                m_imageScanManager.FinalizeAndAddMeshImage(layer, material, imageMesh);
                return;
            }

            // Any other outcome removes the layer the action produced, looked up by its name.
            if(layer != null)
            {
                m_imageScanManager.DeleteImageLayer(layer.Name);
            }
        }

        /// <summary>
        /// First prompt: Enter returns Completed with remappingData unchanged and Escape cancels. A
        /// point becomes anchorPnt1, and the second prompt then decides between translation (Enter,
        /// then a target point) and mapping (another point).
        /// </summary>
        OperationType TranslateOrStartMapping(GetPoint gp, ImageScanRemappingData remappingData, ref Point3d anchorPnt1, ref Point3d anchorPnt2, ref bool showPreview)
        {
            GetResult result = gp.Get();
            if (result != GetResult.Nothing)
            {
                if (result == GetResult.Cancel)
                    return OperationType.Cancelled;

                if (result == GetResult.Point)
                {
                    anchorPnt1 = gp.Point();
                    gp.SetCommandPrompt(I18n.Tr("Pick another point to start mapping or press ENTER to translate"));
                    gp.AcceptNothing(true);
                }

                result = gp.Get();

                if (result == GetResult.Nothing)
                {
                    showPreview = true;
                    // Enter switches to translation: the moved preview is turned on and picks
                    // repeat until a point or a cancel arrives.
                    result = gp.Get();

                    while (result != GetResult.Point)
                    {
                        if (result == GetResult.Cancel)
                            return OperationType.Cancelled;

                        result = gp.Get();
                    }

                    // With anchor (1,2,0) and target (4,6,0) the translation vector is (3,4,0).
                    remappingData.Origin = anchorPnt1;
                    remappingData.TranslationVector = new Vector3d(gp.Point() - anchorPnt1);

                    return OperationType.Completed;
                }
                else if (result == GetResult.Cancel)
                {
                    return OperationType.Cancelled;
                }
                else if (result == GetResult.Point)
                {
                    // A second point fixes the source segment from anchorPnt1 to anchorPnt2 and
                    // hands over to RotateAndScale.
                    remappingData.Origin = anchorPnt1;
                    anchorPnt2 = gp.Point();
                    return OperationType.RotationScale;
                }
            }

            // Enter at the first prompt, or an unexpected result at the second, ends here with
            // remappingData left as it was.
            return OperationType.Completed;
        }

        /// <summary>
        /// Collects two target points that the source segment should map onto; the translation then
        /// moves the origin to the first target.
        /// </summary>
        OperationType RotateAndScale(GetPoint gp, ImageScanRemappingData remappingData, ref Point3d targetPnt1, ref Point3d targetPnt2, ref bool showPreview)
        {
            gp.SetCommandPrompt(I18n.Tr("Pick the first point to determine rotation and scale"));
            GetResult result = gp.Get();

            // Enter at the first target prompt completes with the source data only; any other
            // non-point result cancels.
            if (result != GetResult.Point)
            {
                if (result != GetResult.Nothing)
                    return OperationType.Cancelled;

                return OperationType.Completed;
            }

            targetPnt1 = gp.Point();
            gp.SetCommandPrompt(I18n.Tr("Pick the second point to determine rotation and scale"));

            showPreview = true;
            result = gp.Get();

            // At the second target prompt anything but a point cancels, Enter included.
            if (result != GetResult.Point)
            {
                return OperationType.Cancelled;
            }

            targetPnt2 = gp.Point();


            // With origin (0,0,0), targets (5,5,0) and (5,25,0): translation (5,5,0), target
            // mapping vector (0,20,0).
            remappingData.TranslationVector = targetPnt1 - remappingData.Origin;
            remappingData.TargetMappingVector = targetPnt2 - targetPnt1;

            return OperationType.Completed;

        }

        /// <summary>
        /// Results of the pick stages: Cancelled and Completed end the sequence, RotationScale
        /// leads into the second stage.
        /// </summary>
        internal enum OperationType
        {
            Cancelled = 0,
            Translation = 1,
            RotationScale = 2,
            Completed = 3,
        }

        GridView<ScanItemData> m_grid;
        Button m_purgeEmbeddedImagesBtn;
        Button m_addBtn;
        Button m_closeBtn;
        /// <summary>
        /// Each cell binds to a ScanItemData property by name, including the button captions, so
        /// renaming those properties breaks the bindings; the null in the bottom row is a spacer
        /// that pushes Add and Close to the right.
        /// </summary>
        private void InitializeComponent()
        {
            {
                Size = new Size(600, 300);
                MinimumSize = new Size(600, 300);
                Resizable = true;
                GridView<ScanItemData> gridView = new GridView<ScanItemData>();
                gridView.Columns.Add(new GridColumn()
                {
                    AutoSize = true,
                    Editable = true,
                    DataCell = new CheckBoxCell("IsActive"),
                    HeaderText = "Active",
                    ID = "IsActive"
                });
                gridView.Columns.Add(new GridColumn()
                {
                    AutoSize = true,
                    Editable = true,
                    DataCell = new TextBoxCell("Name"),
                    HeaderText = "Name",
                    ID = "Name"
                });
                gridView.Columns.Add(new GridColumn()
                {
                    Width = 200,
                    Editable = true,
                    DataCell = new CustomSliderCell("Transparency"),
                    HeaderText = "Transparency",
                    ID = "Transparency"
                });
                gridView.Columns.Add(new GridColumn()
                {
                    AutoSize = true,
                    Editable = false,
                    DataCell = new GenericButtonCell("RemoveText", OnRemoveItemClicked),
                    HeaderText = "",
                    ID = "Remove"
                });
                gridView.Columns.Add(new GridColumn()
                {
                    AutoSize = true,
                    Editable = false,
                    DataCell = new GenericButtonCell("ReplaceText", OnReplaceItemClicked),
                    HeaderText = "",
                    ID = "Replace"
                });
                gridView.Columns.Add(new GridColumn()
                {
                    AutoSize = true,
                    Editable = false,
                    DataCell = new GenericButtonCell("AutoTracingText", OnAutoTraceItemClicked),
                    HeaderText = "",
                    ID = "AutoTrace"
                });
                m_grid = gridView;
                m_purgeEmbeddedImagesBtn = new Button
                {
                    Text = I18n.Tr("Purge embedded images"),
                    ID = "m_purgeEmbeddedImagesBtn"
                };
                m_addBtn = new Button
                {
                    Text = I18n.Tr("Add..."),
                    ID = "m_addBtn"
                };
                m_closeBtn = new Button
                {
                    Text = I18n.Tr("Close"),
                    ID = "m_closeBtn"
                };
                TableLayout tableLayout = new TableLayout();
                tableLayout.Padding = EtoUtils.DialogPadding;
                tableLayout.Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);
                tableLayout.Rows.Add(new TableRow(new TableCell[] { m_grid }) { ScaleHeight = true });
                tableLayout.Rows.Add(Eto.Forms.TableLayout.Horizontal(EtoUtils.ControlSpacing, m_purgeEmbeddedImagesBtn, null, m_addBtn, m_closeBtn));
                Content = tableLayout;
                return;
            }
        }
        
        /// <summary>
        /// Row model for one image layer; every change to IsActive, Name or Transparency goes
        /// through SetField and raises PropertyChanged.
        /// </summary>
        internal class ScanItemData : INotifyPropertyChanged
        {
            bool m_isActive;
            string m_name;
            int m_transparency;

            public event PropertyChangedEventHandler PropertyChanged;

            public bool IsActive
            {
                get { return m_isActive; }
                set { SetField(ref m_isActive, value); }
            }

            public string Name
            {
                get { return m_name; }
                set { SetField(ref m_name, value); }
            }

            public int Transparency
            {
                get { return m_transparency; }
                set { SetField(ref m_transparency, value); }
            }

            /// <summary>
            /// Name of the layer in the document, which follows Name once the layer is renamed.
            /// </summary>
            internal string LayerName { get; set; }

            public ScanItemData(string name, int transparency, bool isActive)
            {
                // Fields are set directly, so building a row raises no change, and LayerName
                // starts equal to the name.
                m_name = name;
                LayerName = name;
                m_transparency = transparency;
                m_isActive = isActive;
            }

            /// <summary>
            /// Caption read by the Remove button cell through its binding.
            /// </summary>
            public string RemoveText
            {
                get { return I18n.Tr("Remove"); }
            }
           
            public string ReplaceText
            {
                get { return I18n.Tr("Replace..."); }
            }

            public string AutoTracingText
            {
                get { return I18n.Tr("AutoTracing"); }
            }
         
            protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
            {
                // An equal value returns false without raising the event, so rebinding the same
                // value writes nothing back to the document.
                if (EqualityComparer<T>.Default.Equals(field, value))
                    return false;

                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }
        }

        void OnRemoveItemClicked(object sender, GridCellMouseEventArgs args)
        {
            // Deletes by the row's Name; a failed delete shows a message and leaves the grid
            // unchanged, a successful one rebuilds it.
            ScanItemData item = args.Item as ScanItemData;
            if (item == null)
                return;

            DialogResult result = MessageBox.Show(I18n.Tr("Confirm image deletion?"), I18n.Tr("Delete image"), MessageBoxButtons.YesNo, MessageBoxType.Warning);
            if (result == DialogResult.Yes)
            {
                if (!m_imageScanManager.DeleteImageLayer(item.Name))
                {
                    MessageBox.Show(I18n.Tr("Could not delete the image and its related layer."), I18n.Tr("Deletion failed"), MessageBoxButtons.OK, MessageBoxType.Warning);
                    return;
                }

                FillForm();
                m_doc.Views.Redraw();
            }
        }

        void OnReplaceItemClicked(object sender, GridCellMouseEventArgs args)
        {
            ScanItemData item = args.Item as ScanItemData;
            if (item == null)
                return;

            DialogResult result = MessageBox.Show(I18n.Tr("Confirm image replacement?"), I18n.Tr("Replace image"), MessageBoxButtons.YesNo, MessageBoxType.Warning);
            if (result == DialogResult.Yes)
            {
                // The layer is looked up by the row's name and handed to the same add sequence as
                // its replacement target.
                Layer layerToReplace = m_imageScanManager.GetLayerNamed(item.Name);
                AddOrReplaceImage(layerToReplace);
            }
        }

        void OnAutoTraceItemClicked(object sender, GridCellMouseEventArgs args)
        {
            ScanItemData item = args.Item as ScanItemData;
            if (item == null)
                return;
            // The row's layer and the same scan manager are passed to a modal AutoTraceDialog.
            Layer layerToTrace = m_imageScanManager.GetLayerNamed(item.Name);

            EtoUtils.ShowModalEto(new AutoTraceDialog(m_doc, layerToTrace, m_imageScanManager), null);
        }

        /// <summary>
        /// Slider cell that binds its value to a string property as it's hard to do it natively
        /// </summary>
        internal class CustomSliderCell : CustomCell
        {
            /// <summary>
            /// Name of the ScanItemData property whose int value the slider shows and edits.
            /// </summary>
            string m_valueBindingPropertyName;


            public CustomSliderCell(string valueBindingPropertyName)
            {
                m_valueBindingPropertyName = valueBindingPropertyName;
            }

            protected override Control OnCreateCell(CellEventArgs args)
            {
                ScanItemData item = args.Item as ScanItemData;
                if (item == null)
                    return null;

                Rhino.UI.Controls.Slider slider = new Rhino.UI.Controls.Slider(args.Grid, true);
                slider.ID = $"m_slider_{args.Row}";
                slider.MarkerPointColor1 = SystemColors.Highlight;
                slider.DrawTextOnTop = false;
                slider.Decimals = 0;
                slider.MultipleValues = false;
                // The 0–100 range with zero decimals matches the integer transparency percent.
                slider.SetMinMax(0.0, 100.0);

                string targetDataContextPropertyName = "Value1";

                slider.DataContext = item;
                // Binds the slider's Value1 to the row property as an int and pushes the current
                // value into the slider.
                slider.BindDataContext<int>(targetDataContextPropertyName, m_valueBindingPropertyName);
                slider.UpdateBindings(BindingUpdateMode.Source);
                return slider;

            }

            protected override void OnConfigureCell(CellEventArgs args, Control control)
            {
                ScanItemData item = args.Item as ScanItemData;
                if (item == null)
                    return;

                Eto.Forms.Slider slider = control as Eto.Forms.Slider;
                if (slider != null)
                {
                    slider.DataContext = item;
                    // When a cell control is reused for another row, its data context is switched
                    // to that row's item and refreshed.
                    slider.UpdateBindings(BindingUpdateMode.Source);
                }

            }

            protected override string OnGetIdentifier(CellEventArgs args)
            {
                ScanItemData item = args.Item as ScanItemData;
                if (item == null)
                    return base.GetIdentifier(args);

                // For example "Scan1.Transparency"; rows without a ScanItemData fall back to the
                // base identifier.
                return item.Name + "." + m_valueBindingPropertyName;
            }
        }
    }
}
