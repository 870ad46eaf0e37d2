/*
 * Shows the plugin's options as an Eto panel with three tabs (entities, lines, other) and moves
 * values between its controls and the NodeSettings store. The constructor builds the controls,
 * sets translated texts and license details, and fills the size-code list. It then loads the
 * stored values into the controls through RestoreSettings and only after that wires the event
 * handlers, so the initial fill neither stores anything nor triggers warnings. Most edits are
 * committed only when WriteBack is called. Size-code edits, the toolbar Apply button, reset and
 * import act at once. UpdateSettingAndRefreshUI is the common gate: it writes a key only when its
 * value changed and then runs an optional refresh action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Eto.Drawing;
using Eto.Forms;

using Rhino;
using Rhino.Commands;

using Rhino.UI;
using Rhino.UI.Controls;

namespace FenreRio.UX
{
using IxdeTo;

public partial class PatternTechOptionEtoControl : Eto.Forms.Panel
{
// UI size constants
private const int k_customColorPickerWidth = 45; // Width for custom color picker controls
/// <summary>
/// Used as both width and height of each marker preview ImageView built in InitializeComponent.
/// </summary>
private const int k_markerImgSize = 32;          // Size for marker type preview images
/// <summary>
/// Readonly instance field, not const; used as the inner padding of every control-and-label
/// StackLayout, including those built by GenerateStackPairRow.
/// </summary>
private readonly int k_halfPadding = 2;          // Half of standard padding value

#region UI
    /// <summary>
    /// Pages are added in the order entities, lines, other, and LocalizeForm relies on those
    /// indexes 0, 1 and 2.
    /// </summary>
    private Eto.Forms.TabControl m_tabControl;
    
    private Eto.Forms.TabPage m_tabPageEntities;
    private Eto.Forms.TabPage m_tabPageLines;
    private Eto.Forms.TabPage m_tabPageOther;

    /// <summary>
    /// Radios 1 to 4 stand for marker types 1 to 4 in both WriteBack and RestoreSettings.
    /// </summary>
    private Eto.Forms.GroupBox m_markerBox;
    /// <summary>
    /// The four radios are created without a shared controller, so OnMarkerRadioChecked is what
    /// keeps only one of them checked.
    /// </summary>
    private Eto.Forms.RadioButton m_markerRadio1;
    private Eto.Forms.RadioButton m_markerRadio2;
    private Eto.Forms.RadioButton m_markerRadio3;
    private Eto.Forms.RadioButton m_markerRadio4;
    /// <summary>
    /// Clicking one of these images checks the radio with the same number, through
    /// OnMarkerImageMouseUp.
    /// </summary>
    private Eto.Forms.ImageView m_markerImage1;
    private Eto.Forms.ImageView m_markerImage2;
    private Eto.Forms.ImageView m_markerImage3;
    private Eto.Forms.ImageView m_markerImage4;
    private Eto.Forms.CheckBox m_highlightMarkersChk;

    private Eto.Forms.GroupBox m_otherBox;
    private Eto.Forms.Label m_borderThicknessLbl;
    /// <summary>
    /// WriteBack truncates this stepper's value to int before storing it.
    /// </summary>
    private Rhino.UI.Controls.NumericUpDownWithUnitParsing m_borderThicknessStepper;
    private Eto.Forms.Label m_minAssessEfficiencyLbl;
    private Rhino.UI.Controls.NumericUpDownWithUnitParsing m_minAssessEfficiencyStepper;
    private Eto.Forms.Label m_partIconSizeLbl;
    private Rhino.UI.Controls.NumericUpDownWithUnitParsing m_partIconSizeStepper;
    private Eto.Forms.CheckBox m_zoomOnMasterChk;
    private Eto.Forms.CheckBox m_confirmDeletePartChk;
    private Eto.Forms.CheckBox m_confirmDeleteObjectInPartChk;
    private Eto.Forms.CheckBox m_usePartialViewsChk;
    /// <summary>
    /// Like the other check boxes here, stored as 1 or 0 by WriteBack and read back as a bool or a
    /// positive test by RestoreSettings.
    /// </summary>
    private Eto.Forms.CheckBox m_notifyBrokenChainsBeforeGradingChk;
    private Eto.Forms.CheckBox m_assessPartsAutomaticallyChk;

    private Eto.Forms.GroupBox m_sizeCodeBox;
    /// <summary>
    /// Bound to m_sizeCodeDataStore; its selected index is also used directly as the index into
    /// that list.
    /// </summary>
    private Eto.Forms.DropDown m_codeDropDown;
    private Eto.Forms.Label m_codeLbl;
    /// <summary>
    /// The four size-code steppers always show the data of the code selected in m_codeDropDown, and
    /// edits to them are stored immediately, not by WriteBack.
    /// </summary>
    private Rhino.UI.Controls.NumericUpDownWithUnitParsing m_sizeCodeWidthStepper;
    private Eto.Forms.Label m_sizeCodeWidthLbl;
    private Rhino.UI.Controls.NumericUpDownWithUnitParsing m_sizeCodeHeightStepper;
    private Eto.Forms.Label m_sizeCodeHeightLbl;
    private Rhino.UI.Controls.NumericUpDownWithUnitParsing m_sizeCodeGapStepper;
    private Eto.Forms.Label m_sizeCodeGapLbl;
    private Rhino.UI.Controls.NumericUpDownWithUnitParsing m_sizeCodeSmoothStepper;
    private Eto.Forms.Label m_sizeCodeSmoothLbl;
    
    private Eto.Forms.GroupBox m_toolbarBox;
    /// <summary>
    /// The two toolbar check boxes are written only by the Apply button handler, never by
    /// WriteBack.
    /// </summary>
    private Eto.Forms.CheckBox m_defaultToolbarChk;
    private Eto.Forms.CheckBox m_pluginToolbarChk;
    private Eto.Forms.Button m_applyToolbarBtn;

    private Eto.Forms.GroupBox m_colorBox;
    /// <summary>
    /// Each color picker is compared with its stored color in WriteBack; a change to any of them
    /// triggers one default-colors command at the end.
    /// </summary>
    private IxdeTo.CustomColorPicker m_boundaryColorPicker;
    private Eto.Forms.Label m_boundaryLbl;
    private IxdeTo.CustomColorPicker m_notchColorPicker;
    private Eto.Forms.Label m_notchLbl;
    private IxdeTo.CustomColorPicker m_previewColorPicker;
    private Eto.Forms.Label m_previewLbl;
    private IxdeTo.CustomColorPicker m_marginColorPicker;
    private Eto.Forms.Label m_marginLbl;
    private IxdeTo.CustomColorPicker m_stabColorPicker;
    private Eto.Forms.Label m_stabLbl;
    private IxdeTo.CustomColorPicker m_markerColorPicker;
    private Eto.Forms.Label m_markerLbl;
    private IxdeTo.CustomColorPicker m_springColorPicker;
    private Eto.Forms.Label m_springLbl;
    private IxdeTo.CustomColorPicker m_decorationColorPicker;
    private Eto.Forms.Label m_decorationLbl;
    private IxdeTo.CustomColorPicker m_sizeCodeColorPicker;
    private Eto.Forms.Label m_sizeCodeLbl;
    private IxdeTo.CustomColorPicker m_printboxColorPicker;
    private Eto.Forms.Label m_printboxLbl;
    private IxdeTo.CustomColorPicker m_sampleSizeColorPicker;
    private Eto.Forms.Label m_sampleSizeLbl;
    private IxdeTo.CustomColorPicker m_constructionColorPicker;
    private Eto.Forms.Label m_constructionLbl;
    private IxdeTo.CustomColorPicker m_mirrorColorPicker;
    private Eto.Forms.Label m_mirrorLbl;
    private IxdeTo.CustomColorPicker m_chainColorPicker;
    private Eto.Forms.Label m_chainLbl;
    private IxdeTo.CustomColorPicker m_chainBuildArrowsColorPicker;
    private Eto.Forms.Label m_chainBuildArrowsLbl;
    private IxdeTo.CustomColorPicker m_gimpColorPicker;
    private Eto.Forms.Label m_gimpLbl;
    private IxdeTo.CustomColorPicker m_constraintColorPicker;
    private Eto.Forms.Label m_constraintLbl;
    private IxdeTo.CustomColorPicker m_transformColorPicker;
    private Eto.Forms.Label m_transformLbl;
    private IxdeTo.CustomColorPicker m_smoothColorPicker;
    private Eto.Forms.Label m_smoothLbl;
    private IxdeTo.CustomColorPicker m_gradeCenterColorPicker;
    private Eto.Forms.Label m_gradeCenterLbl;
    private IxdeTo.CustomColorPicker m_averageColorPicker;
    private Eto.Forms.Label m_averageLbl;
    private IxdeTo.CustomColorPicker m_layeringBackColorPicker;
    private Eto.Forms.Label m_layeringBackLbl;
    private IxdeTo.CustomColorPicker m_allowanceColorPicker;
    private Eto.Forms.Label m_allowanceLbl;

    private Eto.Forms.GroupBox m_editCrvBox;
    /// <summary>
    /// The selected index of both style drop-downs is stored as the setting value, so the order of
    /// the item arrays below must match the stored enumeration order.
    /// </summary>
    private Eto.Forms.DropDown m_editStyleDropDown;
    private Eto.Forms.Label m_editPointStyleLbl;
    private Eto.Forms.DropDown m_ghostCurveStyleDropDown;
    private Eto.Forms.Label m_ghostCurveStyleLbl;

    private Eto.Forms.GroupBox m_backupBox;
    private Eto.Forms.Label m_backupIntervalLbl;
    /// <summary>
    /// Interval and count are stored as int, while the maximum size stepper is stored as a double
    /// and keeps its single decimal place.
    /// </summary>
    private Rhino.UI.Controls.NumericUpDownWithUnitParsing m_backupIntervalStepper;
    private Eto.Forms.Label m_maxBackupsLbl;
    private Rhino.UI.Controls.NumericUpDownWithUnitParsing m_maxBackupsStepper;
    private Eto.Forms.Label m_maxBackupSizeLbl;
    private Rhino.UI.Controls.NumericUpDownWithUnitParsing m_maxBackupSizeStepper;
    
    private Eto.Forms.GroupBox m_cutExportBox;
    private Eto.Forms.CheckBox m_showGradeGroupRangeInPrintBoxChk;
    /// <summary>
    /// Acts immediately through OnResetCutExportSettings, independently of WriteBack.
    /// </summary>
    private Eto.Forms.Button m_resetCutExportSettingsBtn;
    private Eto.Forms.Label m_resetCutExportSettingsLbl;

    private Eto.Forms.GroupBox m_licenseBox;
    private Eto.Forms.Label m_serialTitleLbl;
    private Eto.Forms.Label m_typeTitleLbl;
    private Eto.Forms.Label m_expiryTitleLbl;
    private Eto.Forms.Label m_installationsTitleLbl;
    private Eto.Forms.Label m_versionTitleLbl;
    /// <summary>
    /// Value labels filled by LocalizeForm from the license data; they show "-" when no data is
    /// read.
    /// </summary>
    private Eto.Forms.Label m_serialLbl;
    private Eto.Forms.Label m_typeLbl;
    private Eto.Forms.Label m_expiryLbl;
    private Eto.Forms.Label m_installationsLbl;
    private Eto.Forms.Label m_versionLbl;

    /// <summary>
    /// Reset, import and export act on the stored settings and then reload the controls, discarding
    /// edits that were not yet written back.
    /// </summary>
    private Eto.Forms.Button m_resetBtn;
    private Eto.Forms.Button m_importBtn;
    private Eto.Forms.Button m_exportBtn;
    #endregion

    // Minor class to display code char and it's size parameters
    internal class SizeCodeModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Placeholder value; the constructor always overwrites it.
        /// </summary>
        char m_code = 'v';
        IxdeTo.SizeCodeNode.SizeCodeCharData m_data;
        
        /// <summary>
        /// Raised by the Code and Data setters, but only when the new value differs from the
        /// current one.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The drop-down reads this through its ItemTextBinding to show each entry as a
        /// one-character string.
        /// </summary>
        public char Code
        {
            get { return m_code;}
            
            set
            {
                if (m_code != value)
                {
                    m_code = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Code"));
                }
            }
        }

        public IxdeTo.SizeCodeNode.SizeCodeCharData Data
        {
            get {return m_data;}

            set
            {
                // Equality is decided by the Equals of SizeCodeCharData, so assigning an equal
                // value raises no event.
                if (!m_data.Equals(value))
                {
                    m_data = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Data"));
                }
            }
        }
        
        /// <summary>
        /// Assigns through the properties, so the change checks and events of the setters also
        /// apply here.
        /// </summary>
        public SizeCodeModel(char code, IxdeTo.SizeCodeNode.SizeCodeCharData data)
        {
            Code = code;
            Data = data;
        }
    }

    /// <summary>
    /// Index 0, 1 and 2 of this array are the values stored for EditCurveStyle, so reordering it
    /// changes what a saved setting means.
    /// </summary>
    private string[] m_editStyleDropDownItems = new string []
    {
        I18n.Tr("Edit points with preview"),
        I18n.Tr("Edit control points"),
        I18n.Tr("Edit points")
    };

    /// <summary>
    /// Same index-to-value rule as above, for GhostCurveStyle.
    /// </summary>
    private string[] m_ghostCurveStyleDropDownItems = new string[]
    {
        I18n.Tr("No ghost"),
        I18n.Tr("Simple ghost"),
        I18n.Tr("Ghost and arrow")
    };

    /// <summary>
    /// One entry per character returned by SizeCodeNode.GetSizeCodeChar, in that order, each
    /// holding the data last stored for that character.
    /// </summary>
    private List<SizeCodeModel> m_sizeCodeDataStore = new List<SizeCodeModel>();

    private readonly Size k_spacing = new Size(4, 4);
    private const int k_padding = 4;

    /// <summary>
    /// True while code fills the size-code steppers; OnSizeCodeValueChanged then neither warns nor
    /// stores, because each single assignment fires it with a half-updated set of values.
    /// </summary>
    bool m_inhibitSizeCodeAlert = false;
    /// <summary>
    /// Reentrancy guard for OnMarkerRadioChecked, whose own assignments raise CheckedChanged again.
    /// </summary>
    private bool m_inhibitEvents = false;

    public PatternTechOptionEtoControl()
    {
        // Must run first, since every later step uses the controls it creates.
        InitializeComponent();
        // Replaces the English default texts set in InitializeComponent and fills the license
        // labels.
        LocalizeForm();

        m_editStyleDropDown.DataStore = m_editStyleDropDownItems;
        m_ghostCurveStyleDropDown.DataStore = m_ghostCurveStyleDropDownItems;
        
        // Runs before the stepper handlers are attached further down, so loading the first code's
        // values here stores nothing.
        FillSizeCodeCombo();
        FillIcons();
        // Attached after FillSizeCodeCombo has already selected index 0, so that initial selection
        // does not call this handler.
        m_codeDropDown.SelectedIndexChanged += OnChangeCodeIndex;
        
        // Runs before the radio handlers are attached, so the initial radio state is set directly.
        // Later calls from reset or import go through OnMarkerRadioChecked, which clears the other
        // radios.
        RestoreSettings();

        m_markerRadio1.CheckedChanged += OnMarkerRadioChecked;
        m_markerRadio2.CheckedChanged += OnMarkerRadioChecked;
        m_markerRadio3.CheckedChanged += OnMarkerRadioChecked;
        m_markerRadio4.CheckedChanged += OnMarkerRadioChecked;

        m_markerImage1.MouseUp += OnMarkerImageMouseUp;
        m_markerImage2.MouseUp += OnMarkerImageMouseUp;
        m_markerImage3.MouseUp += OnMarkerImageMouseUp;
        m_markerImage4.MouseUp += OnMarkerImageMouseUp;

        // Stores the two toolbar flags as 1 or 0 and reloads the toolbars at once, without waiting
        // for WriteBack.
        m_applyToolbarBtn.Click += (s, e) =>
        {
            NodeSettings.SetNumber(NodeSettings.ToggleDefaultToolbarKey, m_defaultToolbarChk.Checked == true ? 1 : 0);
            NodeSettings.SetNumber(NodeSettings.TogglePluginToolbarKey, m_pluginToolbarChk.Checked == true ? 1 : 0);
            IxdeTo.ToolbarLoader.Load();
        };

        m_exportBtn.Click += OnExport;
        m_importBtn.Click += OnImport;
        m_resetBtn.Click += OnReset;

        // Any change to these four steppers is validated and, unless inhibited, stored straight
        // away for the selected code.
        m_sizeCodeHeightStepper.ValueChanged += OnSizeCodeValueChanged;
        m_sizeCodeWidthStepper.ValueChanged += OnSizeCodeValueChanged;
        m_sizeCodeGapStepper.ValueChanged += OnSizeCodeValueChanged;
        m_sizeCodeSmoothStepper.ValueChanged += OnSizeCodeValueChanged;

        // Deletes and reloads the cut-export configuration after a confirmation prompt.
        m_resetCutExportSettingsBtn.Click += OnResetCutExportSettings;
    }

    /// <summary>
    /// Tab pages are addressed by index, so this depends on the page order set in
    /// InitializeComponent.
    /// </summary>
    private void LocalizeForm()
    {
        m_tabControl.Pages[0].Text = I18n.Tr("Entities options");
        m_markerBox.Text = I18n.Tr("Marker geometry style");
        m_editCrvBox.Text = I18n.Tr("Edit curve style");
        m_otherBox.Text = I18n.Tr("Other options");
        m_borderThicknessLbl.Text = I18n.Tr("Border thickness");
        m_partIconSizeLbl.Text = I18n.Tr("Part icon size");
        m_minAssessEfficiencyLbl.Text = I18n.Tr("Minimum assessment efficency");
        m_zoomOnMasterChk.Text = I18n.Tr("Zoom to part extent when hiding master");
        m_highlightMarkersChk.Text = I18n.Tr("Highlight 0-height markers");
        m_confirmDeletePartChk.Text = I18n.Tr("Confirm part deletion");
        m_confirmDeleteObjectInPartChk.Text = I18n.Tr("Confirm objects in part deletion");
        m_usePartialViewsChk.Text = I18n.Tr("Use partial views");
        m_notifyBrokenChainsBeforeGradingChk.Text = I18n.Tr("Notify broken chains/boundaries before grading");
        m_assessPartsAutomaticallyChk.Text = I18n.Tr("Assess parts automatically");

        m_sizeCodeBox.Text = I18n.Tr("Size codes settings");
        m_sizeCodeWidthLbl.Text = I18n.Tr("Size code width");
        m_sizeCodeHeightLbl.Text = I18n.Tr("Size code height");
        m_sizeCodeGapLbl.Text = I18n.Tr("Size code gap width");

        m_toolbarBox.Text = I18n.Tr("Toolbars settings");
        m_defaultToolbarChk.Text = I18n.Tr("Show Rhino");
        m_pluginToolbarChk.Text = I18n.Tr("Show Zalmedex");
        m_applyToolbarBtn.Text = I18n.Tr("Apply");

        m_licenseBox.Text = I18n.Tr("License");
        m_serialTitleLbl.Text = I18n.Tr("Serial:");
        m_typeTitleLbl.Text = I18n.Tr("Type:");
        m_expiryTitleLbl.Text = I18n.Tr("Valid until:");
        m_installationsTitleLbl.Text = I18n.Tr("Max installations:");
        m_versionTitleLbl.Text = I18n.Tr("Plugin version:");

        // Fallback values that ReadLicenseDataFile may overwrite through its ref parameters; they
        // are shown only if the read succeeds.
        string licSerial = "";
        DateTime licExpireDate = new DateTime(2000, 01, 01);
        int licNrInst = 0;
        int licType = -1;
        int licSubType = -1;

        // When the read reports failure, all four license value labels are set to "-" instead.
        if (Utility.ReadLicenseDataFile(ref licSerial, ref licType, ref licExpireDate, ref licNrInst, ref licSubType))
        {
            m_serialLbl.Text = licSerial;
            m_typeLbl.Text = I18n.Tr("Standard");

            // Type 1 shows Evaluation and type 2 shows Floating; any other value read, including
            // the initial -1 if it is left unchanged, keeps Standard.
            if (licType == 1)
                m_typeLbl.Text = I18n.Tr("Evaluation");
            else if (licType == 2)
                m_typeLbl.Text = I18n.Tr("Floating");

            // Formats the expiry as year-month-day with four, two and two digits.
            m_expiryLbl.Text = String.Format("{0:yyyy-MM-dd}", licExpireDate);
            m_installationsLbl.Text = licNrInst.ToString();
        }
        else
        {
            m_serialLbl.Text = "-";
            m_typeLbl.Text = "-";
            m_expiryLbl.Text = "-";
            m_installationsLbl.Text = "-";
        }

        // The plugin version is shown whether or not license data was read.
        m_versionLbl.Text = FenreRio.Instance.Version;

        m_tabControl.Pages[1].Text = I18n.Tr("Line Options");
        m_colorBox.Text = I18n.Tr("Line Colors");

        m_constructionLbl.Text = I18n.Tr("Construction color");
        m_notchLbl.Text = I18n.Tr("Notch color");
        m_previewLbl.Text = I18n.Tr("Preview color");
        m_boundaryLbl.Text = I18n.Tr("Boundary color");
        m_mirrorLbl.Text = I18n.Tr("Mirror color");
        m_chainLbl.Text = I18n.Tr("Chain color");
        m_marginLbl.Text = I18n.Tr("Margin color");
        m_gimpLbl.Text = I18n.Tr("Gimp curves color");
        m_stabLbl.Text = I18n.Tr("Stab color");
        m_constraintLbl.Text = I18n.Tr("Constraint curves color");
        m_markerLbl.Text = I18n.Tr("Marker color");
        m_transformLbl.Text = I18n.Tr("Transform color");
        m_springLbl.Text = I18n.Tr("Spring color");
        m_smoothLbl.Text = I18n.Tr("Corner smooth color");
        m_decorationLbl.Text = I18n.Tr("Decoration color");
        m_sizeCodeLbl.Text = I18n.Tr("Size codes color");
        m_gradeCenterLbl.Text = I18n.Tr("Grading center");
        m_averageLbl.Text = I18n.Tr("Average curve color");
        m_printboxLbl.Text = I18n.Tr("Printbox color");
        m_layeringBackLbl.Text = I18n.Tr("Layering back color");
        m_sampleSizeLbl.Text = I18n.Tr("Sample size row color");
        m_allowanceLbl.Text = I18n.Tr("Allowance color");

        m_exportBtn.Text = I18n.Tr("Export...");
        m_importBtn.Text = I18n.Tr("Import...");
        m_resetBtn.Text = I18n.Tr("Reset");

        m_tabControl.Pages[2].Text = I18n.Tr("Other options");
        m_backupBox.Text = I18n.Tr("Autosave options");
        m_backupIntervalLbl.Text = I18n.Tr("Save interval in minutes (0 = disabled)");
        m_maxBackupsLbl.Text = I18n.Tr("Maximum backups to keep");
        m_maxBackupSizeLbl.Text = I18n.Tr("Maximum total occupied size (in GB)");

        m_cutExportBox.Text = I18n.Tr("Cut export");
        m_showGradeGroupRangeInPrintBoxChk.Text = I18n.Tr("Show grade group range in printbox");
        m_resetCutExportSettingsBtn.Text = I18n.Tr("Reset");
        m_resetCutExportSettingsLbl.Text = I18n.Tr("Reset cut export settings to default");
    }

    /// <summary>
    /// Loads the four marker preview bitmaps by resource name into the image views created in
    /// InitializeComponent.
    /// </summary>
    private void FillIcons()
    {
        m_markerImage1.Image = UXUtils.GetEtoBitmap("ic_marker_type1_24", false);
        m_markerImage2.Image = UXUtils.GetEtoBitmap("ic_marker_type2_24", false);
        m_markerImage3.Image = UXUtils.GetEtoBitmap("ic_marker_type3_24", false);
        m_markerImage4.Image = UXUtils.GetEtoBitmap("ic_marker_type4_24", false);
    }
    
    /// <summary>
    /// Builds the size-code list, binds it to the drop-down and shows the first code's values in
    /// the steppers.
    /// </summary>
    private void FillSizeCodeCombo()
    {
        foreach (char c in SizeCodeNode.GetSizeCodeChar())
        {
            // Each entry starts from the data stored under the character's own string as key, the
            // same key OnSizeCodeValueChanged later writes to.
            m_sizeCodeDataStore.Add(new SizeCodeModel(c, NodeSettings.GetSizeCodeData(c.ToString())));
        }

        m_codeDropDown.DataStore = m_sizeCodeDataStore;
        // Items display their Code as a string; the reverse conversion uses char.Parse, which
        // accepts only a one-character string.
        m_codeDropDown.ItemTextBinding = Binding.Property<SizeCodeModel, char>(c => c.Code).Convert(c => c.ToString(), s => char.Parse(s));
        // Needs at least one size-code character, since index 0 of the list is also read on the
        // following lines.
        m_codeDropDown.SelectedIndex = 0;

        // Update values but make them not pop up a warning
        m_inhibitSizeCodeAlert = true;
        m_sizeCodeHeightStepper.Value = m_sizeCodeDataStore[0].Data.Height;
        m_sizeCodeWidthStepper.Value = m_sizeCodeDataStore[0].Data.Width;
        m_sizeCodeGapStepper.Value = m_sizeCodeDataStore[0].Data.Gap;
        m_sizeCodeSmoothStepper.Value = m_sizeCodeDataStore[0].Data.SmoothRadius;
        m_inhibitSizeCodeAlert = false;
    }

    /// <summary>
    /// Write new settings values
    /// </summary>
    public void WriteBack()
    {
        // Set when any color setting changes, so that the color command runs once at the end
        // instead of once per color.
        bool redrawRequired = false;

        // Marker highlight depends on the marker type, so using this update function instead
        Action _updateMarkerGeomentFunc = () =>
        {
            // Re-evaluates every active marker node in the active document so the new style or
            // highlight takes effect. It stops at the first node that fails, after logging.
            foreach (PatternNode node in NodeRegistry.GetAllActive<MarkerNode>(RhinoDoc.ActiveDoc))
            {
                if (!node.EvaluateNode(""))
                {
                    Logger.Error("Cannot evaluate some marker with new style");
                    return;
                }
            }
        };

        // Check RadioButton state
        if (m_markerRadio1.Checked == true)
        {
            // The marker type is written only when one of the four radios is checked; with none
            // checked the stored type is left as it is.
            UpdateSettingAndRefreshUI(NodeSettings.MarkerType, NodeSettings.MarkerTypeKey, 1, _updateMarkerGeomentFunc);
        }
        else if (m_markerRadio2.Checked == true)
        {
            UpdateSettingAndRefreshUI(NodeSettings.MarkerType, NodeSettings.MarkerTypeKey, 2, _updateMarkerGeomentFunc);
        }
        else if (m_markerRadio3.Checked == true)
        {
            UpdateSettingAndRefreshUI(NodeSettings.MarkerType, NodeSettings.MarkerTypeKey, 3, _updateMarkerGeomentFunc);
        }
        else if (m_markerRadio4.Checked == true)
        {
            UpdateSettingAndRefreshUI(NodeSettings.MarkerType, NodeSettings.MarkerTypeKey, 4, _updateMarkerGeomentFunc);
        }

        Action _graphicUpdateFunc = () =>
        {
            RhinoDoc.ActiveDoc.Views.Redraw();
        };
        
        // Thickness changes only need a viewport redraw, which runs only when the value actually
        // differs.
        UpdateSettingAndRefreshUI(NodeSettings.ChainThickness, NodeSettings.ChainThicknessKey, (int)m_borderThicknessStepper.Value, _graphicUpdateFunc);

        // No refresh action, so the new value is just stored.
        UpdateSettingAndRefreshUI(NodeSettings.MinAssesmentEfficency, NodeSettings.MinAssesmentEfficencyKey, (int)m_minAssessEfficiencyStepper.Value);
        
        // Only relays out the part panel if one exists for the active document.
        UpdateSettingAndRefreshUI(NodeSettings.PartIconSize, NodeSettings.PartIconSizeKey, (int)m_partIconSizeStepper.Value, () =>
        {
            PartPanelEto panel = Panels.GetPanel<PartPanelEto>(RhinoDoc.ActiveDoc);
            panel?.UpdateLayout();
        });

        UpdateSettingAndRefreshUI(NodeSettings.AutoBackupInterval, NodeSettings.AutoBackupIntervalKey, (int)m_backupIntervalStepper.Value);
        UpdateSettingAndRefreshUI(NodeSettings.AutoBackupMaxSaved, NodeSettings.AutoBackupMaxSavedKey, (int)m_maxBackupsStepper.Value);
        // Passed as double, so UpdateSettingAndRefreshUI takes its double branch and the
        // fractional gigabytes are kept.
        UpdateSettingAndRefreshUI(NodeSettings.AutoBackupMaxStorage, NodeSettings.AutoBackupMaxStorageKey, m_maxBackupSizeStepper.Value);

        // The current style is cast to int so that both arguments share type int with the selected
        // index, which is what gets stored.
        UpdateSettingAndRefreshUI((int)NodeSettings.EditCurveStyle, NodeSettings.EditCurveStyleKey, m_editStyleDropDown.SelectedIndex);
        UpdateSettingAndRefreshUI((int)NodeSettings.GhostCurveStyle, NodeSettings.GhostCurveStyleKey, m_ghostCurveStyleDropDown.SelectedIndex);

        UpdateSettingAndRefreshUI(NodeSettings.ZoomOnMaster, NodeSettings.ZoomOnMasterKey, m_zoomOnMasterChk.Checked == true ? 1 : 0);
        UpdateSettingAndRefreshUI(NodeSettings.HighlightLineMarkers, NodeSettings.HighlightLineMarkersKey, m_highlightMarkersChk.Checked == true ? 1 : 0, _updateMarkerGeomentFunc);
        // Bool settings are turned into 1 or 0 so they compare with and are stored as the check
        // box's int value.
        UpdateSettingAndRefreshUI(NodeSettings.ConfirmPartDeletion ? 1 : 0, NodeSettings.ConfirmPartDeletionKey, m_confirmDeletePartChk.Checked == true ? 1 : 0);
        UpdateSettingAndRefreshUI(NodeSettings.ConfirmObjectInPartDeletion ? 1 : 0, NodeSettings.ConfirmObjectInPartDeletionKey, m_confirmDeleteObjectInPartChk.Checked == true ? 1 : 0);
        UpdateSettingAndRefreshUI(NodeSettings.UsePartialViews ? 1 : 0, NodeSettings.UsePartialViewsKey, m_usePartialViewsChk.Checked == true ? 1 : 0);
        UpdateSettingAndRefreshUI(NodeSettings.NotifyBrokenChains ? 1 : 0, NodeSettings.NotifyBrokenChainsKey, m_notifyBrokenChainsBeforeGradingChk.Checked == true ? 1 : 0);
        UpdateSettingAndRefreshUI(NodeSettings.PerfomAssessment ? 1 : 0, NodeSettings.PerformAssessmentKey, m_assessPartsAutomaticallyChk.Checked == true ? 1 : 0);

        // An indeterminate check box state (null) is treated as checked here.
        UpdateSettingAndRefreshUI(NodeSettings.ShowGradeGroupRangeInPrintBox ? 1 : 0, NodeSettings.ShowGradeGroupRangeInPrintBoxKey, (m_showGradeGroupRangeInPrintBoxChk.Checked ?? true) ? 1 : 0);

        // Runs the default-colors command by its English name with an underscore prefix and echo
        // turned off.
        Action _colorUpdateFunc = () =>
        {
            Rhino.RhinoApp.RunScript("_" + AssignDefaultColorsCmd.Instance.EnglishName, false);
        };

        // Check if any colors changed
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.ConstructionLineColor, NodeSettings.ConstructionLineKey, m_constructionColorPicker.SelectedColor.ToSystemDrawing());
        // The non-short-circuit | makes every remaining color still get compared and stored after
        // the first change is found.
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.NotchColor, NodeSettings.NotchKey, m_notchColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.PreviewColor, NodeSettings.PreviewKey, m_previewColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.BoundaryColor, NodeSettings.BoundaryKey, m_boundaryColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.MirrorColor, NodeSettings.MirrorKey, m_mirrorColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.ChainColor, NodeSettings.ChainKey, m_chainColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.ChainBuildArrowColor, NodeSettings.ChainBuildArrowKey, m_chainBuildArrowsColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.MarginColor, NodeSettings.MarginKey, m_marginColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.GimpColor, NodeSettings.GimpKey, m_gimpColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.StabColor, NodeSettings.StabKey, m_stabColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.ConstrainedColor, NodeSettings.ConstrainedKey, m_constraintColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.MarkerColor, NodeSettings.MarkerKey, m_markerColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.TransformColor, NodeSettings.TransformKey, m_transformColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.SpringColor, NodeSettings.SpringKey, m_springColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.SmoothColor, NodeSettings.SmoothKey, m_smoothColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.DecorationColor, NodeSettings.DecorationKey, m_decorationColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.SizeCodeColor, NodeSettings.SizeCodeColorKey, m_sizeCodeColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.GradingCenterColor, NodeSettings.GradingCenterColorKey, m_gradeCenterColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.AverageCurveColor, NodeSettings.AverageCurveColorKey, m_averageColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.PrintBoxColor, NodeSettings.PrintBoxColorKey, m_printboxColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.LayeringBackColor, NodeSettings.LayeringBackColorKey, m_layeringBackColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.SampleSizeRowColor, NodeSettings.SampleSizeRowColorKey, m_sampleSizeColorPicker.SelectedColor.ToSystemDrawing());
        redrawRequired = redrawRequired | UpdateSettingAndRefreshUI(NodeSettings.AllowanceColor, NodeSettings.AllowanceColorKey, m_allowanceColorPicker.SelectedColor.ToSystemDrawing());

        // Only after all colors are stored, so the command sees the new values.
        if (redrawRequired)
        {
            _colorUpdateFunc();
        }
    }

    /// <summary>
    /// Stores newValue under key when it differs from the current setting, then runs the refresh
    /// action. Returns whether the setting changed. Colours are compared by their ARGB value only.
    /// </summary>
    private bool UpdateSettingAndRefreshUI<T>(T current, string key, T newValue, Action refresh = null)
    {
        // Compares by ToArgb for colors because System.Drawing.Color equality also looks at how a
        // color was created. For example, Color.Red and Color.FromArgb(255, 255, 0, 0) are unequal
        // by Equals but share the same ARGB, so no write happens. Other types use the default
        // equality comparer.
        if (current is System.Drawing.Color oldColor && newValue is System.Drawing.Color newColor
            ? oldColor.ToArgb() == newColor.ToArgb()
            : EqualityComparer<T>.Default.Equals(current, newValue))
            return false;

        // The stored form is chosen by the runtime type of newValue. A type not listed stores
        // nothing, yet the refresh still runs and the method still returns true.
        switch (newValue)
        {
            case int number: NodeSettings.SetNumber(key, number); break;
            case double number: NodeSettings.SetNumber(key, number); break;
            case System.Drawing.Color color: NodeSettings.SetColor(key, color); break;
            // The key for size codes is the code character itself, as passed by
            // OnSizeCodeValueChanged.
            case SizeCodeNode.SizeCodeCharData data: NodeSettings.SetSizeCode(key, data); break;
        }
        // Runs only after the new value is stored, so the refresh sees the updated setting.
        refresh?.Invoke();
        return true;
    }

    // Restore options
    void RestoreSettings()
    {
        // Line colors
        m_constructionColorPicker.SelectedColor = NodeSettings.ConstructionLineColor.ToEto();
        // Loads every color picker from its stored color, overwriting the initial color given at
        // construction.
        m_notchColorPicker.SelectedColor = NodeSettings.NotchColor.ToEto();
        m_previewColorPicker.SelectedColor = NodeSettings.PreviewColor.ToEto();
        m_boundaryColorPicker.SelectedColor = NodeSettings.BoundaryColor.ToEto();
        m_mirrorColorPicker.SelectedColor = NodeSettings.MirrorColor.ToEto();
        m_chainColorPicker.SelectedColor = NodeSettings.ChainColor.ToEto();
        m_chainBuildArrowsColorPicker.SelectedColor = NodeSettings.ChainBuildArrowColor.ToEto();
        m_marginColorPicker.SelectedColor = NodeSettings.MarginColor.ToEto();
        m_gimpColorPicker.SelectedColor = NodeSettings.GimpColor.ToEto();
        m_stabColorPicker.SelectedColor = NodeSettings.StabColor.ToEto();
        m_constraintColorPicker.SelectedColor = NodeSettings.ConstrainedColor.ToEto();
        m_markerColorPicker.SelectedColor = NodeSettings.MarkerColor.ToEto();
        m_transformColorPicker.SelectedColor = NodeSettings.TransformColor.ToEto();
        m_springColorPicker.SelectedColor = NodeSettings.SpringColor.ToEto();
        m_smoothColorPicker.SelectedColor = NodeSettings.SmoothColor.ToEto();
        m_decorationColorPicker.SelectedColor = NodeSettings.DecorationColor.ToEto();
        m_sizeCodeColorPicker.SelectedColor = NodeSettings.SizeCodeColor.ToEto();
        m_gradeCenterColorPicker.SelectedColor = NodeSettings.GradingCenterColor.ToEto();
        m_averageColorPicker.SelectedColor = NodeSettings.AverageCurveColor.ToEto();
        m_printboxColorPicker.SelectedColor = NodeSettings.PrintBoxColor.ToEto();
        m_layeringBackColorPicker.SelectedColor = NodeSettings.LayeringBackColor.ToEto();
        m_sampleSizeColorPicker.SelectedColor = NodeSettings.SampleSizeRowColor.ToEto();
        m_allowanceColorPicker.SelectedColor = NodeSettings.AllowanceColor.ToEto();

        // Marker style
        switch (NodeSettings.MarkerType)
        {
            // A stored type outside 1 to 4 leaves all four radios as they were.
            case 1:
                m_markerRadio1.Checked = true;
                break;
            case 2:
                m_markerRadio2.Checked = true;
                break;
            case 3:
                m_markerRadio3.Checked = true;
                break;
            case 4:
                m_markerRadio4.Checked = true;
                break;
        }

        // Edit curve style
        m_editStyleDropDown.SelectedIndex = (int)NodeSettings.EditCurveStyle;
        // The stored enum values are used directly as list indexes into the item arrays above.
        m_ghostCurveStyleDropDown.SelectedIndex = (int)NodeSettings.GhostCurveStyle;
        
        // Border thickness
        m_borderThicknessStepper.Value = (double)NodeSettings.ChainThickness;
        
        // Part icon size
        if (NodeSettings.PartIconSize <= m_partIconSizeStepper.MaxValue)
            m_partIconSizeStepper.Value = (double)NodeSettings.PartIconSize;
        else
            m_partIconSizeStepper.Value = (double)m_partIconSizeStepper.MaxValue;

        // Read back as int settings and converted to the steppers' double values.
        m_minAssessEfficiencyStepper.Value = (double)NodeSettings.MinAssesmentEfficency;

        // Auto save
        m_backupIntervalStepper.Value = (double)NodeSettings.AutoBackupInterval;
        m_maxBackupsStepper.Value = (double)NodeSettings.AutoBackupMaxSaved;
        // Already a double, so no cast is needed here.
        m_maxBackupSizeStepper.Value = NodeSettings.AutoBackupMaxStorage;

        // Toolbar settings
        m_defaultToolbarChk.Checked = NodeSettings.ToggleDefaultToolbar == 1;
        // Only the exact value 1 checks these boxes, while the two following flags accept any
        // positive value.
        m_pluginToolbarChk.Checked = NodeSettings.TogglePluginToolbar == 1;

        m_zoomOnMasterChk.Checked = NodeSettings.ZoomOnMaster > 0;
        m_highlightMarkersChk.Checked = NodeSettings.HighlightLineMarkers > 0;
        m_confirmDeletePartChk.Checked = NodeSettings.ConfirmPartDeletion;
        m_confirmDeleteObjectInPartChk.Checked = NodeSettings.ConfirmObjectInPartDeletion;
        m_usePartialViewsChk.Checked = NodeSettings.UsePartialViews;
        m_notifyBrokenChainsBeforeGradingChk.Checked = NodeSettings.NotifyBrokenChains;
        m_assessPartsAutomaticallyChk.Checked = NodeSettings.PerfomAssessment;

        // Bool settings map straight onto the check boxes.
        m_showGradeGroupRangeInPrintBoxChk.Checked = NodeSettings.ShowGradeGroupRangeInPrintBox;
    }

    /// <summary>
    /// Asks for confirmation, restores every setting to default through NodeSettings and reloads
    /// all controls, discarding edits that were not yet written back.
    /// </summary>
    private void OnReset(object sender, EventArgs evt)
    {
        var result = MessageBox.Show(I18n.Tr("Are you sure you want to reset all settings?"), I18n.Tr("Restore default"), 
            MessageBoxButtons.YesNo, MessageBoxType.Information);
        if (result != DialogResult.Yes)
            return;

        // The second argument is passed as true along with the plugin's settings object; the
        // controls are only reloaded afterwards.
        NodeSettings.Restore(FenreRio.Instance.Settings, true);
        RestoreSettings();
    }

    /// <summary>
    /// Saves the stored settings to a .jps file. Control values not yet committed by WriteBack are
    /// not part of the export.
    /// </summary>
    private void OnExport(object sender, EventArgs evt)
    {
        // The using block disposes the dialog after the file is written or the dialog is
        // cancelled.
        using (Eto.Forms.SaveFileDialog dlg = new Eto.Forms.SaveFileDialog())
        {
            dlg.Title = I18n.Tr("Export settings");
            dlg.Filters.Add(new FileFilter("Zalmedex system settings", ".jps"));

            if (dlg.ShowDialog(this) == DialogResult.Ok)
            {
                NodeSettings.StoreToFile(dlg.FileName);
            }
        }
    }

    /// <summary>
    /// Loads settings from a chosen file into NodeSettings, then shows them in the controls.
    /// </summary>
    private void OnImport(object sender, EventArgs evt)
    {
        Rhino.UI.OpenFileDialog fileDlg = new Rhino.UI.OpenFileDialog
        {
            Title = I18n.Tr("import settings"),
            Filter = I18n.Tr("Settings Files (*.jps)") + "|*jps"
        };

        // Nothing changes when the dialog is cancelled.
        if (fileDlg.ShowOpenDialog())
        {
            NodeSettings.RestoreFromFile(fileDlg.FileName);
            RestoreSettings();
        }
    }

    /// <summary>
    /// Shows the stored data of the newly selected code in the four steppers.
    /// </summary>
    void OnChangeCodeIndex(object sender, EventArgs evt)
    {
        int selectedIndex = m_codeDropDown.SelectedIndex;
        var selectedData = m_sizeCodeDataStore[selectedIndex].Data;

        // Update values but make them not pop up a warning
        m_inhibitSizeCodeAlert = true;
        m_sizeCodeHeightStepper.Value = selectedData.Height;
        m_sizeCodeWidthStepper.Value = selectedData.Width;
        m_sizeCodeGapStepper.Value = selectedData.Gap;
        m_sizeCodeSmoothStepper.Value = selectedData.SmoothRadius;
        m_inhibitSizeCodeAlert = false;
    }

    /// <summary>
    /// Validates the four stepper values for the selected code and, unless filling is in progress,
    /// stores them under that code.
    /// </summary>
    void OnSizeCodeValueChanged(object sender, EventArgs evt)
    {
        var currentModel = m_sizeCodeDataStore[m_codeDropDown.SelectedIndex];
        char currentCode = currentModel.Code;

        // Gap max value is different between E/e and S/s
        double maxGapWithCurrentHeight = m_sizeCodeGapStepper.Value;
        if (currentCode == 'S' || currentCode == 's')
        {
            maxGapWithCurrentHeight = Math.Min(m_sizeCodeGapStepper.Value, m_sizeCodeHeightStepper.Value);
        }
        
        if (m_sizeCodeSmoothStepper.Value > maxGapWithCurrentHeight)
        {
            if (!m_inhibitSizeCodeAlert)
                MessageBox.Show(I18n.Tr("Smooth radius must be less than gap value (and height for squared shapes)"), I18n.Tr("Invalid geometry data"), MessageBoxButtons.OK, MessageBoxType.Warning);
            // Returns without storing, whether or not the warning was shown.
            return;
        }

        var newData = new SizeCodeNode.SizeCodeCharData
        {
            Height = m_sizeCodeHeightStepper.Value,
            Width = m_sizeCodeWidthStepper.Value,
            Gap = m_sizeCodeGapStepper.Value,
            SmoothRadius = m_sizeCodeSmoothStepper.Value
        };
        
        // Values set while the flag is up are only displayed, never stored.
        if (!m_inhibitSizeCodeAlert)
        {
            Action _updateCurveGeomentFunc = () =>
            {
                // Redraws every active size-code node in the active document; it stops at the
                // first node that fails, after logging.
                foreach (SizeCodeNode node in NodeRegistry.GetAllActive<SizeCodeNode>(RhinoDoc.ActiveDoc))
                {
                    if (!node.EvaluateNode(""))
                    {
                        Logger.Error("Cannot draw some size code with new size");
                        return;
                    }
                }
            };

            // The write and the redraw happen only when the new data differs from the model's
            // current data.
            UpdateSettingAndRefreshUI(currentModel.Data, currentCode.ToString(), newData, _updateCurveGeomentFunc);
            // Keeps the model in step with what was stored, so the next comparison and the next
            // reselection of this code use the new data.
            currentModel.Data = newData;
        }
    }

    /// <summary>
    /// After an OK or Cancel prompt, deletes the cut-export configuration file in the user folder
    /// and reloads the export configurations.
    /// </summary>
    private void OnResetCutExportSettings(object sender, EventArgs e)
    {
        DialogResult responseType = MessageBox.Show(
            I18n.Tr("All cut export custom settings will be lost. Are you sure you want to reset the cut export configurations to default?"),
            I18n.Tr("Confirm reset"), MessageBoxButtons.OKCancel, MessageBoxType.Warning);

        if (responseType == DialogResult.Ok)
        {
            // The path is looked up by file name in the user folder; the two out values are
            // discarded.
            var settingFile = Utility.AcquireFileFromUserFolder("cutexport.cfg", out var _, out var _);
            System.IO.File.Delete(settingFile);

            // Asks for the same file again after the deletion, before the configurations are
            // reloaded.
            settingFile = Utility.AcquireFileFromUserFolder("cutexport.cfg", out var _, out var _);

            // force reload of confs from the default
            IxdeTo.PostProcess.ExportConfManager.ReloadConfigs();
        }
    }

    /// <summary>
    /// Keeps the four radios mutually exclusive: the sender ends up checked and all the others
    /// unchecked.
    /// </summary>
    private void OnMarkerRadioChecked(object sender, EventArgs e)
    {
        // The assignments below raise CheckedChanged on the other radios; this early return stops
        // those nested calls.
        if (m_inhibitEvents)
            return;

        m_inhibitEvents = true;

        // Each radio is checked only if it is the sender.
        m_markerRadio1.Checked = m_markerRadio1 == sender;
        m_markerRadio2.Checked = m_markerRadio2 == sender;
        m_markerRadio3.Checked = m_markerRadio3 == sender;
        m_markerRadio4.Checked = m_markerRadio4 == sender;

        m_inhibitEvents = false;
    }

    /// <summary>
    /// Lets a click on a marker image select its radio; setting Checked then goes through
    /// OnMarkerRadioChecked, which clears the other three.
    /// </summary>
    private void OnMarkerImageMouseUp(object sender, MouseEventArgs e)
    {
        if (sender == m_markerImage1)
            m_markerRadio1.Checked = true;
        else if (sender == m_markerImage2)
            m_markerRadio2.Checked = true;
        else if (sender == m_markerImage3)
            m_markerRadio3.Checked = true;
        else if (sender == m_markerImage4)
            m_markerRadio4.Checked = true;
    }

    #region UI Formatting
    /// <summary>
    /// Builds every control and layout with English default texts, which LocalizeForm later
    /// replaces. The stepper ranges are set here: border 0 to 100 px, part icon 25 to 256 px,
    /// assessment efficiency -1 to 100 %, size-code values 0 to 100, autosave interval 0 to 1000
    /// minutes, backups 0 to 100 and backup size 0 to 100 GB. Color pickers get the window and
    /// stored colors available at this point, and RestoreSettings sets them again afterwards. The
    /// tab pages are added in the order entities, lines, other, and the bottom row places reset on
    /// the left and import and export on the right.
    /// </summary>
    private void InitializeComponent()
    {
        this.Padding = 8;

        m_tabPageEntities = new TabPage() { Text = "Entities options" };
        m_tabPageLines = new TabPage() { Text = "Line options" };
        m_tabPageOther = new TabPage() { Text = "Other options" };

        m_markerBox = new GroupBox() { Text = "Marker geometry style" };

        m_markerRadio1 = new RadioButton();
        m_markerRadio2 = new RadioButton();
        m_markerRadio3 = new RadioButton();
        m_markerRadio4 = new RadioButton();

        m_markerImage1 = new ImageView() { Width = k_markerImgSize, Height = k_markerImgSize };
        m_markerImage2 = new ImageView() { Width = k_markerImgSize, Height = k_markerImgSize };
        m_markerImage3 = new ImageView() { Width = k_markerImgSize, Height = k_markerImgSize };
        m_markerImage4 = new ImageView() { Width = k_markerImgSize, Height = k_markerImgSize };

        m_highlightMarkersChk = new CheckBox() { Text = "Highlight Zero-height markers" };

        m_markerBox.Content = new TableLayout()
        {
            Padding = new Padding(k_padding), 
            Spacing = k_spacing, 
            Rows =
            {
                new TableLayout
                {
                    Rows =
                    {
                        new TableRow
                        {
                            Cells =
                            {
                                new StackLayout
                                {
                                    Orientation = Orientation.Horizontal, Spacing = k_padding, Padding = k_halfPadding, VerticalContentAlignment = VerticalAlignment.Center,
                                    Items = { m_markerRadio1, m_markerImage1 }
                                },
                                new StackLayout
                                {
                                    Orientation = Orientation.Horizontal, Spacing = k_padding, Padding = k_halfPadding, VerticalContentAlignment = VerticalAlignment.Center,
                                    Items = { m_markerRadio2, m_markerImage2 }
                                },
                                new StackLayout
                                {
                                    Orientation = Orientation.Horizontal, Spacing = k_padding, Padding = k_halfPadding, VerticalContentAlignment = VerticalAlignment.Center,
                                    Items = { m_markerRadio3, m_markerImage3 }
                                },
                                new StackLayout
                                {
                                    Orientation = Orientation.Horizontal, Spacing = k_padding, Padding = k_halfPadding, VerticalContentAlignment = VerticalAlignment.Center,
                                    Items = { m_markerRadio4, m_markerImage4 }
                                }
                            }
                        }
                    }
                },
                m_highlightMarkersChk
            }
        };

        m_borderThicknessStepper = new NumericUpDownWithUnitParsing(true) { Increment = 1, MinValue = 0, MaxValue= 100, Suffix = " px" };

        m_borderThicknessLbl = new Label() { Text = "Border thickness", VerticalAlignment = VerticalAlignment.Center };

        m_partIconSizeStepper = new NumericUpDownWithUnitParsing(true) { Increment = 1, MinValue = 25, MaxValue = 256, Suffix = " px" };

        m_partIconSizeLbl = new Label() { Text = "Part icon size", VerticalAlignment = VerticalAlignment.Center };

        m_minAssessEfficiencyStepper = new NumericUpDownWithUnitParsing(true) { Increment = 1, MinValue = -1, MaxValue = 100, Suffix = " %" };
        
        m_minAssessEfficiencyLbl = new Label() { Text = "Minimum assessment efficiency", VerticalAlignment = VerticalAlignment.Center };
        m_zoomOnMasterChk = new CheckBox() { Text = "Zoom to part extentwhen hiding master" };
        m_confirmDeletePartChk = new CheckBox() { Text = "Confirm part deletion" };
        m_confirmDeleteObjectInPartChk = new CheckBox() { Text = "Confirm objects in part deletion" };
        m_usePartialViewsChk = new CheckBox() { Text = "Use partial views" };
        m_notifyBrokenChainsBeforeGradingChk = new CheckBox() { Text = "Notify broken chains/boundaries before grading" };
        m_assessPartsAutomaticallyChk = new CheckBox() { Text = "Assess automatically parts" };

        m_otherBox = new GroupBox() { Text = "Other options" };
        m_otherBox.Content = new TableLayout()
        {
            Spacing = k_spacing,
            Padding = k_padding,
            Rows =
            {
                new TableLayout
                {
                    Spacing = k_spacing,
                    Rows =
                    {
                        GenerateStackPairRow(m_borderThicknessStepper, m_borderThicknessLbl, m_partIconSizeStepper, m_partIconSizeLbl),
                        new TableRow
                        {
                            Cells =
                            {
                                 new StackLayout
                                        {
                                            Padding = k_halfPadding,
                                            Orientation = Orientation.Horizontal,
                                            Spacing = k_padding,
                                            VerticalContentAlignment = VerticalAlignment.Center,
                                            Items = {m_minAssessEfficiencyStepper, m_minAssessEfficiencyLbl}
                                        }
                            }
                        }
                    }
                },
                new TableLayout
                {
                    Spacing = k_spacing,
                    Padding = k_padding,
                    Rows =
                    {
                        m_zoomOnMasterChk,
                        m_confirmDeletePartChk,
                        m_confirmDeleteObjectInPartChk,
                        m_usePartialViewsChk,
                        m_notifyBrokenChainsBeforeGradingChk,
                        m_assessPartsAutomaticallyChk
                    }
                }
            }
        };

        m_codeDropDown = new DropDown() { Width = 80 };
        m_codeLbl = new Label() { Text = "Code" };
        m_sizeCodeWidthStepper = new NumericUpDownWithUnitParsing(true) { Increment = 0.3, MinValue = 0, MaxValue = 100, DecimalPlaces = 2 };

        m_sizeCodeWidthLbl = new Label() { Text = "Size code width", VerticalAlignment = VerticalAlignment.Center };
        m_sizeCodeHeightStepper = new NumericUpDownWithUnitParsing(true) { Increment = 0.3, MinValue = 0, MaxValue = 100, DecimalPlaces = 2 };

        m_sizeCodeHeightLbl = new Label() { Text = "Size code height", VerticalAlignment = VerticalAlignment.Center };
        m_sizeCodeGapStepper = new NumericUpDownWithUnitParsing(true) { Increment = 0.1, MinValue = 0, MaxValue = 100, DecimalPlaces = 2 };

        m_sizeCodeGapLbl = new Label() { Text = "Size code gap width", VerticalAlignment = VerticalAlignment.Center };
        m_sizeCodeSmoothStepper = new NumericUpDownWithUnitParsing(true) { Increment = 0.1, MinValue = 0, MaxValue = 100, DecimalPlaces = 2 };

        m_sizeCodeSmoothLbl = new Label() { Text = "Smooth radius", VerticalAlignment = VerticalAlignment.Center };

        m_sizeCodeBox = new GroupBox() { Text = "Size code settings" };
        m_sizeCodeBox.Content = new TableLayout()
        {
            Spacing = k_spacing,
            Padding = k_padding,
            Rows =
            {
                new TableRow
                {
                    Cells =
                    {
                        new StackLayout
                        {
                            Padding = k_halfPadding,
                            Orientation = Orientation.Horizontal,
                            Spacing = k_padding,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            Items = {m_codeDropDown, m_codeLbl}
                        }
                    }
                },
                GenerateStackPairRow(m_sizeCodeWidthStepper, m_sizeCodeWidthLbl, m_sizeCodeHeightStepper, m_sizeCodeHeightLbl),
                GenerateStackPairRow(m_sizeCodeGapStepper, m_sizeCodeGapLbl, m_sizeCodeSmoothStepper, m_sizeCodeSmoothLbl)
            }
        };

        m_defaultToolbarChk = new CheckBox() { Text = "Show Rhino" };
        m_pluginToolbarChk = new CheckBox() { Text = "Show Zalmedex" };
        m_applyToolbarBtn = new Button { Text = "Apply" };

        m_toolbarBox = new GroupBox() { Text = "Toolbar settings" };
        m_toolbarBox.Content = new TableLayout
        {
            Spacing = k_spacing,
            Padding = k_padding,
            Rows =
            {
                new TableRow { Cells = { m_defaultToolbarChk, null, null } },
                new TableRow { Cells = { m_pluginToolbarChk, null, m_applyToolbarBtn } }
            }
        };

        m_tabPageEntities.Content = new TableLayout
        {
            Spacing = k_spacing,
            Padding = k_padding,
            Rows =
            {
                m_markerBox,
                m_otherBox,
                m_sizeCodeBox,
                m_toolbarBox
            }
        };

        m_boundaryColorPicker = new CustomColorPicker(this.ParentWindow,  NodeSettings.BoundaryColor.ToEto()) { Width = k_customColorPickerWidth };
        m_boundaryLbl = new Label() { Text = "Boundary color", VerticalAlignment = VerticalAlignment.Center };
        m_notchColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.NotchColor.ToEto()) { Width = k_customColorPickerWidth };
        m_notchLbl = new Label() { Text = "Notch corlor", VerticalAlignment = VerticalAlignment.Center };
        m_previewColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.PreviewColor.ToEto()) { Width = k_customColorPickerWidth };
        m_previewLbl = new Label() { Text = "Preview color", VerticalAlignment = VerticalAlignment.Center };
        m_marginColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.MarginColor.ToEto()) { Width = k_customColorPickerWidth };
        m_marginLbl = new Label() { Text = "Margin color", VerticalAlignment = VerticalAlignment.Center };
        m_stabColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.StabColor.ToEto()) { Width = k_customColorPickerWidth };
        m_stabLbl = new Label() { Text = "Stab color", VerticalAlignment = VerticalAlignment.Center };
        m_markerColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.MarkerColor.ToEto()) { Width = k_customColorPickerWidth };
        m_markerLbl = new Label() { Text = "Marker color", VerticalAlignment = VerticalAlignment.Center };
        m_springColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.SpringColor.ToEto()) { Width = k_customColorPickerWidth };
        m_springLbl = new Label() { Text = "Spring color", VerticalAlignment = VerticalAlignment.Center };
        m_decorationColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.DecorationColor.ToEto()) { Width = k_customColorPickerWidth };
        m_decorationLbl = new Label() { Text = "Decoration color", VerticalAlignment = VerticalAlignment.Center };
        m_sizeCodeColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.SizeCodeColor.ToEto()) { Width = k_customColorPickerWidth };
        m_sizeCodeLbl = new Label() { Text = "Size code color", VerticalAlignment = VerticalAlignment.Center };
        m_printboxColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.PrintBoxColor.ToEto()) { Width = k_customColorPickerWidth };
        m_printboxLbl = new Label() { Text = "Printbox color", VerticalAlignment = VerticalAlignment.Center };
        m_sampleSizeColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.SampleSizeRowColor.ToEto()) { Width = k_customColorPickerWidth };
        m_sampleSizeLbl = new Label() { Text = "Sample size color", VerticalAlignment = VerticalAlignment.Center };
        m_constructionColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.ConstrainedColor.ToEto()) { Width = k_customColorPickerWidth };
        m_constructionLbl = new Label() { Text = "Construction color", VerticalAlignment = VerticalAlignment.Center };
        m_mirrorColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.MirrorColor.ToEto()) { Width = k_customColorPickerWidth };
        m_mirrorLbl = new Label() { Text = "Mirror color", VerticalAlignment = VerticalAlignment.Center };
        m_chainColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.ChainColor.ToEto()) { Width = k_customColorPickerWidth };
        m_chainLbl = new Label() { Text = "Chain color", VerticalAlignment = VerticalAlignment.Center };
        m_chainBuildArrowsColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.ChainBuildArrowColor.ToEto()) { Width = k_customColorPickerWidth };
        m_chainBuildArrowsLbl = new Label() { Text = "Chain build arrow color", VerticalAlignment = VerticalAlignment.Center };
        m_gimpColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.GimpColor.ToEto()) { Width = k_customColorPickerWidth };
        m_gimpLbl = new Label() { Text = "Gimp curves color", VerticalAlignment = VerticalAlignment.Center };
        m_constraintColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.ConstrainedColor.ToEto()) { Width = k_customColorPickerWidth };
        m_constraintLbl = new Label() { Text = "Constraint color", VerticalAlignment = VerticalAlignment.Center };
        m_transformColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.TransformColor.ToEto()) { Width = k_customColorPickerWidth };
        m_transformLbl = new Label() { Text = "Transform color", VerticalAlignment = VerticalAlignment.Center };
        m_smoothColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.SmoothColor.ToEto()) { Width = k_customColorPickerWidth };
        m_smoothLbl = new Label() { Text = "Corner smooth color", VerticalAlignment = VerticalAlignment.Center };
        m_gradeCenterColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.GradingCenterColor.ToEto()) { Width = k_customColorPickerWidth };
        m_gradeCenterLbl = new Label() { Text = "Grade center color", VerticalAlignment = VerticalAlignment.Center };
        m_averageColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.AverageCurveColor.ToEto()) { Width = k_customColorPickerWidth };
        m_averageLbl = new Label() { Text = "Average curves color", VerticalAlignment = VerticalAlignment.Center };
        m_layeringBackColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.LayeringBackColor.ToEto()) { Width = k_customColorPickerWidth };
        m_layeringBackLbl = new Label() { Text = "Layering back color", VerticalAlignment = VerticalAlignment.Center };
        m_allowanceColorPicker = new CustomColorPicker(this.ParentWindow, NodeSettings.AllowanceColor.ToEto()) { Width = k_customColorPickerWidth };
        m_allowanceLbl = new Label() { Text = "Allowance color", VerticalAlignment = VerticalAlignment.Center };

        m_colorBox = new GroupBox() { Text = "Line colors" };
        m_colorBox.Content = new TableLayout
        {
            Spacing = k_spacing,
            Rows =
            {
                GenerateStackPairRow(m_boundaryColorPicker, m_boundaryLbl, m_constructionColorPicker, m_constructionLbl),
                GenerateStackPairRow(m_notchColorPicker, m_notchLbl, m_mirrorColorPicker, m_mirrorLbl),
                GenerateStackPairRow(m_chainColorPicker, m_chainLbl, m_chainBuildArrowsColorPicker, m_chainBuildArrowsLbl),
                GenerateStackPairRow(m_marginColorPicker, m_marginLbl, m_gimpColorPicker, m_gimpLbl),
                GenerateStackPairRow(m_stabColorPicker, m_stabLbl, m_constraintColorPicker, m_constraintLbl),
                GenerateStackPairRow(m_markerColorPicker, m_markerLbl, m_transformColorPicker, m_transformLbl),
                GenerateStackPairRow(m_springColorPicker, m_springLbl, m_smoothColorPicker, m_smoothLbl),
                GenerateStackPairRow(m_decorationColorPicker, m_decorationLbl, m_gradeCenterColorPicker, m_gradeCenterLbl),
                GenerateStackPairRow(m_sizeCodeColorPicker, m_sizeCodeLbl, m_averageColorPicker, m_averageLbl),
                GenerateStackPairRow(m_printboxColorPicker, m_printboxLbl, m_layeringBackColorPicker, m_layeringBackLbl),
                GenerateStackPairRow(m_sampleSizeColorPicker, m_sampleSizeLbl, m_allowanceColorPicker, m_allowanceLbl),
                new TableRow
                {
                    Cells =
                    {
                        new StackLayout
                        {
                            Orientation = Orientation.Horizontal, VerticalContentAlignment = VerticalAlignment.Center, Spacing = k_padding, Padding = k_halfPadding,
                            Items = { m_previewColorPicker, m_previewLbl }
                        },
                        null
                    }
                }
            }
        };
        
        m_editStyleDropDown = new DropDown();
        m_editPointStyleLbl = new Label() { Text = "Edit points style", VerticalAlignment = VerticalAlignment.Center };
        m_ghostCurveStyleDropDown = new DropDown();
        m_ghostCurveStyleLbl = new Label() { Text = "Ghost curve style", VerticalAlignment = VerticalAlignment.Center };

        m_editCrvBox = new GroupBox() { Text = "Edit curve style" };
        m_editCrvBox.Content = new TableLayout()
        {
            Padding = k_padding,
            Spacing = k_spacing,
            Rows =
            {
                new TableRow { Cells = { m_editStyleDropDown, m_editPointStyleLbl, null } },
                new TableRow { Cells = { m_ghostCurveStyleDropDown, m_ghostCurveStyleLbl, null } }
            }
        };

        m_tabPageLines.Content = new TableLayout
        {
            Padding = k_padding,
            Spacing = k_spacing,
            Rows =
            {
                m_colorBox,
                m_editCrvBox
            }
        };

        m_backupIntervalStepper = new NumericUpDownWithUnitParsing(true) { Increment = 1, MinValue= 0, MaxValue= 1000, Suffix = " minutes" };
        m_backupIntervalLbl = new Label() { Text = "Save interval (0 = disabled)", VerticalAlignment = VerticalAlignment.Center };

        m_maxBackupsStepper = new NumericUpDownWithUnitParsing(true) { Increment = 1, MinValue = 0, MaxValue = 100 };
        m_maxBackupsLbl = new Label() { Text = "Maximum backups to keep", VerticalAlignment = VerticalAlignment.Center };
        
        m_maxBackupSizeStepper = new NumericUpDownWithUnitParsing(true) { Increment = 0.5, MinValue = 0, MaxValue = 100, DecimalPlaces = 1, Suffix = " GB" };
        m_maxBackupSizeLbl = new Label() { Text = "Maximum total occupied size", VerticalAlignment = VerticalAlignment.Center };

        m_backupBox = new GroupBox() { Text = "Autosave options" };
        m_backupBox.Content = new TableLayout
        {
            Padding = k_padding,
            Spacing = k_spacing,
            Rows =
            {
                new TableRow { Cells = { m_backupIntervalStepper, m_backupIntervalLbl } },
                new TableRow { Cells = { m_maxBackupsStepper, m_maxBackupsLbl } },
                new TableRow { Cells = { m_maxBackupSizeStepper, m_maxBackupSizeLbl } }

            }
        };


        m_showGradeGroupRangeInPrintBoxChk = new CheckBox() { ID = nameof(m_showGradeGroupRangeInPrintBoxChk), Text = "Show grade group range in printbox" };
        m_resetCutExportSettingsBtn = new Button() { Text = "Reset" };
        m_resetCutExportSettingsLbl = new Label() { Text = "Reset cut export settings to default", VerticalAlignment = VerticalAlignment.Center };

        m_cutExportBox = new GroupBox() { Text = "Cut export" };
        m_cutExportBox.Content = new TableLayout
        {
            Padding = k_padding,
            Spacing = k_spacing,
            Rows =
            {
                m_showGradeGroupRangeInPrintBoxChk,
                new TableRow
                {
                    Cells =
                    {
                        m_resetCutExportSettingsBtn, m_resetCutExportSettingsLbl
                    }
                }
            }
        };

        m_serialTitleLbl = new Label() { Text = "Serial", VerticalAlignment = VerticalAlignment.Center };
        m_typeTitleLbl = new Label() { Text = "Type", VerticalAlignment = VerticalAlignment.Center };
        m_expiryTitleLbl = new Label() { Text = "Valid until", VerticalAlignment = VerticalAlignment.Center };
        m_installationsTitleLbl = new Label() { Text = "Max installations", VerticalAlignment = VerticalAlignment.Center };
        m_versionTitleLbl = new Label() { Text = "Plugin version", VerticalAlignment = VerticalAlignment.Center };
        m_serialLbl = new Label() { Text = "-" };
        m_typeLbl = new Label() { Text = "-" };
        m_expiryLbl = new Label() { Text = "-" };
        m_installationsLbl = new Label() { Text = "-" };
        m_versionLbl = new Label() { Text = "-" };

        m_licenseBox = new GroupBox() { Text = "License" };

        m_licenseBox.Content = new TableLayout
        {
            Padding = k_padding,
            Spacing = k_spacing,
            Rows =
            {
                new TableRow {Cells = { m_serialTitleLbl, m_serialLbl } },
                new TableRow {Cells = { m_typeTitleLbl, m_typeLbl } },
                new TableRow {Cells = { m_expiryTitleLbl, m_expiryLbl } },
                new TableRow {Cells = { m_installationsTitleLbl, m_installationsLbl } },
                new TableRow {Cells = { m_versionTitleLbl, m_versionLbl } }
            }
        };

        m_tabPageOther.Content = new TableLayout
        {
            Padding = k_padding,
            Spacing = k_spacing,
            Rows =
            {
                m_backupBox,
                m_cutExportBox,
                m_licenseBox
            }
        };

        m_tabControl = new TabControl()
        {
            Pages = { m_tabPageEntities, m_tabPageLines, m_tabPageOther }
        };

        m_resetBtn = new Button() { Text = "Reset" };
        m_importBtn = new Button() { Text = "Import..."};
        m_exportBtn = new Button() { Text = "Export..." };

        Content = new TableLayout
        {
            Padding = k_padding,
            Spacing = k_spacing,
            Rows =
            {
                m_tabControl,
                null,
                TableLayout.Horizontal(k_padding, m_resetBtn, null, m_importBtn, m_exportBtn)
            }
        };
    }
    #endregion

    #region Utils
    /// <summary>
    /// Builds a two-cell table row, each cell a horizontal stack of one control followed by its
    /// label; used for the paired option, size-code and color rows.
    /// </summary>
    private TableRow GenerateStackPairRow(Control firstCtrl, Label firstLbl, Control secondCtrl, Label secondLbl)
    {
        return new TableRow
        {
            Cells =
            {
                new StackLayout
                {
                    // Same spacing, padding and vertical centering as the hand-built single-pair
                    // stacks, so paired and single rows line up.
                    Orientation = Orientation.Horizontal, VerticalContentAlignment = VerticalAlignment.Center, Spacing = k_padding, Padding = k_halfPadding,
                    Items = { firstCtrl, firstLbl }
                },
                new StackLayout
                {
                    Orientation = Orientation.Horizontal, VerticalContentAlignment = VerticalAlignment.Center, Spacing = k_padding, Padding = k_halfPadding,
                    Items = { secondCtrl, secondLbl }
                }
            }
        };
    }
    #endregion
}
}
