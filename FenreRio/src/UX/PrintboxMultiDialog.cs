/*
 * Shows a dialog where the user picks a print box scale factor and which text items (model name,
 * part name, size, area, perimeter, date) to print, and keeps those choices in the plugin's
 * persistent settings between runs. The constructor builds the controls, replaces their texts with
 * translated ones, loads the saved choices into the PrintBoxInfo struct and the controls, then
 * hooks up keyboard and mouse shortcuts. Pressing OK, directly or through a shortcut, copies the
 * control states back into the struct, saves it and closes with an Ok result; callers then read
 * the choices through Info.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.DocObjects;
using System;


namespace FenreRio.UX
{
    /// <summary>
    /// Dialog that creates multiple printbox
    /// </summary>
    public class PrintboxMultiDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// Holds the dialog's choices and moves them to and from persistent settings; save and read
        /// use the same static key for each field, so a value saved once is found again on the next
        /// read.
        /// </summary>
        public struct PrintBoxInfo
        {
            public static string ScaleKey = "scale";
            public static string ModelKey = "model";
            public static string PartKey = "part";
            public static string SizeKey = "size";
            public static string AreaKey = "area";
            public static string PerimeterKey = "perimeter";
            public static string DateKey = "date";

            public int ScaleFactor;
            public bool PrintModelName;
            public bool PrintPartName;
            public bool PrintSize;
            public bool PrintArea;
            /// <summary>
            /// Stored and read under PerimeterKey, and bound to the perimeter check box.
            /// </summary>
            public bool PrintPeripheral;
            public bool PrintDate;

            public void SaveToSettings(PersistentSettings settings)
            {
                settings.SetInteger(ScaleKey, ScaleFactor);
                settings.SetBool(ModelKey, PrintModelName);
                settings.SetBool(PartKey, PrintPartName);
                settings.SetBool(SizeKey, PrintSize);
                settings.SetBool(AreaKey, PrintArea);
                settings.SetBool(PerimeterKey, PrintPeripheral);
                settings.SetBool(DateKey, PrintDate);
            }

            public void ReadFromSettings(PersistentSettings settings)
            {
                // With nothing saved, the scale defaults to 2, which is also the stepper's
                // minimum, and every text item defaults to off.
                ScaleFactor = settings.GetInteger(ScaleKey, 2);
                PrintModelName = settings.GetBool(ModelKey, false);
                PrintPartName = settings.GetBool(PartKey, false);
                PrintSize = settings.GetBool(SizeKey, false);
                PrintArea = settings.GetBool(AreaKey, false);
                PrintPeripheral = settings.GetBool(PerimeterKey, false);
                PrintDate = settings.GetBool(DateKey, false);
            }
        }

        private PersistentSettings m_settings;
        private PrintBoxInfo m_printBoxInfo;

        private GroupBox m_generalBox;
        private CustomEtoNumericStepper m_scaleStepper;
        private Label m_scaleLbl;

        private GroupBox m_textBox;
        private CheckBox m_modelNameChk;
        private CheckBox m_partNameChk;
        private CheckBox m_sizeChk;
        private CheckBox m_areaChk;
        private CheckBox m_perimeterChk;
        private CheckBox m_dateChk;

        private Button m_okBtn;

        /// <summary>
        /// Returns a copy, since PrintBoxInfo is a struct, so a caller changing the result does not
        /// alter the dialog's own state.
        /// </summary>
        public PrintBoxInfo Info => m_printBoxInfo;

        #region CTor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="settings">Plugin settings</param>
        public PrintboxMultiDialog(PersistentSettings settings)
        {
            ID = "PrintBoxMultiWindow";

            m_settings = settings;
            // The controls must exist before LocalizeForm and FillForm set their texts and values,
            // so InitializeComponent runs first; LocalizeForm then replaces the English title and
            // labels set there.
            InitializeComponent();
            LocalizeForm();
            FillForm();
            MapEvents();

            m_okBtn.Click += OnOk;
        }

        /// <summary>
        /// Sets the button when the user press ENTER
        /// </summary>
        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }
        #endregion
        #region Methods
        /// <summary>
        /// Fill the form using the settings
        /// </summary>
        protected override void FillForm()
        {
            // Loads the saved values into the struct before copying them to the controls; OnOk
            // later overwrites every field before saving.
            m_printBoxInfo.ReadFromSettings(m_settings);

            m_scaleStepper.Value = m_printBoxInfo.ScaleFactor;
            m_modelNameChk.Checked = m_printBoxInfo.PrintModelName;
            m_partNameChk.Checked = m_printBoxInfo.PrintPartName;
            m_sizeChk.Checked = m_printBoxInfo.PrintSize;
            m_areaChk.Checked = m_printBoxInfo.PrintArea;
            m_perimeterChk.Checked = m_printBoxInfo.PrintPeripheral;
            m_dateChk.Checked = m_printBoxInfo.PrintDate;
        }

        /// <summary>
        /// Map all events on the form
        /// </summary>
        protected override void MapEvents()
        {
            // Both shortcuts go through the OK button's click, so they save and close exactly as a
            // click on the button does.
            MapKey(Keys.B, () =>
            {
                m_okBtn.PerformClick();
            });

            MapMouseButton(MouseButtons.Alternate, () =>
            {
                m_okBtn.PerformClick();
            });
        }

        /// <summary>
        /// Localize the form
        /// </summary>
        protected void LocalizeForm()
        {
            Title = I18n.Tr("Multiple print box");

            m_generalBox.Text = I18n.Tr("General");
            m_textBox.Text = I18n.Tr("Text");
            m_modelNameChk.Text = I18n.Tr("Model name");
            m_partNameChk.Text = I18n.Tr("Part name");
            m_dateChk.Text = I18n.Tr("Date");
            m_areaChk.Text = I18n.Tr("Area");
            m_perimeterChk.Text = I18n.Tr("Perimeter");
            m_sizeChk.Text = I18n.Tr("Size");

            //tooltips
            m_modelNameChk.ToolTip = I18n.Tr("Print model name");
            m_partNameChk.ToolTip = I18n.Tr("Print part name");
            m_dateChk.ToolTip = I18n.Tr("Print date");
            m_areaChk.ToolTip = I18n.Tr("Print area of the part");
            m_perimeterChk.ToolTip = I18n.Tr("Print perimeter of the part");
            m_sizeChk.ToolTip = I18n.Tr("Print size");
        }
        #endregion
        #region Events
        /// <summary>
        /// Called when user press the ok button
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">e</param>
        private void OnOk(object sender, EventArgs e)
        {
            // The print box scale is a whole number, and the stepper offers whole numbers only, so
            // the cast loses nothing.
            m_printBoxInfo.ScaleFactor = (int)m_scaleStepper.Value;
            m_printBoxInfo.PrintModelName = m_modelNameChk.Checked.Value;
            m_printBoxInfo.PrintPartName = m_partNameChk.Checked.Value;
            m_printBoxInfo.PrintSize = m_sizeChk.Checked.Value;
            m_printBoxInfo.PrintArea = m_areaChk.Checked.Value;
            m_printBoxInfo.PrintPeripheral = m_perimeterChk.Checked.Value;
            m_printBoxInfo.PrintDate = m_dateChk.Checked.Value;
            // Settings are written only here, so closing the dialog any other way leaves the
            // stored choices as they were.
            m_printBoxInfo.SaveToSettings(m_settings);
            DialogResult = DialogResult.Ok;
            Close();
        }
        #endregion
        #region Eto.Forms generated code
        /// <summary>
        /// Builds the controls with English placeholder texts and lays them out: a General group
        /// with the stepper and its label, a Text group with one check box per row, and a bottom
        /// row whose leading null cell takes the spare width so the OK button sits at the right;
        /// the trailing null row in the Text layout likewise takes spare height.
        /// </summary>
        private void InitializeComponent()
        {
            Title = "Multiple print boxes";
            MinimumSize = new Size(200, 200);
            Padding = 10;

            m_scaleStepper = new CustomEtoNumericStepper
            {
                MinValue = 2,
                DecimalPlaces = 0,
                Increment = 1
            };

            m_scaleLbl = new Label
            {
                Text = "Scale factor",
                VerticalAlignment = VerticalAlignment.Top
            };

            m_modelNameChk = new CheckBox { Text = "Model name" };
            m_partNameChk = new CheckBox { Text = "Part name" };
            m_sizeChk = new CheckBox { Text = "Size" };
            m_areaChk = new CheckBox { Text = "Area" };
            m_perimeterChk = new CheckBox { Text = "Perimeter" };
            m_dateChk = new CheckBox { Text = "Date" };

            var generalTableLayout = new TableLayout
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow
                    {
                        Cells =
                        {
                            m_scaleStepper,
                            m_scaleLbl,
                            null
                        }
                    },
                }
            };

            var textTableLayout = new TableLayout
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow
                    {
                        Cells =
                        {
                            m_modelNameChk
                        }
                    },
                    new TableRow
                    {
                        Cells =
                        {
                            m_partNameChk
                        }
                    },
                    new TableRow
                    {
                        Cells =
                        {
                            m_sizeChk
                        }
                    },
                    new TableRow
                    {
                        Cells =
                        {
                            m_areaChk
                        }
                    },
                    new TableRow
                    {
                        Cells =
                        {
                            m_perimeterChk
                        }
                    },
                    new TableRow
                    {
                        Cells =
                        {
                            m_dateChk
                        }
                    },
                    null
                }
            };
            
            m_generalBox = new GroupBox()
            {
                Padding = 4,
                Text = "General",
                Content = generalTableLayout
            };
            
            m_textBox = new GroupBox()
            {
                Padding = 4,
                Text = "Text",
                Content = textTableLayout
            };
            
            //Okbtn
            m_okBtn = new Button() { Text = "OK" };

            //Final
            Content = new TableLayout()
            {
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = 
                {
                    (TableRow)m_generalBox,
                    (TableRow)m_textBox,
                    (TableRow)new TableLayout()
                    {
                        Rows =
                        {
                            new TableRow
                            {
                                Cells =
                                {
                                    null,
                                    m_okBtn
                                }
                            }
                        }
                    }
                }
            };
        }
        #endregion
    }
}
