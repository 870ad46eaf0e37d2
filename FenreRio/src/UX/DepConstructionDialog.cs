/*
 * Dialog that edits the length, angle and both-sides flag of a list of construction-like nodes and
 * previews the result in the Rhino view. The constructor copies the node list, builds the
 * controls, translates them, loads values from the first node, wires the events, and then draws
 * once. Each change to a value control goes through OnPreview, which writes every control value
 * back into all nodes and then redraws. The flip and pick buttons hand the angle stepper to
 * handlers on ConstructionLikeDialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using IxdeTo;
using Eto.Drawing;
using Eto.Forms;

namespace FenreRio.UX
{
    /// <summary>
    /// Construction-like dialog for DepConstruction. Properties: not offsetable, Flip button is visible, Both Sides checkbox.
    /// </summary>
    public class DepConstructionDialog : ConstructionLikeDialog
    {
        /// <summary>
        /// Only the top padding is non-zero (3). It is used for the property group box.
        /// </summary>
        private Eto.Drawing.Padding m_gBoxPadding = new Eto.Drawing.Padding(0, 3, 0, 0);
        private GroupBox m_propertyBox;
        private ImageView m_lengthIcon;
        private CustomEtoNumericStepper m_lengthValueUpDown;
        private ImageView m_angleIcon;
        private CustomEtoNumericStepper m_angleValueUpDown;
        private Button m_pickRotationBtn;
        private CheckBox m_bothSidesCheck;
        private Button m_flipBtn;
        private Button m_okBtn;

        /// <summary>Create the <see cref="DepConstructionDialog" /> for the specified document.</summary>
        /// <param name="doc">The Rhino document (must be the active document).</param>
        public DepConstructionDialog(RhinoDoc doc)
        {
            // OnPreview uses m_doc to redraw the views.
            m_doc = doc;
            DynamicDraw.DrawType = PatternNodeEtoDialog.CustomConduit.PipelineDrawType.Foreground;
        }

        /// <summary>Create the <see cref="DepConstructionDialog" /> for the specified document.</summary>
        /// <param name="doc">The Rhino document (must be the active document).</param>
        /// <param name="nodes">Nodes to preview and edit</param>
        public DepConstructionDialog(Rhino.RhinoDoc doc, List<IxdeTo.IConstructionLike> nodes)
            : this(doc)
        {
            // This copies the list, but not the node objects, so control edits change the caller's
            // nodes. InitializeComponent must run before LocalizeForm and FillForm because they
            // use the controls. FillForm runs before MapEvents, so loading the values triggers no
            // preview.
            Nodes = new List<IConstructionLike>(nodes);
            InitializeComponent();
            LocalizeForm();
            FillForm();
            MapEvents();
            OnPreview(null, null);
        }

        /// <summary>Set the default button for the form, when return key is pressed.</summary>
        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        /// <summary>Fill the UI with values from nodes</summary>
        protected override void FillForm()
        {
            m_inhibitEvents = true;
            // Only Nodes[0] is read, so an empty list throws here. With several nodes, the first
            // node's values are shown, and the first preview writes them into every node.
            m_lengthValueUpDown.Value = Nodes[0].Length;
            m_angleValueUpDown.Value = Nodes[0].Angle;
            m_bothSidesCheck.Checked = Nodes[0].BothSides;
            m_inhibitEvents = false;
        }

        /// <summary>Translate UI</summary>
        private void LocalizeForm()
        {
            // Unlike the other texts, the title is not passed through I18n.Tr.
            Title = "DepConstructionWindow";
            m_propertyBox.Text = I18n.Tr("Properties");
            m_lengthIcon.ToolTip = I18n.Tr("Length");
            m_lengthValueUpDown.ToolTip = I18n.Tr("Length");
            m_angleIcon.ToolTip = I18n.Tr("Angle");
            m_angleValueUpDown.ToolTip = I18n.Tr("Angle");
            m_bothSidesCheck.Text = I18n.Tr("Both sides");
            m_okBtn.Text = I18n.Tr("OK");
        }

        /// <summary>Add event triggers</summary>
        protected override void MapEvents()
        {
            // All three value controls share OnPreview, so any edit is written back and redrawn.
            m_lengthValueUpDown.ValueChanged += OnPreview;
            m_angleValueUpDown.ValueChanged += OnPreview;
            m_bothSidesCheck.CheckedChanged += OnPreview;
            m_pickRotationBtn.Click += OnPickRotationBtnClick;
            m_flipBtn.Click += OnFlipButtonClick;
            m_okBtn.Click += OnOkButtonClick;

            // Key events
            MapKey(Keys.Enter, () => m_okBtn.PerformClick());
            // Enter and the alternate mouse button both go through the OK button's click handler.
            MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick());
        }

        /// <summary>Handle preview draw event (dynamic)</summary>
        protected override void OnPreview(object? sender, EventArgs? e)
        {
            // The sender is dropped, and only the event args are forwarded.
            OnPreview(e);
        }

        /// <summary>Handle preview draw event (dynamic)</summary>
        protected override void OnPreview(EventArgs? evt)
        {
            // Values are written back before the null check, so the nodes update even when there
            // is nothing to draw.
            WriteBackNodes();
            if (DynamicDraw == null)
                return;
            System.Drawing.Color col = NodeSettings.PreviewColor;

            // The callback reads Nodes each time it draws, and it rebuilds each curve on every
            // draw.
            DynamicDraw.DrawFunc = (DrawEventArgs e) =>
            {
                foreach (IConstructionLike node in Nodes)
                {
                    var crv = ConstructionUtils.CreateGeometry(node);
                    // Each node must be a PatternNode with parent geometry. Otherwise this line
                    // throws.
                    var parentCrv = (node as PatternNode)!.GetParentGeometry()!;
                    e.Display.DrawCurve(crv, col);
                    // The point is marked DistanceFromStart along the parent curve's length.
                    e.Display.DrawPoint(parentCrv.PointAtLength(node.DistanceFromStart));
                }
            };
            // Redrawing makes the conduit run the new DrawFunc.
            m_doc.Views.Redraw();
        }

        /// <summary>Switches the distance to the other side of the construction line</summary>
        private void OnFlipButtonClick(object? sender, EventArgs e)
        {
            OnFlipButtonClick(m_angleValueUpDown);
        }

        /// <summary>Write values from the controls to ctrl</summary>
        protected override void WriteBackNodes()
        {
            foreach (var node in Nodes)
            {
                node.Length = m_lengthValueUpDown.Value;
                // An indeterminate (null) check state is stored as false.
                node.BothSides = m_bothSidesCheck.Checked.GetValueOrDefault();
                node.Angle = m_angleValueUpDown.Value;
            }
        }

        /// <summary>Pick a line segment in the Rhino 3D view to set the length and angle from the two end points</summary>
        private void OnPickRotationBtnClick(object? sender, EventArgs e)
        {
            OnPickRotationBtnClick(m_angleValueUpDown, sender, e);
        }

        /// <summary>
        /// Both steppers have a MinValue of 0, so negative values can't be entered. The leading
        /// null cell in the last row pushes OK to the right.
        /// </summary>
        private void InitializeComponent()
        {
            MinimumSize = new Eto.Drawing.Size(50, 50);
            Padding = (Eto.Drawing.Padding)EtoUtils.DialogPadding;
            Resizable = false;

            m_lengthIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_construction_line_length_24) };
            m_lengthValueUpDown = new CustomEtoNumericStepper
            {
                DecimalPlaces = 2,
                MinValue = 0.0
            };
            m_angleIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Icons.ic_construction_line_angle_24) };
            m_angleValueUpDown = new CustomEtoNumericStepper
            {
                DecimalPlaces = 2,
                MinValue = 0.0
            };
            m_pickRotationBtn = new Button { Style = "dflt-dlg-sq-btn", Image = EtoUtils.ToEto(Icons.ic_object_rotate_24) };
            m_bothSidesCheck = new CheckBox { Text = "Both sides" };
            m_flipBtn = new Button { Style = "dflt-dlg-sq-btn", Image = EtoUtils.ToEto(Hires_Icons.ic_margin_switch_side) };
            m_propertyBox = new GroupBox
            {
                Padding = m_gBoxPadding,
                Content = new TableLayout
                {
                    Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                    Rows =
                {
                    TableLayout.Horizontal(EtoUtils.ControlSpacing,
                        m_lengthIcon,
                        EtoUtils.NonStretchableInRow(m_lengthValueUpDown),
                        EtoUtils.NonStretchableInRow(m_pickRotationBtn)),
                    TableLayout.Horizontal(EtoUtils.ControlSpacing,
                        m_angleIcon,
                        EtoUtils.NonStretchableInRow(m_angleValueUpDown),
                        EtoUtils.NonStretchableInRow(m_flipBtn)),
                    TableLayout.Horizontal(
                        m_bothSidesCheck,
                        null)
                }
                }
            };
            m_okBtn = new Button { Text = "OK" };

            Content = new TableLayout
            {
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                    {
                        m_propertyBox,
                        TableLayout.Horizontal(
                            null,
                            m_okBtn)
                    }
            };
        }
    }
}
