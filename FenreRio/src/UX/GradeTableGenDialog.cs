/*
 * Runs a dialog that gathers the settings for building a grading table, either by naming a table
 * template or by filling in size ranges and increments from a preset. The constructor builds the
 * layout, sets the texts, selects the data-preset mode and fills the preset list, and only then
 * wires the value handlers. PresetDict maps each preset's position in the preset drop-down to its
 * arguments. FillIn writes a preset into the steppers, and GetArgs reads them back. Increments are
 * kept in millimetres in presets and shown in model units, so FillIn and OnSavePresetClick each
 * convert one way. A caller reads SelectedTemplate, the sample sizes, GenerateSoleCenter and
 * GetArgs after the dialog closes with Ok.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.UI.Controls;
using System;
using System.Collections.Generic;
using static IxdeTo.Grade.GradeTable;

namespace FenreRio.UX
{
    public class GradeTableGenDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// Position of the "Custom" entry in the preset drop-down. InitializeUi sets it to 0, and
        /// no other code changes it.
        /// </summary>
        private int m_customIdx;
        /// <summary>
        /// Set only by OnOkClicked: the chosen template name in template mode, and null in
        /// data-preset mode.
        /// </summary>
        public string SelectedTemplate
        {
            get; private set;
        }
        /// <summary>
        /// Length (X) and width (Y) of the sample upper, copied from the steppers by OnOkClicked
        /// only when template mode is checked.
        /// </summary>
        public Point2d SampleUpperSize
        {
            get; private set;
        }
        public Point2d SampleSoleSize
        {
            get; private set;
        }
        /// <summary>
        /// Follows the enabled state of the sole length stepper, which SetSoleEnable drives from
        /// the sole check box or from the hasSole argument.
        /// </summary>
        public bool GenerateSoleCenter
        {
            get { return m_soleLengthStep.Enabled; }
        }
        /// <summary>
        /// Keys are drop-down positions, not names: 0 is Custom and has no entry, and user presets
        /// follow from 1. Delete and save keep the keys in step with the drop-down items.
        /// </summary>
        internal Dictionary<int, TableCreationArgs> PresetDict = new Dictionary<int, TableCreationArgs>();
        /// <summary>
        /// Built-in presets. FillIn scales only UpperIncrease and SoleIncrease from millimetres to
        /// model units; SampleSize, Increase, MinSize and MaxSize are written to the steppers as
        /// they are.
        /// </summary>
        private TableCreationArgs UkGradeTable = new TableCreationArgs
        {
            PresetName = I18n.Tr("UK size grading"),
            SampleSize = 8,                //MM
            Increase = 0.5,                 //MM
            MinSize = 3,
            MaxSize = 15,
            UpperIncrease = new Point2d(4.23, 1.5),  //MM
            SoleIncrease = new Point2d(4.23, 1.2)    //MM
        };
        private TableCreationArgs FrenchGradeTable = new TableCreationArgs
        {
            PresetName = I18n.Tr("French size grading"),
            SampleSize = 42,               //MM
            Increase = 1,                 //MM
            MinSize = 36,
            MaxSize = 48,
            UpperIncrease = new Point2d(6.66, 2.5),  //MM
            SoleIncrease = new Point2d(6.66, 1.5)    //MM
        };
        private TableCreationArgs MondoPointGradeTable = new TableCreationArgs
        {
            PresetName = I18n.Tr("Mondo point size grading"),
            SampleSize = 275,               //MM
            Increase = 10,                 //MM
            MinSize = 185,
            MaxSize = 325,
            UpperIncrease = new Point2d(10, 1.875),  //MM
            SoleIncrease = new Point2d(10, 1.1125)    //MM
        };
        #region UI


        CheckBoxSeparator m_templateBox = new CheckBoxSeparator()
        {
            ID = "m_templateBox",
        };
        DropDown m_templateDrowDown = new DropDown()
        {
            ID = "m_templateDrowDown"
        };
        CheckBoxSeparator m_datapresBox = new CheckBoxSeparator()
        {
            ID = "m_datapresBox",
        };

        Label m_presetLbl = new Label();
        DropDown m_presetDropdown = new DropDown() { ID = "m_presetDropdown" };
        Button m_savePresetBtn = new Button() { ID = "m_savePresetBtn" };
        Button m_deletePresetBtn = new Button() { ID = "m_deletePresetBtn" };

        Label m_sampleSizeLbl = new Label();
        CustomEtoNumericStepper m_sampleSizeStep = new CustomEtoNumericStepper() { ID = "m_sampleSizeStep" };
        CustomEtoNumericStepper m_sizeIncrementStep = new CustomEtoNumericStepper() { ID = "m_sizeIncrementStep" };

        Label m_sizeNamesLbl = new Label();
        CustomEtoNumericStepper m_lowSizeStep = new CustomEtoNumericStepper() { ID = "m_lowSizeStep" };
        CustomEtoNumericStepper m_highSizeStep = new CustomEtoNumericStepper() { ID = "m_highSizeStep" };
        TextBox m_sizeAppendText = new TextBox() { ID = "m_sizeAppendText" };
        /// <summary>
        /// True while FillIn writes a preset, so SetCustom does not flip the drop-down back to
        /// Custom.
        /// </summary>
        private bool m_loadingPreset;
        private bool m_hasSole;
        /// <summary>
        /// True while OnCheckedStatusChanged sets the two mode boxes itself, so those changes do
        /// not re-enter the handler.
        /// </summary>
        private bool m_inhibitEvents;
        Label m_measurementLbl = new Label();
        Divider m_divider = new Divider();

        GroupBox m_upperBox = new GroupBox();
        Label m_upperLengthLbl = new Label();
        Button m_upperLengthPickBtn = new Button() { ID = "m_upperLengthPickBtn" };
        CustomEtoNumericStepper m_upperLengthStep = new CustomEtoNumericStepper() { ID = "m_upperLengthStep" };
        CustomEtoNumericStepper m_upperLengthIncStep = new CustomEtoNumericStepper() { ID = "m_upperLengthIncStep" };
        Label m_upperWidthLbl = new Label();
        Button m_upperWidthPickBtn = new Button() { ID = "m_upperWidthPickBtn" };
        CustomEtoNumericStepper m_upperWidthStep = new CustomEtoNumericStepper() { ID = "m_upperWidthStep" };
        CustomEtoNumericStepper m_upperWidthIncStep = new CustomEtoNumericStepper() { ID = "m_upperWidthIncStep" };

        CheckBox m_generateSoleCheck = new CheckBox() { ID = "m_generateSoleCheck" };
        GroupBox m_soleBox = new GroupBox();
        Label m_soleLengthLbl = new Label();
        Button m_soleLengthPickBtn = new Button() { ID = "m_soleLengthPickBtn" };
        CustomEtoNumericStepper m_soleLengthStep = new CustomEtoNumericStepper() { ID = "m_soleLengthStep" };
        CustomEtoNumericStepper m_soleLengthIncStep = new CustomEtoNumericStepper() { ID = "m_soleLengthIncStep" };

        Label m_soleWidthLbl = new Label();
        Button m_soleWidthPickBtn = new Button() { ID = "m_soleWidthPickBtn" };
        CustomEtoNumericStepper m_soleWidthStep = new CustomEtoNumericStepper() { ID = "m_soleWidthStep" };
        CustomEtoNumericStepper m_soleWidthIncStep = new CustomEtoNumericStepper() { ID = "m_soleWidthIncStep" };
        private const int DefaultSpacing = 5;
        private const int ButtonWidth = 23;
        Button m_okButton = new Button() { ID = "m_okButton" };
        Button m_cancelButton = new Button();
        #endregion
        private RhinoDoc m_doc;

        /// <summary>
        /// The order of steps matters. The layout must exist before texts and handlers are set. The
        /// preset handler is attached before InitializeUi, so its first selection fills the form.
        /// The SetCustom handlers are attached afterwards.
        /// </summary>
        public GradeTableGenDialog(Point2d upperSize, Point2d soleSize, bool hasSole, RhinoDoc doc, Dictionary<int, TableCreationArgs> dict)
        {
            m_hasSole = hasSole;
            m_doc = doc;
            InitializeComponents();
            LocalizeForm();
            FillForm();
            // Attached before InitializeUi, so selecting position 1 there loads the first preset
            // into the steppers.
            m_presetDropdown.SelectedIndexChanged += OnPresetSelection;
            InitializeUi(upperSize, soleSize, hasSole, dict);
            m_deletePresetBtn.Click += OnDeletePresetClick;
            m_savePresetBtn.Click += OnSavePresetClick;
            // Editing any size or increment stepper marks the values as Custom. The sample length
            // and width steppers are not wired here, so measuring a new sample keeps the current
            // preset selected.
            m_sampleSizeStep.ValueChanged += SetCustom;
            m_sizeIncrementStep.ValueChanged += SetCustom;
            m_lowSizeStep.ValueChanged += SetCustom;
            m_highSizeStep.ValueChanged += SetCustom;
            m_upperLengthIncStep.ValueChanged += SetCustom;
            m_upperWidthIncStep.ValueChanged += SetCustom;
            m_soleLengthIncStep.ValueChanged += SetCustom;
            m_soleWidthIncStep.ValueChanged += SetCustom;

            // Each pick button hands the document, this dialog and its own sample value stepper to
            // SampleIncrementPickPanel.PickDistanceOnModel. Only value steppers are targets, never
            // the ± increment steppers.
            m_upperLengthPickBtn.Click += (s, e) => SampleIncrementPickPanel.PickDistanceOnModel(doc, this, m_upperLengthStep);

            m_upperWidthPickBtn.Click += (s, e) => SampleIncrementPickPanel.PickDistanceOnModel(doc, this, m_upperWidthStep);

            m_soleLengthPickBtn.Click += (s, e) => SampleIncrementPickPanel.PickDistanceOnModel(doc, this, m_soleLengthStep);

            m_soleWidthPickBtn.Click += (s, e) => SampleIncrementPickPanel.PickDistanceOnModel(doc, this, m_soleWidthStep);

            m_generateSoleCheck.CheckedChanged += OnGenerateSoleChecked;
            Topmost = true;
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okButton;
        }

        /// <summary>
        /// The preset handler later compares drop-down text with I18n.Tr("Custom") and the
        /// translated preset names, so those comparisons depend on the same translations used here.
        /// </summary>
        protected void LocalizeForm()
        {
            Title = I18n.Tr("Setup grading table");
            m_templateBox.Text = I18n.Tr("From table template");
            m_measurementLbl.Text = I18n.Tr("Measurements");

            m_datapresBox.Text = I18n.Tr("From data preset");
            m_presetLbl.Text = I18n.Tr("Preset");

            m_sampleSizeLbl.Text = I18n.Tr("Sample size");
            m_sizeNamesLbl.Text = I18n.Tr("Sizes name");

            m_upperBox.Text = I18n.Tr("Upper");
            m_upperLengthLbl.Text = I18n.Tr("Upper length");
            m_upperWidthLbl.Text = I18n.Tr("Upper width");


            m_generateSoleCheck.Text = I18n.Tr("Generate sole grading center");
            m_soleBox.Text = I18n.Tr("Sole");
            m_soleLengthLbl.Text = I18n.Tr("Sole length");
            m_soleWidthLbl.Text = I18n.Tr("Sole width");

            m_okButton.Text = I18n.Tr("OK");
            m_cancelButton.Text = I18n.Tr("Cancel");
        }

        /// <summary>
        /// The default parameters let this be called directly as well as from ValueChanged.
        /// Switching to index 0 runs OnPresetSelection, which finds no entry for Custom, so it only
        /// enables the save button and leaves the values untouched.
        /// </summary>
        void SetCustom(object sender = null, EventArgs e = null)
        {
            if (!m_loadingPreset)
            {
                m_presetDropdown.SelectedIndex = m_customIdx;
            }
        }


        /// <summary>
        /// Checking the data-preset box here fires OnCheckedStatusChanged, which enables the preset
        /// controls, disables the template drop-down and unchecks the template box. The dialog
        /// therefore opens in data-preset mode.
        /// </summary>
        protected override void FillForm()
        {
            m_templateBox.CheckBox.CheckedChanged += OnCheckedStatusChanged;
            m_datapresBox.CheckBox.CheckedChanged += OnCheckedStatusChanged;
            m_datapresBox.CheckBox.Checked = true;
            m_okButton.Click += OnOkClicked;
            m_cancelButton.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                this.Close();
            };
            // FillForm runs before OnGenerateSoleChecked is attached, so checking the box here
            // does not call SetSoleEnable. Without a sole, InitializeUi disables the sole steppers
            // instead.
            if (!m_hasSole)
            {
                m_generateSoleCheck.Enabled = false;
            }
            else
            {
                m_generateSoleCheck.Checked = true;
            }
        }
        /// <summary>
        /// Checked is a nullable bool; comparing with true treats the undetermined state as
        /// unchecked.
        /// </summary>
        private void OnGenerateSoleChecked(object sender, EventArgs e)
        {
            SetSoleEnable(m_generateSoleCheck.Checked == true);
        }

        /// <summary>
        /// Sets which preset buttons are enabled from the selected text. Save is allowed only for
        /// Custom. Delete is allowed only for user presets. The three built-in presets get neither.
        /// </summary>
        private void OnPresetSelection(object sender, EventArgs e)
        {
            if (m_presetDropdown.SelectedValue == null)
                m_presetDropdown.SelectedIndex = 0;
            var index = m_presetDropdown.SelectedValue.ToString();
            if (index == I18n.Tr("Custom"))
            {
                m_savePresetBtn.Enabled = true;
                m_deletePresetBtn.Enabled = false;
            }
            else if (index == UkGradeTable.PresetName || index == FrenchGradeTable.PresetName || index == MondoPointGradeTable.PresetName)
            {
                m_savePresetBtn.Enabled = false;
                m_deletePresetBtn.Enabled = false;
            }
            else
            {
                m_savePresetBtn.Enabled = false;
                m_deletePresetBtn.Enabled = true;
            }
            var totalIndex = m_presetDropdown.SelectedIndex;
            TableCreationArgs p;
            // Custom (position 0) has no entry, so choosing it keeps whatever values are showing.
            if (PresetDict.ContainsKey(totalIndex))
                p = PresetDict[totalIndex];
            else return;
            // Copies the current sample measurements into the preset before FillIn. Loading a
            // preset therefore changes sizes and increments but leaves the measured sample
            // dimensions as they are.
            p.SampleUpperSize = new Point2d(m_upperLengthStep.Value, m_upperWidthStep.Value);
            p.SampleSoleSize = new Point2d(m_soleLengthStep.Value, m_soleWidthStep.Value);
            FillIn(p);
        }

        /// <summary>
        /// The template name and sample sizes are recorded before the increment check, and a zero
        /// increment returns with the dialog still open. The check applies in both modes.
        /// </summary>
        protected virtual void OnOkClicked(object sender, EventArgs e)
        {
            if (m_templateBox.CheckBox.Checked == true)
            {
                this.SelectedTemplate = m_templateDrowDown.SelectedValue?.ToString();
                this.SampleUpperSize = new Point2d(m_upperLengthStep.Value, m_upperWidthStep.Value);
                this.SampleSoleSize = new Point2d(m_soleLengthStep.Value, m_soleWidthStep.Value);
            }
            else
            {
                this.SelectedTemplate = null;
            }
            // Only an exact 0 is rejected; negative increments pass.
            if (m_sizeIncrementStep.Value == 0)
            {
                MessageBox.Show(I18n.Tr("Size increment cannot be ZERO!"), I18n.Tr("Invalid size increment"), MessageBoxButtons.OK, MessageBoxType.Warning);
                return;
            }
            DialogResult = DialogResult.Ok;
            this.Close();
        }

        #region UI Initialize
        private void InitializeComponents()
        {
            this.ID = "GenerateGradeTableForm";
            // Size values use one decimal place, and the increment steps by 0.5, which allows half
            // sizes such as the UK preset's 0.5. Measurements use three decimals.
            m_sampleSizeStep.DecimalPlaces = m_lowSizeStep.DecimalPlaces = m_highSizeStep.DecimalPlaces = m_sizeIncrementStep.DecimalPlaces = 1;
            m_sizeIncrementStep.Increment = 0.5;
            m_upperLengthIncStep.DecimalPlaces = m_upperLengthStep.DecimalPlaces = m_upperWidthIncStep.DecimalPlaces = m_upperWidthStep.DecimalPlaces = 3;
            m_soleLengthIncStep.DecimalPlaces = m_soleLengthStep.DecimalPlaces = m_soleWidthStep.DecimalPlaces = m_soleWidthIncStep.DecimalPlaces = 3;

            // The icon buttons are square, ButtonWidth pixels on each side.
            m_savePresetBtn.Height = m_savePresetBtn.Width = ButtonWidth;
            m_deletePresetBtn.Height = m_deletePresetBtn.Width = ButtonWidth;

            m_upperLengthPickBtn.Height = m_upperLengthPickBtn.Width = ButtonWidth;
            m_upperWidthPickBtn.Height = m_upperWidthPickBtn.Width = ButtonWidth;

            m_soleLengthPickBtn.Height = m_soleLengthPickBtn.Width = ButtonWidth;
            m_soleWidthPickBtn.Height = m_soleWidthPickBtn.Width = ButtonWidth;

            m_soleLengthPickBtn.Image = UXUtils.GetEtoBitmap("ic_pick-point_24", false);
            m_soleWidthPickBtn.Image = UXUtils.GetEtoBitmap("ic_pick-point_24", false);
            m_upperWidthPickBtn.Image = UXUtils.GetEtoBitmap("ic_pick-point_24", false);
            m_upperLengthPickBtn.Image = UXUtils.GetEtoBitmap("ic_pick-point_24", false);
            m_deletePresetBtn.Image = UXUtils.GetEtoBitmap("ic_processing_delete", false);
            m_savePresetBtn.Image = UXUtils.GetEtoBitmap("ic_save_24", false);

            // build layout
            m_upperBox.Content = new TableLayout
            {
                Width = -1,
                Spacing = new Size(DefaultSpacing, DefaultSpacing),
                Rows =
                {
                    new TableRow
                    {
                        // Each row holds a label that takes the spare width, then a pick button,
                        // the sample value, a "±" sign and the per-size increment.
                        Cells =
                        {
                            new TableCell(m_upperLengthLbl,true),
                            m_upperLengthPickBtn,
                            m_upperLengthStep,
                            new Label(){ Text="±" },
                            m_upperLengthIncStep
                        }
                    },
                    new TableRow
                    {
                        Cells =
                        {
                            new TableCell(m_upperWidthLbl,true),
                            m_upperWidthPickBtn,
                            m_upperWidthStep,
                            new Label(){ Text="±" },
                            m_upperWidthIncStep
                        }
                    }
                }
            };
            // Same layout as the upper box, for sole length and width.
            m_soleBox.Content = new TableLayout
            {
                Width = -1,
                Spacing = new Size(DefaultSpacing, DefaultSpacing),
                Rows =
                {
                    new TableRow
                    {
                        Cells =
                        {
                            new TableCell(m_soleLengthLbl,true),
                            m_soleLengthPickBtn,
                            m_soleLengthStep,
                            new Label(){ Text="±" },
                            m_soleLengthIncStep
                        }
                    },
                    new TableRow
                    {
                        Cells =
                        {
                            new TableCell(m_soleWidthLbl,true),
                            m_soleWidthPickBtn,
                            m_soleWidthStep,
                            new Label(){ Text="±" },
                            m_soleWidthIncStep
                        }
                    }
                }
            };
            // Top to bottom: the template mode and its drop-down, the data-preset mode and its
            // grid, a "Measurements" heading with a divider, the upper box, the sole check box,
            // the sole box, then Cancel and OK aligned to the right.
            Content = new TableLayout
            {
                Padding = new Padding(10),
                Spacing = new Size(DefaultSpacing, DefaultSpacing),
                Rows =
                {
                             m_templateBox,
                             m_templateDrowDown,
                             m_datapresBox,
                             new TableLayout
                             {
                                 Spacing = new Size(DefaultSpacing, DefaultSpacing),
                                 Rows =
                                 {
                                     new TableRow
                                     {
                                         // Preset row: label, drop-down, then the save and delete
                                         // buttons side by side.
                                         Cells =
                                         {
                                             m_presetLbl,
                                             m_presetDropdown,
                                             new StackLayout
                                             {
                                                 Orientation = Orientation.Horizontal,
                                                 Spacing=DefaultSpacing,
                                                 Items =
                                                 {
                                                     m_savePresetBtn,
                                                     m_deletePresetBtn
                                                 }
                                             }
                                         }
                                     },
                                     new TableRow
                                     {
                                         Cells =
                                         {
                                             m_sampleSizeLbl,
                                             new TableLayout
                                             {
                                                 Spacing = new Size(DefaultSpacing, DefaultSpacing),
                                                 Rows =
                                                 {
                                                     new TableRow
                                                     {
                                                         // Sample size, then the size increment after a "±"
                                                         // sign.
                                                         Cells =
                                                         {
                                                             m_sampleSizeStep,
                                                             new Label
                                                             {
                                                                 Text = "±",
                                                                 Width = 17
                                                             },
                                                             m_sizeIncrementStep
                                                         }
                                                     }
                                                 }
                                             },
                                             null
                                         }
                                     },
                                     new TableRow
                                     {
                                         Cells =
                                         {
                                             m_sizeNamesLbl,
                                             new TableLayout
                                             {
                                                 Spacing = new Size(DefaultSpacing, DefaultSpacing),
                                                 Rows =
                                                 {
                                                     new TableRow
                                                     {
                                                         // Lowest and highest size around an arrow. GetArgs
                                                         // sorts them, so their order here does not matter.
                                                         Cells =
                                                         {
                                                             m_lowSizeStep,
                                                             new Label
                                                             {
                                                                 Text = "→",
                                                                 Width = 17
                                                             },
                                                             m_highSizeStep
                                                         }
                                                     }
                                                 }
                                             },
                                             m_sizeAppendText
                                         }
                                     }
                                 }
                             },
                             // data table end
                             new StackLayout
                             {
                                 Orientation=Orientation.Horizontal,
                                 VerticalContentAlignment=VerticalAlignment.Bottom,
                                 Spacing = 2,
                                 Items=
                                 {
                                     m_measurementLbl,
                                     new StackLayoutItem(m_divider, true),
                                 }
                             },

                             m_upperBox,
                             m_generateSoleCheck,
                             m_soleBox,
                             new StackLayout
                             {
                                 Spacing = DefaultSpacing,
                                 Orientation = Orientation.Horizontal,
                                 VerticalContentAlignment = VerticalAlignment.Bottom,
                                 Items =
                                 {
                                     new StackLayoutItem(null, true),
                                     m_cancelButton,
                                     m_okButton
                                 }
                             }
                },
            };
        }
        #endregion

        #region UI setup

        /// <summary>
        /// Fills the template list, then the preset list. Position 0 is always Custom. It then
        /// selects position 1, which loads that preset, and finally sets the sample measurements.
        /// </summary>
        private void InitializeUi(Point2d upperSize, Point2d soleSize, bool hasSole, Dictionary<int, TableCreationArgs> dict)
        {
            var templateNames = GetTemplateNames();
            if (templateNames.Count > 0)
            {
                foreach (var name in templateNames)
                {
                    m_templateDrowDown.Items.Add(name);
                }
                m_templateDrowDown.SelectedIndex = 0;
            }

            // Initialize dialog UI.
            m_customIdx = 0;
            m_presetDropdown.Items.Add(I18n.Tr("Custom"));
            // With no presets passed in, the three built-in presets take positions 1, 2 and 3.
            if (dict.Count == 0)
            {
                var UkGradeIdx = 1;
                m_presetDropdown.Items.Add(UkGradeTable.PresetName);
                var FrenchGradeIdx = 2;
                m_presetDropdown.Items.Add(FrenchGradeTable.PresetName);
                var MondoGradeIdx = 3;
                m_presetDropdown.Items.Add(MondoPointGradeTable.PresetName);

                PresetDict.Add(UkGradeIdx, UkGradeTable);
                PresetDict.Add(FrenchGradeIdx, FrenchGradeTable);
                PresetDict.Add(MondoGradeIdx, MondoPointGradeTable);
            }
            else
            {
                // The keys of the passed dictionary are ignored. Entries are renumbered from 1 in
                // enumeration order, so each key matches the drop-down position of its item.
                var index = 1;
                foreach (KeyValuePair<int, TableCreationArgs> entry in dict)
                {
                    var dicIdx = index;
                    index++;
                    m_presetDropdown.Items.Add(entry.Value.PresetName);
                    // An entry named like a built-in preset is replaced by the matching field. Its
                    // increments then come from this class, not from the passed values.
                    if (entry.Value.PresetName == UkGradeTable.PresetName)
                    {
                        PresetDict.Add(dicIdx, UkGradeTable);
                    }
                    else if (entry.Value.PresetName == FrenchGradeTable.PresetName)
                    {
                        PresetDict.Add(dicIdx, FrenchGradeTable);
                    }
                    else if (entry.Value.PresetName == MondoPointGradeTable.PresetName)
                    {
                        PresetDict.Add(dicIdx, MondoPointGradeTable);
                    }
                    else
                    {
                        PresetDict.Add(dicIdx, entry.Value);
                    }
                }
            }

            // Loads the first preset through OnPresetSelection. The sample sizes are written next
            // and are not changed by later preset loads.
            m_presetDropdown.SelectedIndex = 1;
            m_upperLengthStep.Value = upperSize.X;
            m_upperWidthStep.Value = upperSize.Y;

            // Without a sole the sole values are left as they are, and the sole steppers are
            // disabled so that GetArgs and GenerateSoleCenter skip them.
            if (hasSole)
            {
                m_soleLengthStep.Value = soleSize.X;
                m_soleWidthStep.Value = soleSize.Y;
            }
            else
            {
                SetSoleEnable(false);
            }
        }

        /// <summary>
        /// Leaves the sole check box and group box untouched. GetArgs and GenerateSoleCenter read
        /// only the enabled state of m_soleLengthStep.
        /// </summary>
        public void SetSoleEnable(bool enable)
        {
            this.m_soleLengthPickBtn.Enabled = enable;
            this.m_soleWidthPickBtn.Enabled = enable;
            this.m_soleLengthStep.Enabled = enable;
            this.m_soleLengthIncStep.Enabled = enable;
            this.m_soleWidthStep.Enabled = enable;
            this.m_soleWidthIncStep.Enabled = enable;
        }

        /// <summary>
        /// Keeps the two mode boxes mutually exclusive. Checking one disables the other mode's
        /// controls and unchecks the other box. Unchecking a box on its own changes nothing here.
        /// </summary>
        private void OnCheckedStatusChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents)
                return;
            if (sender == m_templateBox.CheckBox && m_templateBox.CheckBox.Checked == true)
            {

                m_templateDrowDown.Enabled = true;
                m_presetDropdown.Enabled = false;
                m_presetLbl.Enabled = false;
                m_sampleSizeStep.Enabled = false;
                m_sampleSizeLbl.Enabled = false;
                m_sizeIncrementStep.Enabled = false;
                m_sizeNamesLbl.Enabled = false;
                m_lowSizeStep.Enabled = false;
                m_highSizeStep.Enabled = false;
                m_sizeAppendText.Enabled = false;
                // The guard stops the two Checked assignments from re-entering this handler.
                m_inhibitEvents = true;
                m_templateBox.CheckBox.Checked = true;
                m_datapresBox.CheckBox.Checked = false;
                m_inhibitEvents = false;
            }
            if (sender == m_datapresBox.CheckBox && m_datapresBox.CheckBox.Checked == true)
            {

                m_templateDrowDown.Enabled = false;
                m_presetDropdown.Enabled = true;
                m_presetLbl.Enabled = true;
                m_sampleSizeStep.Enabled = true;
                m_sampleSizeLbl.Enabled = true;
                m_sizeIncrementStep.Enabled = true;
                m_sizeNamesLbl.Enabled = true;
                m_lowSizeStep.Enabled = true;
                m_highSizeStep.Enabled = true;
                m_sizeAppendText.Enabled = true;
                m_inhibitEvents = true;
                m_templateBox.CheckBox.Checked = false;
                m_datapresBox.CheckBox.Checked = true;
                m_inhibitEvents = false;
            }
        }

        /// <summary>
        /// The flag is held across all the writes, so the ValueChanged handlers do not switch the
        /// drop-down to Custom partway through.
        /// </summary>
        protected void FillIn(TableCreationArgs args)
        {
            // The factor converts millimetres to model units. In a model measured in inches it is
            // 1/25.4, so the French upper increase (6.66, 2.5) shows as about (0.262, 0.098).
            var infoPanelSetDistanceUnitToEtoUnitScale =
                    RhinoMath.UnitScale(UnitSystem.Millimeters, m_doc.ModelUnitSystem);
            m_loadingPreset = true;
            m_sampleSizeStep.Value = args.SampleSize;
            m_sizeIncrementStep.Value = args.Increase;
            m_lowSizeStep.Value = args.MinSize;
            m_highSizeStep.Value = args.MaxSize;
            m_upperLengthStep.Value = args.SampleUpperSize.X;
            m_upperWidthStep.Value = args.SampleUpperSize.Y;
            var upperScaled = args.UpperIncrease * infoPanelSetDistanceUnitToEtoUnitScale;
            m_upperLengthIncStep.Value = upperScaled.X;
            m_upperWidthIncStep.Value = upperScaled.Y;
            m_soleLengthStep.Value = args.SampleSoleSize.X;
            m_soleWidthStep.Value = args.SampleSoleSize.Y;
            var soleScaled = args.SoleIncrease * infoPanelSetDistanceUnitToEtoUnitScale;
            m_soleLengthIncStep.Value = soleScaled.X;
            m_soleWidthIncStep.Value = soleScaled.Y;
            m_loadingPreset = false;
        }

        /// <summary>
        /// Builds new arguments from the steppers as shown, so the increments are in model units.
        /// PresetName is not set here.
        /// </summary>
        public TableCreationArgs GetArgs()
        {
            var lowSize = m_lowSizeStep.Value;
            var highSize = m_highSizeStep.Value;
            var tableArgs = new TableCreationArgs
            {
                SampleSize = m_sampleSizeStep.Value,
                Increase = m_sizeIncrementStep.Value,
                MinSize = Math.Min(lowSize, highSize),
                MaxSize = Math.Max(lowSize, highSize),
                SampleUpperSize = new Point2d(m_upperLengthStep.Value, m_upperWidthStep.Value),
                UpperIncrease = new Point2d(m_upperLengthIncStep.Value, m_upperWidthIncStep.Value),
                SizeSuffix = CleanSuffixText()
            };
            // Sole values are set only when the sole steppers are enabled. Otherwise
            // SampleSoleSize and SoleIncrease keep their TableCreationArgs defaults.
            if (m_soleLengthStep.Enabled == true)
            {
                tableArgs.SampleSoleSize = new Point2d(m_soleLengthStep.Value, m_soleWidthStep.Value);
                tableArgs.SoleIncrease = new Point2d(m_soleLengthIncStep.Value, m_soleWidthIncStep.Value);
            }
            return tableArgs;
        }

        /// <summary>
        /// Trims surrounding whitespace from the size suffix before it is stored.
        /// </summary>
        private string CleanSuffixText()
        {
            return m_sizeAppendText.Text.Trim();
        }

        /// <summary>
        /// Removes the selected preset and shifts each later key down by one to match the drop-down
        /// after RemoveAt. For example, with keys 1 to 5 and position 4 deleted, 5 becomes 4.
        /// Custom is selected before the item is removed.
        /// </summary>
        private void OnDeletePresetClick(object snd = null, EventArgs e = null)
        {
            var index = m_presetDropdown.SelectedIndex;
            PresetDict.Remove(index);
            var remaining = new List<KeyValuePair<int, TableCreationArgs>>(PresetDict);
            PresetDict.Clear();
            foreach (var entry in remaining)
                PresetDict.Add(entry.Key > index ? entry.Key - 1 : entry.Key, entry.Value);
            m_presetDropdown.SelectedIndex = m_customIdx;
            m_presetDropdown.Items.RemoveAt(index);
        }

        /// <summary>
        /// Reads the current values, converts the increments back from model units, and asks
        /// SavePresetDialog, given PresetDict, for a name.
        /// </summary>
        private void OnSavePresetClick(object snd = null, EventArgs e = null)
        {
            var args = GetArgs();
            // Increments are stored in millimetres, like the built-in presets.
            var modelToMm = RhinoMath.UnitScale(m_doc.ModelUnitSystem, UnitSystem.Millimeters);
            args.UpperIncrease = args.UpperIncrease * modelToMm;
            args.SoleIncrease = args.SoleIncrease * modelToMm;
            using (var dialog = new SavePresetDialog(this.PresetDict))
            {
                dialog.ShowModal();
                var name = dialog.ChosenName;
                // Ok adds a new preset. Yes replaces the preset whose drop-down text equals the
                // chosen name. Any other result discards the values.
                switch (dialog.DialogResult)
                {
                    case DialogResult.Ok:
                        args.PresetName = name;
                        // The item count before the add is the position of the new item, so it is
                        // also its dictionary key.
                        var dicIndex = m_presetDropdown.Items.Count;
                        m_presetDropdown.Items.Add(name);
                        PresetDict.Add(dicIndex, args);
                        // Selecting the new preset runs OnPresetSelection. FillIn then scales the
                        // stored millimetres back to model units, so the steppers show the same
                        // values again.
                        m_presetDropdown.SelectedIndex = dicIndex;
                        break;
                    case DialogResult.Yes:
                        var index = FindIndex(m_presetDropdown, name);
                        args.PresetName = name;
                        PresetDict[index] = args;
                        m_presetDropdown.SelectedValue = name;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the first item position whose text equals name, or -1 when no item matches.
        /// </summary>
        static private int FindIndex(DropDown dp, string name)
        {
            for (int i = 0; i < dp.Items.Count; i++)
            {
                if (name == dp.Items[i].Text)
                {
                    return i;
                }
            }
            return -1;
        }

        #endregion

        #region Hotkey mapping
        protected override void MapEvents()
        {
            // The Enter key and the alternate mouse button both confirm the dialog the same way the OK
            // button does.
            MapKey(Keys.Enter, () => m_okButton.PerformClick());
            MapMouseButton(MouseButtons.Alternate, () => m_okButton.PerformClick());
        }
        #endregion
    }
}
