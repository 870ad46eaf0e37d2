/*
 * Holds two rows, length and width, each with a pick button, a measure stepper, a ± increment
 * stepper and a unit label. SampleMeasures and Increments pack the two rows into a Point2d, with X
 * for length and Y for width. Each pick button carries its measure stepper in its Tag, so one
 * click handler serves both rows. PickDistanceOnModel asks for two points in the model through the
 * owner form and writes their distance into that stepper; OwnerForm must be set before a pick
 * button is clicked.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;

namespace FenreRio.UX
{
    /// <summary>
    /// Simple widget that let the user pick a length and width, as well as their associated increments
    /// </summary>
    public class SampleIncrementPickPanel : Panel
    {
        protected GroupBox m_groupBox;
        protected Button m_pickWidthBtn;
        protected Button m_pickLengthBtn;
        protected Label m_widthLbl;
        protected Label m_lengthLbl;
        protected CustomEtoNumericStepper m_lengthUpDown;
        protected CustomEtoNumericStepper m_widthUpDown;
        protected CustomEtoNumericStepper m_lengthIncUpDown;
        protected CustomEtoNumericStepper m_widthIncUpDown;
        protected Label m_unitLbl1;
        protected Label m_unitLbl2;

        /// <summary>
        /// Raised only when either increment stepper changes, with that stepper as sender; changes
        /// to the measures do not raise it.
        /// </summary>
        internal event EventHandler IncrementsChanged;
        internal Point2d SampleMeasures
        {
            get
            {
                return new Point2d
                {
                    X = (double)m_lengthUpDown.Value,
                    Y = (double)m_widthUpDown.Value,
                };
            }
            set
            {
                m_lengthUpDown.Value = value.X;
                m_widthUpDown.Value = value.Y;
            }
        }
        internal Point2d Increments
        {
            get
            {
                return new Point2d
                {
                    X = (double)m_lengthIncUpDown.Value,
                    Y = (double)m_widthIncUpDown.Value,
                };
            }
            set
            {
                m_lengthIncUpDown.Value = value.X;
                m_widthIncUpDown.Value = value.Y;
            }
        }
        internal PatternNodeEtoDialog OwnerForm
        {
            get; set;
        }
        private readonly RhinoDoc m_doc;
        public SampleIncrementPickPanel(RhinoDoc doc)
        {
            // Initialize components
            m_pickWidthBtn = new Button { ID = nameof(m_pickWidthBtn), Image = UXUtils.GetEtoBitmap("ic_pickon_curve_position_24"), Width = 24, Height = 24 };
            m_pickLengthBtn = new Button { ID = nameof(m_pickLengthBtn), Image = UXUtils.GetEtoBitmap("ic_pickon_curve_position_24"), Width = 24, Height = 24 };
            m_widthLbl = new Label();
            m_lengthLbl = new Label();
            // Measures range from 0 to 1000 in steps of 0.5; increments step by 0.05, with the
            // length increment capped at 100 and the width increment at 1000, all shown with three
            // decimals.
            m_lengthUpDown = new CustomEtoNumericStepper { ID = nameof(m_lengthUpDown), DecimalPlaces = 3, Increment = 0.5, MinValue = 0, MaxValue = 1000, Height = 24 };
            m_widthUpDown = new CustomEtoNumericStepper { ID = nameof(m_widthUpDown), DecimalPlaces = 3, Increment = 0.5, MinValue = 0, MaxValue = 1000, Height = 24 };
            m_lengthIncUpDown = new CustomEtoNumericStepper { ID = nameof(m_lengthIncUpDown), DecimalPlaces = 3, Increment = 0.05, MinValue = 0, MaxValue = 100, Height = 24 };
            m_widthIncUpDown = new CustomEtoNumericStepper { ID = nameof(m_widthIncUpDown), DecimalPlaces = 3, Increment = 0.05, MinValue = 0, MaxValue = 1000, Height = 24 };
            m_unitLbl1 = new Label();
            m_unitLbl2 = new Label();
            InitializeComponent();

            // Initialize attributes
            m_doc = doc;
            // Both unit labels show the document's unit system name, the same text that is drawn
            // next to the live distance while picking.
            m_unitLbl1.Text = doc.GetUnitSystemName(true, false, true, true);
            m_unitLbl2.Text = doc.GetUnitSystemName(true, false, true, true);
            // The Tag links each button to the stepper that PickDistance fills.
            m_pickLengthBtn.Tag = m_lengthUpDown;
            m_pickWidthBtn.Tag = m_widthUpDown;

            // MapEvents
            m_pickLengthBtn.Click += PickDistance;
            m_pickWidthBtn.Click += PickDistance;
            m_lengthIncUpDown.ValueChanged += TriggerIncrementChange;
            m_widthIncUpDown.ValueChanged += TriggerIncrementChange;
        }

        private void TriggerIncrementChange(object sender, EventArgs e)
        {
            IncrementsChanged?.Invoke(sender, e);
        }
        public void PickDistance(object sender, EventArgs e)
        {
            if (OwnerForm is null)
            {
                Logger.Error("Sample increment picker owner not set!");
                return;
            }
            // Only a Button sender carries the target stepper in its Tag; anything else is
            // ignored.
            if (!(sender is Button btn)) return;
            PickDistanceOnModel(m_doc, OwnerForm, btn.Tag as CustomEtoNumericStepper);
        }
        /// <summary>
        /// Runs the two-point pick through the owner form's PushPickButton. Cancelling either
        /// prompt, or getting anything other than a point, returns without changing the stepper.
        /// The stepper's new value is the straight-line distance between the two points.
        /// </summary>
        public static void PickDistanceOnModel(RhinoDoc doc, PatternNodeEtoDialog ownerForm, CustomEtoNumericStepper stepper)
        {
            if (ownerForm is null) return;
            var p1 = Point3d.Unset; var p2 = Point3d.Unset;
            ownerForm.PushPickButton((s, e) =>
            {
                doc.Objects.BoundingBox.Inflate(10000);
                System.Drawing.Color crossColor = System.Drawing.Color.WhiteSmoke;
                using (GetPoint getPoint = new GetPoint())
                {
                    getPoint.SetCommandPrompt(I18n.Tr("Please select the point to start the measurement from"));
                    getPoint.DynamicDraw += (sndr, evt) =>
                    {
                        UXUtils.DrawCrosshair(evt.Viewport, evt.CurrentPoint, crossColor, evt.Display);
                    };
                    if (getPoint.Get() != GetResult.Point) return;
                    p1 = getPoint.Point();
                }
                using (GetPoint getPoint = new GetPoint())
                {
                    getPoint.SetCommandPrompt(I18n.Tr("Please select the point to end the measurement"));
                    // Anchoring the base point at the first pick gives the rubber-band feedback
                    // for the second one.
                    getPoint.SetBasePoint(p1, true);
                    System.Drawing.Color unfinishedColor = NodeSettings.PreviewColor;
                    getPoint.DynamicDraw += (sndr, evt) =>
                    {
                        evt.Display.DrawLine(p1, evt.CurrentPoint, unfinishedColor);
                        UXUtils.DrawCrosshair(evt.Viewport, evt.CurrentPoint, crossColor, evt.Display);

                        // The live label shows the distance to three decimals followed by the unit
                        // name; for points 12.5 apart it reads 12.500 and then the unit name.
                        double object_size = p1.DistanceTo(evt.CurrentPoint);
                        string object_size_string = $"{object_size.ToString("F3")} {doc.GetUnitSystemName(true, false, true, true)}";
                        System.Drawing.Point pt = evt.Viewport.ScreenToClient(System.Windows.Forms.Cursor.Position);
                        // Places the label 10 pixels right of the cursor and 20 pixels above it in
                        // client coordinates.
                        Point2d locn = new Point2d(pt.X + 10, pt.Y - 20);
                        evt.Display.DrawPoint(p1, unfinishedColor);
                        evt.Display.Draw2dText(object_size_string, System.Drawing.Color.White, locn, false, Utility.ScalePixels(16), "Arial bold");
                    };
                    if (getPoint.Get() != GetResult.Point) return;
                    p2 = getPoint.Point();
                }
                if (stepper is not null)
                {
                    stepper.Value = p1.DistanceTo(p2);
                    return;
                }
                Logger.Warning("Button Tag not set to a SafeNumericUpDown");
            });
        }
        /// <summary>
        /// These setters are write-only and write into controls created by InitializeComponent, so
        /// they are usable once the constructor has run.
        /// </summary>
        internal string BoxText { set { m_groupBox.Text = value; } }
        internal string LengthText { set { m_lengthLbl.Text = value; } }
        internal string WidthText { set { m_widthLbl.Text = value; } }

        private void InitializeComponent()
        {
            Label lenghtEqualLbl = new Label { Text = "±" };
            Label widthEqualLbl = new Label { Text = "±" };

            var tableLayout = new TableLayout()
            {
                Padding = new Padding(EtoUtils.LayoutPadding),
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow(
                        new TableCell(m_lengthLbl, false),
                        null,
                        m_pickLengthBtn,
                        m_lengthUpDown,
                        lenghtEqualLbl,
                        m_lengthIncUpDown,
                        m_unitLbl1
                        ),
                    new TableRow(
                        new TableCell(m_widthLbl, false),
                        null,
                        m_pickWidthBtn,
                        m_widthUpDown,
                        widthEqualLbl,
                        m_widthIncUpDown,
                        m_unitLbl2
                        )
                }
            };

            m_groupBox = new GroupBox
            {
                Content = tableLayout
            };

            Content = m_groupBox;

        }
    }
}
