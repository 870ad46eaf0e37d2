/*
 * Edits one area grading center in a Rhino document: whether it is vertical or horizontal, which
 * curve nodes it grades, its center weight, and the separators that split its area, each with its
 * own scaling amount. The constructor builds the controls first, then sets titles, fills values
 * and attaches handlers last, so the values set in FillForm fire no handler. The dialog's
 * DynamicDraw redraws the area box and every separator on each frame, and most handlers end with a
 * view redraw to refresh it. The node and separator lists come in by reference, so the caller sees
 * every change made here, along with the separators collected in CentersToDeleteLater.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;

namespace FenreRio.UX
{
    public class GradeAreaDialog : PatternNodeEtoDialog
    {
        #region Fields
        /// <summary>
        /// Guards against re-entry while one handler sets another control whose change event would
        /// call back into it, such as the paired radio buttons or the slider and the stepper.
        /// </summary>
        private bool m_inhibitEvents = false;
        private RhinoDoc m_doc;
        private GradeProcessor m_gradeProc;
        private AoEGradeCenter m_center;
        private bool m_isEdit;
        /// <summary>
        /// Same list object the caller passed in; adding or removing nodes here changes the
        /// caller's list too.
        /// </summary>
        private System.Collections.Generic.List<BaseCurveNode> m_selectedNodes;
        /// <summary>
        /// Caller's separator list, kept in step with m_center so the preview area and the
        /// new-separator pick cover added separators and leave out removed ones.
        /// </summary>
        private System.Collections.Generic.List<GradeCenter> m_separators;
        
        /// <summary>
        /// Fixed size for the icon-only add and delete buttons.
        /// </summary>
        private Eto.Drawing.Size m_buttonSize = new Eto.Drawing.Size(50, 30);
        private Eto.Forms.GroupBox m_kindBox;
        private Eto.Forms.RadioButton m_horRadio;
        private Eto.Forms.RadioButton m_verRadio;

        private Eto.Forms.GroupBox m_curvesBox;
        private Eto.Forms.Button m_assignBtn;

        private Eto.Forms.GroupBox m_manageBox;
        private Eto.Forms.Button m_addBtn;
        private Eto.Forms.Button m_delBtn;
        private Eto.Forms.CheckBox m_centerWeightCheck;

        private Eto.Forms.GroupBox m_centersBox;
        private Eto.Forms.ListBox m_separatorsList;
        private Eto.Forms.Slider m_amountSlider;
        /// <summary>
        /// Shows the same whole-number percent as m_amountSlider; each one updates the other
        /// through its change handler.
        /// </summary>
        private CustomEtoNumericStepper m_amountPercUpDown;

        private Eto.Forms.Button m_okBtn;

        private const int k_firstColSpacing = 3;
        private Padding m_contentBoxPadding = new Padding(0, 2, 0, 0);
        private const int k_listWidth = 207;
        private const int k_sliderWidth = 137;
        private const int k_updownWidth = 70;

        /// <summary>
        /// Separators removed in the dialog are only hidden in the document and gathered here, so
        /// the caller can decide whether to delete them.
        /// </summary>
        public List<GradeCenter> CentersToDeleteLater = new List<GradeCenter>();
        #endregion

        #region Constructor
        /// <summary>
        /// InitializeComponent must run first, because every later step reads the controls it
        /// creates.
        /// </summary>
        public GradeAreaDialog(AoEGradeCenter c, RhinoDoc doc, bool isEdit,
            List<BaseCurveNode> assignedNodes,
            List<GradeCenter> separators)
        {
            InitializeComponent();

            this.m_center = c;
            this.m_doc = doc;
            this.m_isEdit = isEdit;

            this.m_selectedNodes = assignedNodes;
            this.m_separators = separators;
            this.m_gradeProc = GradeProcessor.FromDoc(m_doc);

            LocalizeForm();
            FillForm();
            MapEvents();
        }
        #endregion

        #region Methods
        public override void SetDefaultButton()
        {
            this.DefaultButton = this.m_okBtn;
        }

        private void LocalizeForm()
        {
            this.Title = I18n.Tr("Area grading");
            this.m_horRadio.Text = I18n.Tr("Horizontal");
            this.m_verRadio.Text = I18n.Tr("Vertical");
            this.m_kindBox.Text = I18n.Tr("Kind");  
            this.m_curvesBox.Text = I18n.Tr("Curves");
            this.m_assignBtn.Text = I18n.Tr("Assign");
            this.m_manageBox.Text = I18n.Tr("Manage");
            this.m_centerWeightCheck.Text = I18n.Tr("Center weight");
            this.m_centersBox.Text = I18n.Tr("Centers");
            this.m_okBtn.Text = I18n.Tr("OK");
        }

        protected override void FillForm()
        {
            // Amount controls stay disabled until a separator is picked in the list, since the
            // amount belongs to one separator.
            m_amountSlider.Enabled = false;
            m_amountPercUpDown.Enabled = false;

            // Set values into controls
            m_centerWeightCheck.Checked = m_center.CenterPositionInfluence;
            m_verRadio.Checked = m_center.IsVertical;
            System.Drawing.Color previewColor = NodeSettings.PreviewColor;
            System.Drawing.Color selectionColor = System.Drawing.Color.DarkGreen;
            // Filled once here to fill the list, then reassigned inside the draw callback so the
            // preview follows separators added or removed later.
            List<GradeCenter> centers = m_center.GetSeparatorCenters();
            this.DynamicDraw.DrawFunc = (DrawEventArgs e) =>
            {
                // Recomputed on every frame from the current nodes and separators, so the box
                // follows assignment and separator changes without any extra bookkeeping.
                Rectangle3d area = AoEGradeCenter.RecomputeArea(m_selectedNodes, m_separators);
                e.Display.DrawBox(area.BoundingBox, previewColor, 1);

                centers = m_center.GetSeparatorCenters();
                foreach (GradeCenter c in centers)
                {
                    LineCurve separator = AoEGradeCenter.GetSeparatorLine(c, area, m_center.IsVertical);
                    // List entries use the separator name as both text and key, so the selected
                    // separator is matched by name.
                    if (m_separatorsList.SelectedValue?.ToString() == c.Name)
                    {
                        e.Display.DrawCurve(separator, selectionColor);
                        
                        double val = m_center.GetSeparatorScaling(c);
                        // Scaling is a fraction drawn as a percent with two decimals, so 0.25 is
                        // shown as 25.00 %.
                        string strVal = $"{val:P2}";

                        e.Display.Draw2dText(strVal, selectionColor, separator.PointAtStart, false, Utility.ScalePixels(22));
                    }
                    else
                    {
                        e.Display.DrawCurve(separator, previewColor);
                    }
                }
            };

            foreach (GradeCenter c in centers)
            {
                m_separatorsList.Items.Add(c.Name, c.Name);
            }

            // Updates the stored area on m_center itself, unlike the static overload the preview
            // calls.
            m_center.RecomputeArea(m_gradeProc);
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Resolves the list's selected name back to a separator object; returns null when nothing
        /// is selected or no separator has that name.
        /// </summary>
        private GradeCenter GetSelectedGradeCenter()
        {
            string val = m_separatorsList.SelectedValue?.ToString();
            if (string.IsNullOrEmpty(val)) { return null; }

            List<GradeCenter> centers = m_center.GetSeparatorCenters();
            foreach (GradeCenter c in centers)
            {
                if (c.Name == val)
                {
                    return c;
                }
            }

            return null;
        }

        private void OnSeparatorSelectionChanged(object sender, EventArgs e)
        {
            GradeCenter c = GetSelectedGradeCenter();
            if (c == null) { m_amountSlider.Enabled = false; return; }
            
            m_amountSlider.Enabled = true;
            m_amountPercUpDown.Enabled = true;
            // Converts the fraction to whole percent for the slider, so 0.254 becomes 25.
            int sliderValue = (int)(Math.Round(m_center.GetSeparatorScaling(c) * 100.0));
            m_amountSlider.Value = sliderValue;
            m_doc.Views.Redraw();
        }
        #endregion

        #region Events
        /// <summary>
        /// Add event handlers to controls
        /// </summary>
        protected override void MapEvents()
        {
            // B acts as a shortcut for the OK button.
            MapKey(Eto.Forms.Keys.B, () => { this.m_okBtn.PerformClick(); });
            // Wire up events (in C# you use += to subscribe to events)
            m_addBtn.Click += OnAddClicked;
            m_delBtn.Click += OnRemoveClicked;
            // Radio buttons are kept exclusive by hand: checking one sets the other to the
            // opposite, and the guard stops that second change from re-entering.
            m_verRadio.CheckedChanged += (s, e) => {
                if (m_inhibitEvents) { return; }
                m_inhibitEvents = true;

                m_horRadio.Checked = !m_verRadio.Checked;
                m_center.SetIsVertical(m_verRadio.Checked);
                this.m_doc.Views.Redraw();

                m_inhibitEvents = false;

            };
            m_horRadio.CheckedChanged += (s, e) => {

                if (m_inhibitEvents) { return; }
                m_inhibitEvents = true;

                m_verRadio.Checked = !m_horRadio.Checked;
                m_center.SetIsVertical(m_verRadio.Checked);
                this.m_doc.Views.Redraw();

                m_inhibitEvents = false;
            };
            m_centerWeightCheck.CheckedChanged += (s, e) =>
            {
                // An unknown check state (null) counts as false.
                m_center.CenterPositionInfluence = m_centerWeightCheck.Checked.GetValueOrDefault();
            };
            m_separatorsList.SelectedIndexChanged += OnSeparatorSelectionChanged;
            m_amountSlider.ValueChanged += OnSliderValueChanged;
            m_amountPercUpDown.ValueChanged += OnUpDownValueChanged;
            m_assignBtn.Click += OnAssignCurvesClicked;
            m_okBtn.Click += OnOkClicked;
        }

        private void OnSliderValueChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents) { return; }
            GradeCenter c = GetSelectedGradeCenter();
            if (c == null) { return; }

            // Slider holds whole percent, so 40 is stored as a scaling of 0.40.
            m_center.SetSeparatorScaling(c, m_amountSlider.Value * 0.01);

            // Guarded so the stepper's change handler does not write back into the slider.
            m_inhibitEvents = true;

            m_amountPercUpDown.Value = m_amountSlider.Value;
            
            m_inhibitEvents = false;

            m_doc.Views.Redraw();
        }

        private void OnUpDownValueChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents) { return; }

            // Stepper value is rounded to whole percent, so 42.6 sets the slider to 43; the
            // scaling itself is written by the slider's handler when the slider reports the
            // change.
            int val = (int)Math.Round(m_amountPercUpDown.Value);
            m_amountSlider.Value = val;
        }

        private void OnAddClicked(object s, EventArgs e)
        {
            // Amount defaults to 1.0 and the option limits it to 0.0 to 1.0. The value the user
            // last set is read after the pick.
            OptionDouble amountOpt = new OptionDouble(1.0, 0.0, 1.0);
            Point3d pt = default;
            bool pointPicked = false;
            PatternNodePushButton((object sender, EventArgs args) =>
            {
                using (GetPoint gp = new GetPoint())
                {
                    gp.SetCommandPrompt(I18n.Tr("Select where to add a separator"));
                    gp.AddOptionDouble("Amount", ref amountOpt);

                    // Area is taken from the current nodes and separators, so the preview line
                    // spans its full width or height.
                    Rectangle3d area = AoEGradeCenter.RecomputeArea(
                        m_selectedNodes, m_separators);

                    Point3d botCorner = area.Corner(0);
                    System.Drawing.Color previewColor = NodeSettings.PreviewColor;
                    gp.DynamicDraw += (snd, d) =>
                    {
                        Point3d botPt, topPt;
                        // Vertical grading draws a horizontal line at the cursor's Y from the left
                        // to the right edge of the area; horizontal grading draws a vertical line
                        // at the cursor's X from bottom to top. Corner(0) and Corner(2) are
                        // opposite corners of the rectangle.
                        if (m_center.IsVertical)
                        {
                            botPt = new Point3d(botCorner.X, d.CurrentPoint.Y, 0);
                            topPt = new Point3d(area.Corner(2).X, d.CurrentPoint.Y, 0);
                        }
                        else
                        {
                            botPt = new Point3d(d.CurrentPoint.X, botCorner.Y, 0);
                            topPt = new Point3d(d.CurrentPoint.X, area.Corner(2).Y, 0);
                        }

                        Line ln = new Line(botPt, topPt);
                        d.Display.DrawLine(ln, previewColor);
                    };

                    GetResult res = gp.Get();
                    // Choosing the Amount option returns Option, not a point, so the prompt is
                    // shown again until a point is picked or the pick ends some other way.
                    while (res == GetResult.Option)
                    {
                        res = gp.Get();
                    }

                    if (res != GetResult.Point)
                    {
                        // GetResult.Cancel results in this
                        return;
                    }

                    pt = gp.Point();
                    pointPicked = true;
                }
            });

            // pt stays at its default (the origin) when the point pick was cancelled or failed, so
            // no separator is added unless a point was picked.
            if (pointPicked && GradeAreaCreateCmd.CheckSeparator(m_center, pt))
            {
                // New separator gets the processor's next center name, sits at the picked point
                // and is linked to this center as its master, then inserted with the chosen
                // amount; AddSeparator returns its position among the separators.
                string name = m_gradeProc.GetNextCenterName();
                GradeCenter newCenter = GradeCenter.Create(name, pt, m_doc);
                newCenter.SetMasterCenter(m_doc, m_center.Name);
                int newIndex = m_center.AddSeparator(m_doc, newCenter, amountOpt.CurrentValue);
                m_separatorsList.Items.Add(name, name);

                // New item is added at the end of the list and then moved to the position m_center
                // gave it, so list order matches separator order; for example, with three items
                // the new one starts at index 3 and, if newIndex is 1, moves to 1 and is selected.
                List<object> backingCenters = new List<object>(m_separatorsList.Items);
                int index = backingCenters.Count - 1;
                m_separatorsList.Items.Move(index, newIndex);
                m_separatorsList.SelectedIndex = newIndex;
                m_separators.Add(newCenter);
            }
            m_doc.Views.Redraw();
        }

        private void OnRemoveClicked(object s, EventArgs e)
        {
            if (m_separatorsList.SelectedValue == null || m_separatorsList.SelectedIndex == -1)
            {
                return;
            }

            string removedVal = m_separatorsList.SelectedValue.ToString();
            // Separator object is fetched by name while it is still part of m_center, so it can be
            // hidden and handed on after removal.
            var center = m_center.GetSeparatorFromName(removedVal);

            // Removal is by list index, which relies on the list order matching m_center's
            // separator order kept by OnAddClicked; if m_center refuses, the dialog changes
            // nothing.
            bool removedLocal = m_center.RemoveSeparator(m_doc, m_separatorsList.SelectedIndex);
            if (!removedLocal)
            {
                return;
            }

            if (center != null)
            {
                m_separators.Remove(center);
                m_doc.Objects.Hide(center.PointId, true);
                CentersToDeleteLater.Add(center);
            }
            
            m_separatorsList.Items.RemoveAt(m_separatorsList.SelectedIndex);

            // Curves graded by this master center lose their assignment to the removed separator's
            // name.
            List<BaseCurveNode> nodesUsingCenter = m_gradeProc.GetAssignedCurve(m_center.Name, false);
            foreach (BaseCurveNode n in nodesUsingCenter)
            {
                m_gradeProc.RemoveCurve(removedVal, n);
            }

            // Removed separator's center is dropped from the processor only when no curve is still
            // assigned to it.
            List<BaseCurveNode> remaining = m_gradeProc.GetAssignedCurve(removedVal, false);
            if (remaining.Count == 0)
            {
                m_gradeProc.RemoveCenter(removedVal);
            }

            m_doc.Views.Redraw();
        }

        private void OnAssignCurvesClicked(object s, EventArgs e)
        {
            //Allow the user to change what nodes are selected
            m_doc.Objects.UnselectAll();
            GradeProcessor processor = GradeProcessor.FromDoc(m_doc);
            
            foreach (BaseCurveNode node in m_selectedNodes)
            {
                m_doc.Objects.Select(node.RhinoId);
            }
            
            m_doc.Views.Redraw();

            PatternNodePushButton((object snd, EventArgs evt) =>
            {
                using(GetObject go = new GetObject())
                {
                    // If AddToSelection returns false, the pick is abandoned and no assignment
                    // changes.
                    if (!AddToSelection(go)) { return; }

                    List<Guid> ids = new List<Guid>();
                    foreach (Rhino.DocObjects.ObjRef objRef in go.Objects())
                    {
                        ids.Add(objRef.ObjectId);
                        // Only objects not yet in the list become nodes; each node found gets an
                        // area anchor rule tied to this center.
                        if (m_selectedNodes.Find(x => x.RhinoId == objRef.ObjectId) == null)
                        {
                            BaseCurveNode n = NodeRegistry.AcquireNode(m_doc, objRef.Object())
                                as BaseCurveNode;

                            if (n != null)
                            {
                                n.AssignGradeAnchorRule(
                                    processor,
                                    new AoEAnchorRule(m_center));
                                m_selectedNodes.Add(n);
                            }
                        }
                    }

                    // Remove from m_selectedNodes any not in ids
                    foreach (BaseCurveNode n in new List<BaseCurveNode>(m_selectedNodes))
                    {
                        if (!ids.Contains(n.RhinoId))
                        {
                            n.AssignGradeAnchorRule(processor, new SimpleAnchorRule());
                            m_selectedNodes.Remove(n);
                        }
                    }

                    // Area is updated once the node list is final.
                    m_center.RecomputeArea(m_gradeProc);
                }   
            });
            m_doc.Views.Redraw();
        }

        private void OnOkClicked(object s, EventArgs e)
        {
            // Sets the result to Ok before closing so the caller can tell an OK close from other
            // ways of closing the dialog.
            this.DialogResult = Eto.Forms.DialogResult.Ok;
            this.Close();
        }
        #endregion
        #region User interface
        /// <summary>
        /// Constructor layout of controls
        /// </summary>
        private void InitializeComponent()
        {
            // Dialog settings
            this.Title = "My Eto Dialog";
            this.Resizable = false;
            this.Padding = EtoUtils.DialogPadding;
            this.MinimumSize = new Eto.Drawing.Size(300, 200);

            // Horizontal and vertical radio buttons
            m_horRadio = new Eto.Forms.RadioButton { Text = "Horizontal" };
            m_verRadio = new Eto.Forms.RadioButton { Text = "Vertical" };

            // Creating a group box with a vertical stack of radio buttons
            m_kindBox = EtoUtils.CreateGroupBox(
                new Eto.Forms.TableLayout()
                {
                    Padding = m_contentBoxPadding,
                    Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                    Rows =
                {
                    m_horRadio,
                    m_verRadio
                }
                });

            m_assignBtn = new Eto.Forms.Button { Text = "Assign" };

            m_curvesBox = EtoUtils.CreateGroupBox(
                new Eto.Forms.TableLayout
                {
                    Padding = m_contentBoxPadding,
                    Rows =
                {
                    m_assignBtn
                }
                });

            m_addBtn = new Eto.Forms.Button
            {
                Text = "",
                Size = m_buttonSize,
                Image = UXUtils.GetEtoBitmap("ic_add_24"),
                ImagePosition = Eto.Forms.ButtonImagePosition.Overlay
            };
            m_delBtn = new Eto.Forms.Button
            {
                Text = "",
                Size = m_buttonSize,
                Image = UXUtils.GetEtoBitmap("ic_processing_delete"),
                ImagePosition = Eto.Forms.ButtonImagePosition.Overlay
            };

            m_centerWeightCheck = new Eto.Forms.CheckBox() { Text = "Center weight" };

            m_manageBox = new Eto.Forms.GroupBox
            {
                Content = new Eto.Forms.TableLayout
                {
                    Padding = m_contentBoxPadding,
                    Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                    Rows =
                    {
                        Eto.Forms.TableLayout.Horizontal(EtoUtils.ControlSpacing,
                            m_addBtn, new Eto.Forms.TableCell(null, true), m_delBtn),
                        m_centerWeightCheck
                    }
                }
            };

            #region Column 1
            Eto.Forms.TableLayout col1Layout = new Eto.Forms.TableLayout
            {
                Spacing = new Eto.Drawing.Size(k_firstColSpacing, k_firstColSpacing),
                Rows =
                {
                    m_kindBox,
                    m_curvesBox,
                    m_manageBox,
                    null
                }
            };
            #endregion

            #region Centers box
            m_separatorsList = new Eto.Forms.ListBox() { Width = k_listWidth};

            m_amountSlider = new Eto.Forms.Slider() { Width = k_sliderWidth, TickFrequency = -1};
            m_amountPercUpDown = new CustomEtoNumericStepper() { Width = k_updownWidth };
            m_centersBox = EtoUtils.CreateGroupBox(
                new Eto.Forms.TableLayout
                {
                    Padding = m_contentBoxPadding,
                    Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                    Rows =
                {
                    new Eto.Forms.TableRow(m_separatorsList) {ScaleHeight = true},
                    Eto.Forms.TableLayout.Horizontal(EtoUtils.ControlSpacing, m_amountSlider, m_amountPercUpDown)
                }
                });
            #endregion

            #region Buttons
            m_okBtn = new Eto.Forms.Button { Text = "OK" };
            #endregion

            // Main content layout
            Content = new Eto.Forms.TableLayout
            {
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                    {
                        Eto.Forms.TableLayout.Horizontal(EtoUtils.ControlSpacing,
                            col1Layout,
                            m_centersBox
                        ),
                        Eto.Forms.TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_okBtn)
                    }
            };
        }
        #endregion
    }
}
