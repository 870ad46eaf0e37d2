/*
 * Shows the document's pattern parts as a thumbnail grid and previews the selected parts' curves
 * under a transform the user builds up. Grid selection fills m_selectedParts, and the dynamic draw
 * hook renders those curves through m_currentTrafo. Translate and rotate run repeated Rhino point
 * picks; each completed pick composes one more step onto m_currentTrafo, and reset returns it to
 * identity. Pinning turns the current transform into transform nodes for every selected part's
 * nodes, records their ids in TrafoNodes and closes with Ok. RestorePreviousState rebuilds the
 * selection and transform from stored nodes, then deletes objects that no other node depends on.
 */
using Eto.Forms;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Rhino.Input.Custom;
using IxdeTo;
using IxdeTo.Parts;
using System.Linq;
using System.Collections.ObjectModel;
using Rhino.UI;
using DialogResult = Eto.Forms.DialogResult;

namespace FenreRio.UX
{ 
    /// <summary>
    /// Holds the part preview modal window UI together with its event connections
    /// </summary>
    public class PartPreviewDialog : PatternNodeEtoDialog
    {
        private Rhino.RhinoDoc m_doc;
        private Button m_okBtn;
        private Button m_rotateBtn, m_translateBtn, m_resetBtn, m_pinCurrentBtn;
        private CustomGridCollection<ImageListItem> m_gridBox;
        /// <summary>
        /// Builds a new list on every read, in selection order, so callers can change it without
        /// touching the dialog's selection.
        /// </summary>
        public List<string> CurrentPartsNames
        {
            get
            {
                var result = new List<string>();
                foreach(var item in m_selectedParts)
                {
                    result.Add(item.Name);
                }
                return result;
            }
        }
        /// <summary>
        /// Rebuilt from the grid in OnSelectedItemsChanged and from names in RestorePreviousState;
        /// DrawPreview and OnPinCurves read it.
        /// </summary>
        private List<PatternPart> m_selectedParts = new List<PatternPart>();
        /// <summary>
        /// Each new step is left-multiplied, so it applies after the earlier ones. For example,
        /// translate by (10,0,0) and then rotate 90° about the origin: point (0,0) goes to (10,0)
        /// and then to (0,10).
        /// </summary>
        private Transform m_currentTrafo = Transform.Identity;
        /// <summary>
        /// Filled in the same loop and order as the grid, so index i here is grid index i; the
        /// SelectedIndices assignments depend on this.
        /// </summary>
        private List<ImageListItem> m_items = new List<ImageListItem>();
        /// <summary>
        /// Ids of the transform nodes that OnPinCurves registered; entries are only appended, never
        /// removed here.
        /// </summary>
        public List<Guid> TrafoNodes { get; private set; } = new List<Guid>();
        /// <summary>
        /// Default cell size (icon width plus 20, by 120); genFunc then resizes each panel from its
        /// image.
        /// </summary>
        private Size m_gridItemSize = new Size(NodeSettings.PartIconSize+20, 120);
        /// <summary>
        /// InitializeComponent must run first, because FillForm, LocalizeForm and MapEvents all use
        /// the controls it creates.
        /// </summary>
        public PartPreviewDialog(RhinoDoc doc)
        {
            InitializeComponent();
            m_doc = doc;
            FillForm();
            LocalizeForm();
            MapEvents();
            Resizable = true;
        }

        /// <summary>
        /// Sets up the OK button as the default button
        /// </summary>
        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        /// <summary>
        /// Dialog has been cancelled, set everything back to its original state
        /// </summary>
        public void RestorePreviousState(RhinoDoc doc, List<string> partNames, List<Guid> oldTrafoNodes)
        {
            // Reads translation and rotation from the first stored id only, so the list needs at
            // least one entry. If that id gives no TransformNode, the method returns before
            // changing the selection or deleting anything.
            var exsitingNode = NodeRegistry.Get<TransformNode>(doc, oldTrafoNodes[0]);
            if (exsitingNode == null) return;

            m_selectedParts.Clear();
            var selectedItems = new HashSet<int>();
            foreach (var name in partNames)
            {
                // Names that are no longer in the part manager are skipped silently, so they are
                // neither selected nor drawn.
                var partManager = PartManager.AcquireFromDoc(doc);
                if (partManager.Contains(name))
                {
                    var part = partManager.Acquire(name);
                    m_selectedParts.Add(part);

                    // Matches by the grid item's text, and only the first item with that name is
                    // selected.
                    for (int i = 0; i < m_items.Count; i++)
                    {
                        if (m_items[i].Text == part.Name)
                        {
                            selectedItems.Add(i);
                            break;
                        }
                    }
                }
            }
            // Assigned once after the loop, so every found part stays selected in the grid.
            m_gridBox.SelectedIndices = selectedItems;
            // Translation comes before rotation about RotationCenter, mirroring how OnPinCurves
            // split the matrix, so starting from identity this rebuilds the pinned transform. Both
            // steps compose onto whatever m_currentTrafo already holds.
            TranslateCurrentPart(exsitingNode.Translation);
            RotateCurrentPart(exsitingNode.RotationCenter, exsitingNode.Rotation);

            // Only nodes that nothing depends on are removed. A MultiObjectNode's curves are
            // deleted one by one by their own ids instead of by the node id.
            foreach (var trafoID in oldTrafoNodes)
            {
                var trafoNode = NodeRegistry.Get(doc, trafoID);
                if (trafoNode.Dependant.Count == 0)
                {
                    // Delete MultiObjectNodes curves  
                    if (trafoNode is MultiObjectNode multiNode)
                    {
                        foreach(var curveID in multiNode.ObjectIdList)
                        {
                            Utility.DeleteRhinoObject(doc, curveID);
                        }
                    }
                    else
                    {
                        Utility.DeleteRhinoObject(doc, trafoID);
                    }
                }
            }
        }

        /// <summary>
        /// Marks items in the grid corresponding to the active parts
        /// </summary>
        internal void SelectActiveParts()
        {
            // Replaces the grid selection with the indices of the active parts, matched by name;
            // parts missing from the grid are ignored.
            var partManager = PartManager.AcquireFromDoc(m_doc);
            var activeParts = partManager.GetActiveParts();
            var selectedIndices = new HashSet<int>();
            foreach(var activePart in activeParts)
            {
                for (int i = 0; i < m_items.Count; i++)
                {
                    if (m_items[i].Text == activePart.Name)
                    {
                        selectedIndices.Add(i);
                        break;
                    }
                }
            }
            m_gridBox.SelectedIndices = selectedIndices;
        }

        protected override void FillForm()
        {
            // Clears both the grid and m_items first, so repeated calls don't duplicate entries
            // and the indices stay aligned.
            m_gridBox.ClearDataStore();

            var partsManager = PartManager.AcquireFromDoc(m_doc);

            m_items.Clear();
            var partMaxWidth = NodeSettings.PartIconSize;
            foreach (var part in partsManager)
            {
                // Only PatternPart entries get a grid item; other entries from the manager are
                // skipped.
                if (part is PatternPart patternPart)
                {
                    var thumbOption = new PartThumbnailOptions(partMaxWidth, -1, default, false, false, default, false);
                    var img = patternPart.GetThumbnailFast(thumbOption).ToEto();

                    var item = new ImageListItem { Text = patternPart.Name, Image = img };
                    m_items.Add(item);
                    m_gridBox.AddItem(item);
                }
            }
        }

        protected override void SafeOnShown()
        {
            BringToFront();
        }

        /// <summary>
        /// Chooses the transform node type that matches the source node: a multi-object node gets a
        /// multi-object transform node, and any other node gets a TransformNode.
        /// </summary>
        private ITransformLike CreateTrafoNode(PatternNode node)
        {
            if (node is MultiObjectNode multi)
            {
                return MultiObjectTransfomNode.Create(multi);
            }
            else
            {
                return TransformNode.Create(node);
            }
        }

        /// <summary>
        /// With nothing selected, it prints a message and returns, leaving the dialog open and
        /// DialogResult unchanged.
        /// </summary>
        private void OnPinCurves(object sender, EventArgs e)
        {
            if (m_selectedParts.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot pin curve, no part selected"));
                return;
            }

            bool showPrintBoxes = PartManager.AcquireFromDoc(m_doc).ShowPrintBoxes;

            // Pin curves
            foreach(var part in m_selectedParts)
            {
                foreach (var node in part.Nodes)
                {
                    // Print box nodes are skipped while print boxes are hidden, which matches what
                    // DrawPreview shows.
                    if (node is PrintBoxNode && !showPrintBoxes)
                    {
                        continue;
                    }

                    // Checks the source node's id against the ids already recorded in TrafoNodes.
                    if (!TrafoNodes.Contains(node.RhinoId))
                    {
                        var trafoNode = CreateTrafoNode(node);
                        // The translation is matrix column 3 with z dropped. For a rotation about
                        // Z, m00 is cos θ and m10 is sin θ, so atan2 gives θ; for 90°, atan2(1, 0)
                        // = π/2.
                        trafoNode.Translation = new Vector3d(m_currentTrafo[0, 3], m_currentTrafo[1, 3], 0);
                        trafoNode.Rotation = Math.Atan2(m_currentTrafo[1, 0], m_currentTrafo[0, 0]);
                        // For x' = Rx + t, translating by t and then rotating about t gives R(x +
                        // t − t) + t = Rx + t. So a center of origin + translation reproduces the
                        // matrix exactly.
                        trafoNode.RotationCenter = Point3d.Origin + trafoNode.Translation;
                        // The node's parameter starts at the lower end of the source's cached
                        // curve domain.
                        trafoNode.SelectedParam = node.GetCachedCurve(String.Empty).Domain.Min;
                        // A node is registered and recorded only if it evaluates; nodes that fail
                        // are dropped without a message.
                        if (trafoNode.EvaluateNode(string.Empty))
                        {
                            NodeRegistry.RegisterNode(trafoNode as PatternNode, true);
                            TrafoNodes.Add(trafoNode.RhinoId);
                        }
                    }
                }
            }
            
            // Only this path sets DialogResult to Ok in this class; the OK button and the close
            // shortcuts just close.
            DialogResult = DialogResult.Ok;
            Close();
        }

        private void OnResetClicked(object sender, EventArgs e)
        {
            // Clears only the transform; the selection and any pinned nodes stay as they are.
            m_currentTrafo = Transform.Identity;
            m_doc.Views.Redraw();
        }

        private void OnTranslateClicked(object sender, EventArgs e)
        {
            // Loops over pairs of start and end picks. Any pick that returns something other than
            // a point (for example a cancel) breaks the loop, and each completed pair commits one
            // translation.
            PatternNodePushButton((snd, evt) =>
            {
                bool loopOn = true;
                while (loopOn)
                {
                    // firstPoint is captured by the DynamicDraw closure below, so it has to be set
                    // before the second pick starts.
                    Point3d firstPoint = Point3d.Unset;
                    using (GetPoint gp = new GetPoint())
                    {
                        gp.SetCommandPrompt(I18n.Tr("Select where to start the translation"));
                        var getStatus = gp.Get();
                        if (getStatus != GetResult.Point)
                            break;
                        firstPoint = gp.Point();
                    }

                    using (GetPoint gp = new GetPoint())
                    {
                        gp.SetCommandPrompt(I18n.Tr("Select where to end the translation"));
                        gp.DynamicDraw += (s, drawEvt) =>
                        {
                            drawEvt.Display.DrawArrow(new Line(firstPoint, drawEvt.CurrentPoint), NodeSettings.TransformColor);
                            var transfo = drawEvt.CurrentPoint - firstPoint;
                            // Previews the candidate move applied after the committed transform;
                            // nothing is stored until the pick succeeds.
                            DrawPreview(drawEvt.Display, Transform.Translation(transfo) * m_currentTrafo);
                        };
                        var getStatus = gp.Get();
                        if (getStatus != GetResult.Point)
                            break;

                        // Commits only the vector between the two picks; z is kept here, though
                        // pinning later drops it.
                        TranslateCurrentPart(gp.Point() - firstPoint);
                        m_doc.Views.Redraw();
                    }
                }
            });
        }

        private void OnRotateClicked(object sender, EventArgs e)
        {
            // Each pass takes three picks: center, reference point, target point. The angle comes
            // from GeometryUtility.VectorAngle between the two vectors from the center, and any
            // failed pick ends the loop.
            PatternNodePushButton((snd, evt) =>
            {
                bool loopOn = true;
                while (loopOn)
                {
                    var origin = Point3d.Unset;
                    using (GetPoint gp = new GetPoint())
                    {
                        gp.SetCommandPrompt(I18n.Tr("Select the origin point of the rotation"));
                        var getStatus = gp.Get();
                        if (getStatus != GetResult.Point)
                            break;
                        origin = gp.Point();
                    }
                    var helperColor = NodeSettings.TransformColor;

                    var point = Point3d.Unset;
                    using (GetPoint gp = new GetPoint())
                    {
                        gp.SetCommandPrompt(I18n.Tr("Select the first point of rotation"));
                        gp.DynamicDraw += (s, drawEvt) =>
                        {
                            drawEvt.Display.DrawPoint(origin, helperColor);
                            drawEvt.Display.DrawLine(origin, drawEvt.CurrentPoint, helperColor);
                        };
                        var getStatus = gp.Get();
                        if (getStatus != GetResult.Point)
                            break;
                        point = gp.Point();
                    }

                    using (GetPoint gp = new GetPoint())
                    {
                        gp.SetCommandPrompt(I18n.Tr("Select the second point of rotation"));
                        gp.DynamicDraw += (s, drawEvt) =>
                        {
                            drawEvt.Display.DrawPoint(origin, helperColor);
                            drawEvt.Display.DrawLine(origin, point, helperColor);
                            drawEvt.Display.DrawLine(origin, drawEvt.CurrentPoint, helperColor);
                            var angle = GeometryUtility.VectorAngle(point - origin, drawEvt.CurrentPoint - origin);
                            // Previews the candidate rotation on top of the committed transform
                            // without storing it.
                            DrawPreview(drawEvt.Display, Transform.Rotation(angle, origin) * m_currentTrafo);
                        };
                        var getStatus = gp.Get();
                        if (getStatus != GetResult.Point)
                            break;
                        // Commits the rotation using the same angle calculation as the preview.
                        RotateCurrentPart(origin, GeometryUtility.VectorAngle(point - origin, gp.Point() - origin));
                        m_doc.Views.Redraw();
                    }
                }
            });

        }

        private void LocalizeForm()
        {
            Title = I18n.Tr("Part preview");

            m_okBtn.Text = I18n.Tr("OK");

            // The (R) and (T) hints match the shortcuts that MapEvents registers.
            m_rotateBtn.ToolTip = I18n.Tr("Rotate the part") + " (R)";
            m_translateBtn.ToolTip = I18n.Tr("Translate the part") + " (T)";
            m_resetBtn.ToolTip = I18n.Tr("Reset transformation");
            m_pinCurrentBtn.ToolTip = I18n.Tr("Pin current part");
        }

        internal void TranslateCurrentPart(Vector3d translation)
        {
            m_currentTrafo =  Transform.Translation(translation) * m_currentTrafo;
        }

        internal void RotateCurrentPart(Point3d origin, double angle)
        {
            m_currentTrafo =  Transform.Rotation(angle, origin) * m_currentTrafo;
        }

        /// <summary>
        /// A null trafo means the committed m_currentTrafo, as the dynamic draw hook passes. Each
        /// curve is duplicated before transforming, so the part's own curves are never moved.
        /// </summary>
        private void DrawPreview(DisplayPipeline display, Transform? trafo)
        {
            foreach(var part in m_selectedParts)
            {
                var partManager = PartManager.AcquireFromDoc(m_doc);
                // Whether print box curves are included follows the manager's ShowPrintBoxes,
                // matching OnPinCurves.
                var curves = part.GetAllCurves(string.Empty, partManager.ShowPrintBoxes);
                var helperColor = NodeSettings.TransformColor;
                foreach (var curve in curves)
                {
                    var previewCurve = curve.DuplicateCurve();
                    previewCurve.Transform(trafo ?? m_currentTrafo);
                    display.DrawCurve(previewCurve, helperColor);
                }
            }
        }

        protected override void MapEvents()
        {
            // A right-click or the Divide key closes; R, T and W click the rotate, translate and
            // pin buttons. The remaining keys are forwarded to the grid as key-down events.
            MapMouseButton(Eto.Forms.MouseButtons.Alternate, () => Close());
            MapKey(Keys.Divide, () => Close());
            MapKey(Keys.R, () => m_rotateBtn.PerformClick());
            MapKey(Keys.T, () => m_translateBtn.PerformClick());
            MapKey(Keys.W, () => m_pinCurrentBtn.PerformClick());
            MapKey(Keys.A, Keys.Control, () =>
            {
                m_gridBox.PerformKeyDown(this, new KeyEventArgs(Keys.A, KeyEventType.KeyDown), Keys.Control);
            });
            MapKey(Keys.Delete, () =>
            {
                m_gridBox.PerformKeyDown(this, new KeyEventArgs(Keys.Delete, KeyEventType.KeyDown), Keys.None);
            });
            MapKey(Keys.Home, () =>
            {
                m_gridBox.PerformKeyDown(this, new KeyEventArgs(Keys.Home, KeyEventType.KeyDown), Keys.None);
            });
            MapKey(Keys.PageUp, () =>
            {
                m_gridBox.PerformKeyDown(this, new KeyEventArgs(Keys.PageUp, KeyEventType.KeyDown), Keys.None);
            });
            MapKey(Keys.PageDown, () =>
            {
                m_gridBox.PerformKeyDown(this, new KeyEventArgs(Keys.PageDown, KeyEventType.KeyDown), Keys.None);
            });


            m_gridBox.SelectedItemsChanged += OnSelectedItemsChanged;
            m_okBtn.Click += (s, e) => Close();
            m_rotateBtn.Click += OnRotateClicked;
            m_translateBtn.Click += OnTranslateClicked;
            m_resetBtn.Click += OnResetClicked;
            m_pinCurrentBtn.Click += OnPinCurves;

            // Keeps the committed preview on screen while the dialog is open.
            DynamicDraw.DrawFunc += evt => DrawPreview(evt.Display, null);
        }

        private void OnSelectedItemsChanged(object sender, EventArgs e)
        {
            // Cleared first. With an empty selection it returns before focusing or redrawing,
            // leaving the list empty.
            m_selectedParts.Clear();

            var selectedItems = new List<object>(m_gridBox.SelectedItems);
            if (selectedItems == null || selectedItems.Count < 1)
            {
                return;
            }
            foreach (var obj in selectedItems)
            {
                // An item that isn't an ImageListItem stops processing and keeps only the parts
                // gathered so far.
                if (!(obj is ImageListItem listItem))
                {
                    return;
                }

                // Looks up the part by the item's text; the `as` cast gives null if that name
                // isn't a PatternPart.
                var part = PartManager.AcquireFromDoc(m_doc).Get(listItem.Text) as PatternPart;
                m_selectedParts.Add(part);
            }
            m_gridBox.Focus();
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Builds the controls and layout. In genFunc the IDs carry the index so that updateFunc
        /// can find the image and label again. Each panel is resized from its image, replacing
        /// m_gridItemSize: a 100×80 image gives 2·5+5+100 = 115 wide and 2·5+5+80+24 = 119 high.
        /// </summary>
        private void InitializeComponent()
        {
            Title = "Part preview";
            MinimumSize = new Size(600, 350);
            Height = 400;
            Padding = EtoUtils.DialogPadding;

            m_okBtn = new Button { Text = "OK" };

            m_rotateBtn = EtoUtils.CreateSquareButton(26);
            m_translateBtn = EtoUtils.CreateSquareButton(26);
            m_resetBtn = EtoUtils.CreateSquareButton(26);
            m_pinCurrentBtn = EtoUtils.CreateSquareButton(26);


            m_rotateBtn.Image = UXUtils.GetEtoBitmap("ic_object_rotate_24");
            m_rotateBtn.ImagePosition = ButtonImagePosition.Overlay;

            m_translateBtn.Image = UXUtils.GetEtoBitmap("ic_object_move_24");
            m_translateBtn.ImagePosition = ButtonImagePosition.Overlay;

            m_resetBtn.Image = UXUtils.GetEtoBitmap("ic_delete_24");
            m_resetBtn.ImagePosition = ButtonImagePosition.Overlay;

            m_pinCurrentBtn.Image = UXUtils.GetEtoBitmap("ic_pin_transform_curves_24");
            m_pinCurrentBtn.ImagePosition = ButtonImagePosition.Overlay;

            Func<ObservableCollection<ImageListItem>, int, Control> genFunc = (coll, index) =>
            {
                int imgPaddingWidth = 5, imgPaddingHeight = 5;

                var img = new ImageView()
                {
                    ID = $"m_image_{index}",
                    Image = coll[index].Image,
                    Width = coll[index].Image.Width,
                    Height = coll[index].Image.Height
                };
                var label = new Label()
                {
                    Text = coll[index].Text,
                    HorizontalAlign = HorizontalAlign.Center,
                    ID = $"m_label_{index}",
                    Width = coll[index].Image.Width,
                    Height = 24
                };
                var pn = new Panel
                {
                    Size = m_gridItemSize,
                    Content = new TableLayout
                    {
                        Padding = imgPaddingWidth,
                        Spacing = new Size(imgPaddingHeight, imgPaddingHeight),
                        Rows = { img, label }
                    }
                };
                pn.Size = new Size(2 * imgPaddingWidth + imgPaddingHeight + img.Width, 2 * imgPaddingWidth + imgPaddingHeight + img.Height + label.Height);
                return pn;
            };
            Action<Control, ObservableCollection<ImageListItem>, int> updateFunc = (ctrl, coll, index) =>
            {
                var panel = ctrl as Panel;
                if (panel == null) return;

                (panel.FindChild<ImageView>($"m_image_{index}")).Image = coll[index].Image;
                (panel.FindChild<Label>($"m_label_{index}")).Text = coll[index].Text;
            };
            m_gridBox = new CustomGridCollection<ImageListItem>(new List<ImageListItem>(),
                genFunc,
                updateFunc
            );
            m_gridBox.InternalPadding = 4;

            Content = new TableLayout
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow
                    {
                        ScaleHeight = true,
                        Cells =
                        {
                            new TableLayout
                            {
                                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                                Rows =
                                {
                                    new TableRow {
                                        Cells = {
                                            new TableCell(m_gridBox, true),
                                            new TableLayout {
                                                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                                                Rows =
                                                {
                                                    m_rotateBtn,
                                                    m_translateBtn,
                                                    m_resetBtn,
                                                    m_pinCurrentBtn,
                                                    null
                                                }
                                            }
                                        }
                                    }
                                }
                            },

                        }
                    },
                    new TableRow
                    {
                        Cells =
                            {
                                new TableLayout
                                {
                                    Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                                    Rows =
                                    {
                                        new TableRow(null, m_okBtn)
                                    }
                                }
                            }
                    },
                }
            };
        }
    }
}
