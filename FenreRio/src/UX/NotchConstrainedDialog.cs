/*
 * Edits a notch node's width, height, smoothing radius and shape, and how notches are placed along
 * the target curve: either by spacing or by count, with a live preview. The constructor builds the
 * controls, sets their text, fills them from the node and the passed spacing and count, and only
 * then attaches the handlers. Every change ends in OnPreview, which first copies the UI values
 * into the node through WriteBackNode and then draws one notch per division point. OK copies the
 * values once more and closes; OnCancel itself does not undo the writes that each preview already
 * made to the node.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Geometry;

namespace FenreRio.UX
{
    /// <summary>
    /// Builds on PatternNodeEtoDialog, whose DynamicDraw, MapKey, MapMouseButton and
    /// FillForm/MapEvents overrides this class uses.
    /// </summary>
    public class NotchConstrainedDialog : PatternNodeEtoDialog
    {
        #region fields

        protected RhinoDoc m_doc;
        protected NotchNode m_node;
        /// <summary>
        /// The curve that notches are placed along. For intersection notches OnFlipClicked replaces
        /// it, so later previews divide the new parent curve.
        /// </summary>
        protected Curve m_targetCurve;
        /// <summary>
        /// Starts from node.Flip and is toggled only by OnFlipClicked.
        /// </summary>
        protected bool m_flip;
        
        protected bool m_inhibitEvents = false;

        // global dialog definition
        Button m_okBtn;
        Button m_cancelBtn;

        // method definition
        GroupBox m_methodBox;
        RadioButton m_distanceRadio;
        ImageView m_distanceImage;
        CustomEtoNumericStepper m_distanceBetweenNotchStepper;
        RadioButton m_numberRadio;
        ImageView m_numberImage;
        CustomEtoNumericStepper m_numberOfNotchStepper;

        // notch type definition
        GroupBox m_generalBox;
        protected CustomEtoNumericStepper m_widthStepper;
        protected ImageView m_widthImage;
        protected CustomEtoNumericStepper m_heightStepper;
        protected ImageView m_heightImage;
        protected CustomEtoNumericStepper m_radiusStepper;
        protected ImageView m_radiusImage;
        protected RadioButton m_radioV;
        protected ImageView m_imageV;
        protected RadioButton m_radioU;
        protected ImageView m_imageU;
        protected RadioButton m_radioS;
        protected ImageView m_imageS;
        protected RadioButton m_radioA1;
        protected ImageView m_imageA1;

        protected Button m_flipBtn;

        #endregion

        /// <summary>
        /// True when notches are placed by count, false when placed by spacing. The method radios
        /// set it, and OnPreview reads it to choose the division.
        /// </summary>
        public bool IsCountBased { get; set; }

        /// <summary>
        /// Spacing between notches. WriteBackNode refreshes it from the stepper, so after OK it
        /// holds the value the user last set.
        /// </summary>
        public double Distance { get; set; }

        /// <summary>
        /// Number of notches, refreshed from the stepper by WriteBackNode and truncated to an int
        /// there.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// The order matters. Controls must exist before LocalizeForm and FillForm touch them, and
        /// the handlers are attached after FillForm, so filling the controls does not start a
        /// preview for each value set.
        /// </summary>
        public NotchConstrainedDialog(NotchNode node, bool isCountBased, double distance, int count)
        {
            IsCountBased = isCountBased;
            Distance = distance;
            Count = count;
            
            m_node = node;
            m_doc = node.GetDoc();
            m_targetCurve = node.GetParentGeometry();
            m_flip = node.Flip;

            ID = "NotchDialog";

            InitializeComponent();

            LocalizeForm();

            FillForm();

            // Connect events and map keys
            MapEvents();

            m_okBtn.Click += OnOk;
            m_cancelBtn.Click += OnCancel;
            m_flipBtn.Click += OnFlipClicked;
            
            // Subscribe to stepper value changes
            m_widthStepper.ValueChanged += OnPropertyValueChanged;
            m_heightStepper.ValueChanged += OnPropertyValueChanged;
            m_radiusStepper.ValueChanged += OnPropertyValueChanged;

            m_radioV.CheckedChanged += PreviewDelegate;
            m_radioU.CheckedChanged += PreviewDelegate;
            m_radioS.CheckedChanged += PreviewDelegate;
            m_radioA1.CheckedChanged += PreviewDelegate;

            // Image views have no checked state, so a click on a shape picture is forwarded to its
            // radio, whose CheckedChanged then starts the preview.
            m_imageV.MouseUp += OnCheckboxImagesClick;
            m_imageU.MouseUp += OnCheckboxImagesClick;
            m_imageS.MouseUp += OnCheckboxImagesClick;
            m_imageA1.MouseUp += OnCheckboxImagesClick;

            m_distanceRadio.CheckedChanged += OnRadioButtonChecked;
            m_numberRadio.CheckedChanged += OnRadioButtonChecked;

            m_distanceBetweenNotchStepper.ValueChanged += (s, e) => { OnPreview(); };
            m_numberOfNotchStepper.ValueChanged += (s, e) => { OnPreview(); };
            
            // Draws the first preview after all handlers are in place.
            Invalidate();

            OnPreview();
        }

        /// <summary>
        /// Either radio leads to the same state. Example: checking the count radio gives
        /// IsCountBased = true, disables the spacing stepper and enables the count stepper. The
        /// result therefore does not depend on which radio's event arrives, and only the active
        /// method's stepper can be edited.
        /// </summary>
        void OnRadioButtonChecked(object sender, EventArgs e)
        {
            if (sender == m_distanceRadio)
            {
                IsCountBased = !m_distanceRadio.Checked;
                m_distanceBetweenNotchStepper.Enabled = m_distanceRadio.Checked;
                m_numberOfNotchStepper.Enabled = !m_distanceRadio.Checked;
            }
            if (sender == m_numberRadio)
            {
                IsCountBased = m_numberRadio.Checked;
                m_distanceBetweenNotchStepper.Enabled = !m_numberRadio.Checked;
                m_numberOfNotchStepper.Enabled = m_numberRadio.Checked;
            }
            OnPreview();
        }

        public override void SetDefaultButton() => DefaultButton = m_okBtn;

        /// <summary>
        /// Runs the base closing logic, then detaches the shape radios' preview handlers. The
        /// stepper and method radio handlers stay attached.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            m_radioV.CheckedChanged -= PreviewDelegate;
            m_radioU.CheckedChanged -= PreviewDelegate;
            m_radioS.CheckedChanged -= PreviewDelegate;
            m_radioA1.CheckedChanged -= PreviewDelegate;
        }

        /// <summary>
        /// Setting Checked on the matching radio clears the other radios in its group and fires the
        /// preview through PreviewDelegate.
        /// </summary>
        void OnCheckboxImagesClick(object sender, EventArgs e)
        {
            if (sender == m_imageV)
            {
                m_radioV.Checked = true;
            }
            else if (sender == m_imageU)
            {
                m_radioU.Checked = true;
            }
            else if (sender == m_imageS)
            {
                m_radioS.Checked = true;
            }
            else if (sender == m_imageA1)
            {
                m_radioA1.Checked = true;
            }
        }

        // --- Single Handler for Property Changes ---
        void OnPropertyValueChanged(object sender, EventArgs e)
        {
            OnPreview();
        }

        /// <summary>
        /// Replaces the placeholder English text set in InitializeComponent with translated text
        /// and assigns the icons. It must run after InitializeComponent. The flip tooltip names the
        /// T key that MapEvents binds.
        /// </summary>
        protected virtual void LocalizeForm()
        {
            // fixed text
            Title = I18n.Tr("Notch properties");
            m_methodBox.Text = I18n.Tr("Method");
            m_generalBox.Text = I18n.Tr("General");

            // variable text
            m_widthStepper.ToolTip = I18n.Tr("Width");
            m_heightStepper.ToolTip = I18n.Tr("Height");
            m_flipBtn.ToolTip = I18n.Tr("Flip (T)");

            // flip button
            m_flipBtn.Image = EtoUtils.ToEto(Icons.ic_notch_flip);
            m_flipBtn.Text = I18n.Tr("Flip");
            m_radioV.ToolTip = I18n.Tr("V shape");
            m_radioU.ToolTip = I18n.Tr("U shape");
            m_radioA1.ToolTip = I18n.Tr("Arc1 shape");
            m_radioS.ToolTip = I18n.Tr("Square shape");
            m_okBtn.Text = I18n.Tr("OK");
            m_okBtn.ToolTip = I18n.Tr("You can use right click or space to accept");

            m_distanceImage.Image = EtoUtils.ToEto(Icons.ic_notch_distance_based_100);
            m_numberImage.Image = EtoUtils.ToEto(Icons.ic_notch_count_based_100);

            m_widthImage.Image = EtoUtils.ToEto(Icons.ic_notch_width);
            m_heightImage.Image = EtoUtils.ToEto(Icons.ic_notch_height);
            m_radiusImage.Image = EtoUtils.ToEto(Icons.ic_radius_24);

            m_imageV.Image = EtoUtils.ToEto(Icons.ic_notch_type_V);
            m_imageU.Image = EtoUtils.ToEto(Icons.ic_notch_type_U);
            m_imageS.Image = EtoUtils.ToEto(Icons.ic_notch_type_S);
            m_imageA1.Image = EtoUtils.ToEto(Icons.ic_notch_type_A1);
        }

        /// <summary>
        /// Spacing and count come from the constructor arguments; width, height, radius and shape
        /// come from the node. A shape outside the four cases leaves the shape radios in their
        /// default state.
        /// </summary>
        protected override void FillForm()
        {
            m_distanceBetweenNotchStepper.Value = Distance;
            
            m_numberOfNotchStepper.Value = Count;
            m_numberOfNotchStepper.Enabled = IsCountBased;

            m_distanceBetweenNotchStepper.Enabled = !IsCountBased;
            m_distanceRadio.Checked = !IsCountBased;
            m_numberRadio.Checked = IsCountBased;

            m_widthStepper.Value = m_node.Width;
            m_heightStepper.Value = m_node.Height;
            m_radiusStepper.Value = m_node.SmoothRadius;

            switch (m_node.Shape)
            {
                case NotchNode.ShapeType.V:
                    m_radioV.Checked = true;
                    break;
                case NotchNode.ShapeType.U:
                    m_radioU.Checked = true;
                    break;
                case NotchNode.ShapeType.Square:
                    m_radioS.Checked = true;
                    break;
                case NotchNode.ShapeType.Arc1:
                    m_radioA1.Checked = true;
                    break;
            }

            // Derives IsCountBased and the enabled state of both steppers from the radios just
            // set, and runs a preview.
            OnRadioButtonChecked(m_distanceRadio, null);

            // Caps the spacing at half the curve length, so at least two segments fit. Example: a
            // curve 100 long allows spacing up to 50.
            m_distanceBetweenNotchStepper.MaxValue = m_targetCurve.GetLength() / 2;
        }
        
        // --- Reusable Event and Keystroke Mapping ---
        protected override void MapEvents()
        {
            // Map key commands to the dialog click events
            MapKey(Keys.T, () => m_flipBtn.PerformClick());
            MapKey(Keys.Space, () => m_okBtn.PerformClick());

            // Right click accepts the dialog
            MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick()); 
        }

        /// <summary>
        /// Copies every control value into the node and into Distance and Count. The shape radios
        /// share one group, so at most one shape assignment takes effect; if none is checked the
        /// shape stays as it was. Returns true only when the shape changed.
        /// </summary>
        protected virtual bool WriteBackNode(bool isMulti = false)
        {
            m_node.Width = (double)m_widthStepper.Value;
            m_node.Height = (double)m_heightStepper.Value;
            m_node.SmoothRadius = (double)m_radiusStepper.Value;
            var oldShape = m_node.Shape;
            if (m_radioV.Checked) m_node.Shape = NotchNode.ShapeType.V;
            if (m_radioU.Checked) m_node.Shape = NotchNode.ShapeType.U;
            if (m_radioS.Checked) m_node.Shape = NotchNode.ShapeType.Square;
            if (m_radioA1.Checked) m_node.Shape = NotchNode.ShapeType.Arc1;

            Distance = m_distanceBetweenNotchStepper.Value;
            Count = (int)m_numberOfNotchStepper.Value;

            return m_node.Shape != oldShape;
        }

        #region Eto2 Event Handlers

        /// <summary>
        /// The default arguments let OnFlipClicked call it with no arguments.
        /// </summary>
        private void PreviewDelegate(object sender = null, EventArgs evt = null)
        {
            OnPreview();
        }

        /// <summary>
        /// Calculates and updates the dynamic preview geometry based on current UI values.
        /// </summary>
        protected virtual void OnPreview()
        {
            // 1. Write current UI values back to the original node property (temporarily)
            WriteBackNode(false);
            // WriteBackNode has already run, so the node is updated even when there is no preview
            // to draw.
            if (DynamicDraw == null)
                return;
            // 2. Build new preview geometry
            List<Curve> dynamicCurves = new List<Curve>();

            // --- Geometry Calculation Logic ---
            if (!IsCountBased)
            {
                // distance based
                double[] notchPlaces = m_targetCurve.DivideByLength(Distance, true);
                // DivideByLength returns null when the curve cannot be divided, and then the
                // preview is cleared to an empty list.
                if (notchPlaces != null)
                {
                    foreach (double t in notchPlaces)
                    {
                        // Each notch is built on a duplicate, so setting ActualDistance for one
                        // division point does not change m_node.
                        NotchNode tempNode = m_node.DuplicateNode() as NotchNode;
                        tempNode.ActualDistance = NotchNode.GetActualDistance(m_targetCurve, t);
                        Curve newNotchCurve = tempNode.CreateNotchGeometry(m_targetCurve);
                        dynamicCurves.Add(newNotchCurve);
                    }
                }


            }
            else
            {
                // count based
                double[] notchPlaces = m_targetCurve.DivideByCount(Count - 1, true);
                if (notchPlaces != null)
                {
                    foreach (double t in notchPlaces)
                    {
                        NotchNode tempNode = m_node.DuplicateNode() as NotchNode;
                        tempNode.ActualDistance = NotchNode.GetActualDistance(m_targetCurve, t);
                        Curve newNotchCurve = tempNode.CreateNotchGeometry(m_targetCurve);
                        dynamicCurves.Add(newNotchCurve);
                    }
                }
            }


            // 3. Update the preview's internal list
            DynamicDraw.CurvesToDraw = dynamicCurves;

            // 4. Redraw the views
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Writes back once more, so Distance and Count match the controls even if no preview ran
        /// after the last edit.
        /// </summary>
        protected virtual void OnOk(object sender, EventArgs evt)
        {
            WriteBackNode(false);
            DialogResult = DialogResult.Ok;
            this.Close();
        }

        protected virtual void OnCancel(object sender, EventArgs evt)
        {
            DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Toggles node.Flip on every click. For intersection notches it swaps the base and
        /// intersecting geometry and reloads the target curve. There m_flip toggles only when
        /// RequireFlip was already true before it is inverted, so it changes every second click;
        /// for other kinds it changes on every click.
        /// </summary>
        protected virtual void OnFlipClicked(object sender, EventArgs evt)
        {
            m_node.Flip = !m_node.Flip;

            if (m_node.Kind == NotchNode.Sort.Intersection)
            {
                m_node.SwapBaseAndIntersect();
                m_targetCurve = m_node.GetParentGeometry();
                if (m_node.RequireFlip) m_flip = !m_flip;

                m_node.RequireFlip = !m_node.RequireFlip;
            }
            else
            {
                m_flip = !m_flip;
            }

            PreviewDelegate();
        }
        #endregion

        /// <summary>
        /// Builds the controls with placeholder text. Passing an existing radio to a RadioButton
        /// constructor puts both in one group: the two method radios form one group and the four
        /// shape radios form another. The spacing stepper's Double.MaxValue limit is later narrowed
        /// by FillForm, and the count stepper starts at 2. The leading null in the button row
        /// pushes Cancel and OK to the right.
        /// </summary>
        private void InitializeComponent()
        {
            this.Title = "Notch properties";
            this.MinimumSize = new Eto.Drawing.Size(500, 150);
            this.Padding = 4;

            // method group
            m_methodBox = new GroupBox { Text = "Method", ID = nameof(m_methodBox) };
            m_distanceRadio = new RadioButton { ID = nameof(m_distanceRadio) };
            m_numberRadio = new RadioButton(m_distanceRadio) { ID = nameof(m_numberRadio) };
            m_distanceImage = new ImageView { Style = "dflt-dlg-icon", ID = nameof(m_distanceImage) };
            m_numberImage = new ImageView { Style = "dflt-dlg-icon", ID = nameof(m_numberImage) };
            m_distanceBetweenNotchStepper = new CustomEtoNumericStepper
            {
                MinValue = 0.1,
                MaxValue = Double.MaxValue,
                Increment = 0.1,
                DecimalPlaces = 2,
                ID = nameof(m_distanceBetweenNotchStepper)
            };
            m_numberOfNotchStepper = new CustomEtoNumericStepper
            {
                MinValue = 2,
                Increment = 1,
                DecimalPlaces = 0,
                ID = nameof(m_numberOfNotchStepper)
            };

            m_methodBox.Content = new TableLayout
            {
                Padding = 4,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    TableLayout.Horizontal(EtoUtils.ControlSpacing, m_distanceRadio, m_distanceImage, m_distanceBetweenNotchStepper),
                    TableLayout.Horizontal(EtoUtils.ControlSpacing, m_numberRadio, m_numberImage, m_numberOfNotchStepper),
                    null
                }
            };

            // general group
            m_generalBox = new GroupBox { Text = "General", ID = nameof(m_generalBox) };
            m_widthStepper = new CustomEtoNumericStepper
            {
                MinValue = 0.1,
                Increment = 0.1,
                DecimalPlaces = 2,
                ID = nameof(m_widthStepper)
            };
            m_widthImage = new ImageView
            {
                Style = "dflt-dlg-icon",
                ID = nameof(m_widthImage)
            };
            m_heightStepper = new CustomEtoNumericStepper
            {
                MinValue = 0.1,
                Increment = 0.1,
                DecimalPlaces = 2,
                ID = nameof(m_heightStepper)
            };
            m_heightImage = new ImageView
            {
                Style = "dflt-dlg-icon",
                ID = nameof(m_heightImage)
            };
            m_radiusStepper = new CustomEtoNumericStepper
            {
                MinValue = 0,
                Increment = 0.1,
                DecimalPlaces = 2,
                ID = nameof(m_radiusStepper)
            };
            m_radiusImage = new ImageView
            {
                Style = "dflt-dlg-icon",
                ID = nameof(m_radiusImage)
            };
            m_radioV = new RadioButton
            {
                ID = nameof(m_radioV)
            };
            m_radioU = new RadioButton(m_radioV)
            {
                ID = nameof(m_radioU)
            };
            m_radioS = new RadioButton(m_radioU)
            {
                ID = nameof(m_radioS)
            };
            m_radioA1 = new RadioButton(m_radioS)
            {
                ID = nameof(m_radioA1)
            };
            m_imageV = new ImageView
            {
                Style = "dflt-dlg-icon",
                ID = nameof(m_imageV)
            };
            m_imageU = new ImageView
            {
                Style = "dflt-dlg-icon",
                ID = nameof(m_imageU)
            };
            m_imageS = new ImageView
            {
                Style = "dflt-dlg-icon",
                ID = nameof(m_imageS)
            };
            m_imageA1 = new ImageView
            {
                Style = "dflt-dlg-icon",
                ID = nameof(m_imageA1)
            };
            m_flipBtn = new Button
            {
                Style = "dflt-dlg-left-img-btn",
                ID = nameof(m_flipBtn),
                Width = 80
            };

            m_generalBox.Content = new TableLayout
            {
                Padding = 4,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    TableLayout.Horizontal(EtoUtils.ControlSpacing, m_widthStepper, m_widthImage, m_heightStepper, m_heightImage, m_radiusStepper, m_radiusImage),
                    TableLayout.Horizontal(EtoUtils.ControlSpacing, m_radioV, m_imageV, m_radioU, m_imageU, m_radioS, m_imageS, m_radioA1, m_imageA1, null, m_flipBtn),
                }
            };

            m_okBtn = new Button { Text = "OK", ID = nameof(m_okBtn) };
            m_cancelBtn = new Button { Text = "Cancel", ID = nameof(m_cancelBtn) };

            Content = new TableLayout
            {
                Padding = 4,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    TableLayout.Horizontal(EtoUtils.ControlSpacing, m_methodBox, m_generalBox),
                    TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_cancelBtn, m_okBtn),
                }
            };
        }
    }
}
