/*
 * Provides an Eto dialog that edits named DXF export configurations. A dropdown selects a stored
 * DxfConfig, ReadConfig copies its flags and ACI color indices into check boxes and numeric
 * steppers, and the Save button hands the trimmed name to SaveAndClose, which works with the
 * WriteToConfig override that copies the controls back onto a config. Check-box handlers keep
 * paired options consistent (AAMA versus layers, one file per size versus per category) and then
 * call EnableDisableControls to recompute which dependent controls are usable. Color steppers
 * repaint themselves with the color of their current ACI index.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;
using netDxf;
using Rhino.UI;
using IxdeTo;
using IxdeTo.PostProcess;

using static IxdeTo.PostProcess.ExportConfManager;

namespace FenreRio.UX
{
  public class CustomDxfConfigDialog : CustomConfigBaseEto
  {
    #region Gui elements

    DropDown m_nameComboBox;

    Button m_deleteBtn;
    Button m_cloneBtn;
    Button m_addBtn;

    GroupBox m_generalBox;
    CheckBox m_useLayerChk;
    CheckBox m_oneColorPerSizeChk;
    CheckBox m_usePolylinesChk;
    CheckBox m_exportAsAAMAChk;
    CheckBox m_oneFilerPerSizeChk;
    CheckBox m_oneFilePerCategoryChk;


    GroupBox m_entitiesBox;
    CheckBox m_includeLinesChk;
    CheckBox m_exportMarkersChk;
    CheckBox m_markerAsLineChk;
    CheckBox m_exportGrainLineChk;
    CheckBox m_alignTextChk;
    CheckBox m_exportFreeTextsAsLinesChk;

    GroupBox m_colorsBox;
    CheckBox m_useEntityColorChk;
    CustomEtoNumericStepper m_baseColorStepper;
    CustomEtoNumericStepper m_markerColorStepper;
    CustomEtoNumericStepper m_stabcolorStepper;
    Label m_baseColorLbl;
    Label m_markerColorLbl;
    Label m_stabColorLbl;

    Button m_saveBtn;
    #endregion


    /// <summary>
    /// Maps display names to netDxf AciColor presets.
    /// </summary>
    readonly Dictionary<string, AciColor> m_colorDictionary = new Dictionary<string, AciColor>
    {
      { "Default", AciColor.Default},
      { "Blue", AciColor.Blue},
      { "Cyan", AciColor.Cyan},
      { "Dark gray", AciColor.DarkGray},
      { "Green", AciColor.Green},
      { "Light gray", AciColor.LightGray},
      { "Magenta", AciColor.Magenta},
      { "Red", AciColor.Red},
      { "Yellow", AciColor.Yellow},
    };


    /// <summary>
    /// InitializeComponent must run first because every later step dereferences the controls it
    /// creates. ReadConfig is also called directly, so the form is filled whether or not assigning
    /// SelectedKey raised SelectedIndexChanged; it returns early when no key is selected.
    /// </summary>
    public CustomDxfConfigDialog(string selectedConfigName)
    {
      InitializeComponent();
      FillForm();
      LocalizeForm();
      MapEvents();

      m_nameComboBox.SelectedKey = selectedConfigName;
      ReadConfig(this, null);
      EnableDisableControls();
    }


    public override void SetDefaultButton()
    {
      DefaultButton = m_saveBtn;
    }


    #region Override implementation

    /// <inheritdoc />
    protected override void FillForm()
    {
      m_nameComboBox.SelectedKey = ExportConfig.DefaultNewName;
      // Each item uses the config name as both key and text, so SelectedKey and the shown text are
      // the same string.
      foreach (ExportConfig conf in GetConfigs<DxfConfig>())
        m_nameComboBox.Items.Add(conf.Name, conf.Name);

      // Images come from the Icons resources and are converted to Eto images with ToEto.
      m_deleteBtn.Image = Icons.ic_delete_24.ToEto();
      m_cloneBtn.Image = Icons.ic_panel_clone.ToEto();
      m_addBtn.Image = Icons.ic_add_24.ToEto();
    }
    #endregion


    /// <summary>
    /// Derives every enabled state from the current check states, so callers can invoke it after
    /// any change. Color steppers are usable only when neither entity colors nor one color per size
    /// is checked; for example, entity colors off and one color per size on disables all three.
    /// </summary>
    private void EnableDisableControls()
    {
      bool enableColor = !m_useEntityColorChk.Checked.GetValueOrDefault() && !m_oneColorPerSizeChk.Checked.GetValueOrDefault();
      m_baseColorStepper.Enabled = enableColor;
      m_markerColorStepper.Enabled = enableColor;
      m_stabcolorStepper.Enabled = enableColor;

      // Each dependent option is enabled only while its parent option is checked, matching the
      // indented rows in the layout.
      m_oneColorPerSizeChk.Enabled = m_useLayerChk.Checked.GetValueOrDefault();
      m_exportGrainLineChk.Enabled = m_exportAsAAMAChk.Checked.GetValueOrDefault();
      m_markerAsLineChk.Enabled = m_exportMarkersChk.Checked.GetValueOrDefault();
      // A null (indeterminate) state is not equal to false, so it disables this check box.
      m_useEntityColorChk.Enabled = m_oneColorPerSizeChk.Checked == false;

      // The base-class helper decides, from the selected key, whether the delete button is
      // enabled.
      DeleteButtonEnabled<DxfConfig>(m_deleteBtn, m_nameComboBox.SelectedKey);

      // This option is cleared and disabled on every call, so WriteToConfig writes false for
      // FreeTextsAsLines after any ReadConfig or check change.
      m_exportFreeTextsAsLinesChk.Checked = false;
      m_exportFreeTextsAsLinesChk.Enabled = false;
    }

    #region Eto form implementation

    /// <summary>
    /// Builds the controls with English texts and IDs; LocalizeForm later replaces the visible
    /// texts with translations.
    /// </summary>
    private void InitializeComponent()
    {
      Title = "Dxf import/export configuration";
      ID = "CustomDxfConfigDialog";
      MinimumSize = new Size(200, 350);
      Padding = 8;

      m_nameComboBox = new DropDown { ID = "m_nameComboBox" };
      m_deleteBtn = new Button { ID = "m_deleteBtn", Style = "dflt-dlg-sq-btn" };
      m_cloneBtn = new Button { ID = "m_cloneBtn", Style = "dflt-dlg-sq-btn" };
      m_addBtn = new Button { ID = "m_addBtn", Style = "dflt-dlg-sq-btn" };

      // General settings
      m_generalBox = new GroupBox { ID = "m_generalBox", Text = "General" };
      m_useLayerChk = new CheckBox { ID = "m_useLayerChk", Text = "Use layer" };
      m_oneColorPerSizeChk = new CheckBox { ID = "m_oneColorPerSizeChk", Text = "One color per sieze" };
      m_usePolylinesChk = new CheckBox { ID = "m_usePolylinesChk", Text = "Use polylines" };
      m_exportAsAAMAChk = new CheckBox { ID = "m_exportAsAAMAChk", Text = "Export as AAMA" };
      m_oneFilerPerSizeChk = new CheckBox { ID = "m_oneFilerPerSizeChk", Text = "Use one file per size" };
      m_oneFilePerCategoryChk = new CheckBox { ID = "m_oneFilePerCategoryChk", Text = "Use one file per category" };

      m_generalBox.Content = new TableLayout
      {
        Padding = EtoUtils.LayoutPadding,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          m_useLayerChk,
          TableLayout.Horizontal(EtoUtils.ControlSpacing, new Panel { Width = 20 }, m_oneColorPerSizeChk),
          m_usePolylinesChk,
          m_exportAsAAMAChk,
          m_oneFilerPerSizeChk,
          m_oneFilePerCategoryChk
        }
      };

      // Entities to export
      m_entitiesBox = new GroupBox { ID = "m_entitiesBox", Text = "Entities to export" };
      m_includeLinesChk = new CheckBox { ID = "m_includeLinesChk", Text = "Include lines" };
      m_exportMarkersChk = new CheckBox { ID = "m_exportMarkersChk", Text = "Export markers" };
      m_markerAsLineChk = new CheckBox { ID = "m_markerAsLineChk", Text = "Marker is line" };
      m_exportGrainLineChk = new CheckBox { ID = "m_exportGrainLineChk", Text = "Export grain line" };
      m_alignTextChk = new CheckBox { ID = "m_alignTextChk", Text = "Align text to center" };
      m_exportFreeTextsAsLinesChk = new CheckBox { ID = "m_exportFreeTextsAsLinesChk", Text = "Export free texts as lines" };

      m_entitiesBox.Content = new TableLayout
      {
        Padding = EtoUtils.LayoutPadding,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          m_includeLinesChk,
          m_exportMarkersChk,
          TableLayout.Horizontal(EtoUtils.ControlSpacing, new Panel { Width = 20 }, m_markerAsLineChk),
          m_exportGrainLineChk,
          m_alignTextChk,
          m_exportFreeTextsAsLinesChk
        }
      };

      // Color settings
      m_colorsBox = new GroupBox { ID = "m_colorsBox", Text = "Color settings" };
      m_useEntityColorChk = new CheckBox { ID = "m_useEntityColorChk", Text = "Use entity color" };

      m_baseColorStepper = EtoUtils.CreateNumericUpDown(0, 1d);
      m_baseColorStepper.ID = "m_baseColorStepper";
      m_baseColorStepper.MinValue = 0;
      m_markerColorStepper = EtoUtils.CreateNumericUpDown(0, 1d);
      m_markerColorStepper.ID = "m_markerColorStepper";
      m_markerColorStepper.MinValue = 0;
      m_stabcolorStepper = EtoUtils.CreateNumericUpDown(0, 1d);
      m_stabcolorStepper.ID = "m_stabcolorStepper";
      m_stabcolorStepper.MinValue = 0;

      m_baseColorLbl = new Label { ID = "m_baseColorLbl", Text = "Base color" };
      m_markerColorLbl = new Label { ID = "m_markerColorLbl", Text = "Marker color" };
      m_stabColorLbl = new Label { ID = "m_stabColorLbl", Text = "Stab color" };

      m_colorsBox.Content = new TableLayout
      {
        Padding = EtoUtils.LayoutPadding,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          m_useEntityColorChk,
          TableLayout.Horizontal(EtoUtils.ControlSpacing, m_baseColorStepper, m_baseColorLbl),
          TableLayout.Horizontal(EtoUtils.ControlSpacing, m_markerColorStepper, m_markerColorLbl),
          TableLayout.Horizontal(EtoUtils.ControlSpacing, m_stabcolorStepper, m_stabColorLbl)
        }
      };

      m_saveBtn = new Button { ID = "m_saveBtn", Text = "Save" };

      Content = new TableLayout
      {
        Padding = EtoUtils.LayoutPadding,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          TableLayout.Horizontal(EtoUtils.ControlSpacing, new TableCell(m_nameComboBox, true), m_deleteBtn, m_cloneBtn, m_addBtn),
          m_generalBox,
          m_entitiesBox,
          m_colorsBox,
          TableLayout.Horizontal(new TableCell[] { null, m_saveBtn })
        }
      };
    }

    /// <inheritdoc />
    protected override void MapEvents()
    {
      m_nameComboBox.SelectedIndexChanged += ReadConfig;
      m_nameComboBox.FormatItem += DrawConfigItem<DxfConfig>;

      m_deleteBtn.Click += OnDeleteConfigClick;
      // Clone and add share one handler, which tells them apart by sender.
      m_cloneBtn.Click += OnAddConfigClick;
      m_addBtn.Click += OnAddConfigClick;

      m_useLayerChk.CheckedChanged += OnUseLayerChecked;
      m_oneColorPerSizeChk.CheckedChanged += OnUseOneColorPerLayerChecked;
      m_exportAsAAMAChk.CheckedChanged += OnAAMAChecked;
      m_oneFilerPerSizeChk.CheckedChanged += OnOnePerFileChecked;
      m_oneFilePerCategoryChk.CheckedChanged += OnOnePerFileChecked;
      m_exportMarkersChk.CheckedChanged += OnExportMarkerChecked;
      m_useEntityColorChk.CheckedChanged += OnUseEntityColorChecked;

      m_baseColorStepper.ValueChanged += OnColorChanged;
      m_markerColorStepper.ValueChanged += OnColorChanged;
      m_stabcolorStepper.ValueChanged += OnColorChanged;

      // Saving requires a selection and trims the key before it is passed to SaveAndClose.
      m_saveBtn.Click += (s, e) => { if (m_nameComboBox.SelectedKey != null) SaveAndClose<DxfConfig>(m_nameComboBox.SelectedKey.Trim()); };
    }

    /// <inheritdoc />
    protected void LocalizeForm()
    {
      // Replaces the texts set in InitializeComponent with strings translated through I18n.Tr.
      Title = I18n.Tr("Dxf import/export configuration");
      m_generalBox.Text = I18n.Tr("General");
      m_useLayerChk.Text = I18n.Tr("Use layers");
      m_oneColorPerSizeChk.Text = I18n.Tr("One color per size");
      m_usePolylinesChk.Text = I18n.Tr("Use polylines");
      m_exportAsAAMAChk.Text = I18n.Tr("Export as AAMA");
      m_oneFilerPerSizeChk.Text = I18n.Tr("Use one file per size");
      m_oneFilePerCategoryChk.Text = I18n.Tr("Use one file per category");

      m_entitiesBox.Text = I18n.Tr("Entities to export");
      m_includeLinesChk.Text = I18n.Tr("Include lines");
      m_exportMarkersChk.Text = I18n.Tr("Export markers");
      m_markerAsLineChk.Text = I18n.Tr("Marker is line");
      m_exportGrainLineChk.Text = I18n.Tr("Export grain line");
      m_alignTextChk.Text = I18n.Tr("Align text on center");

      m_colorsBox.Text = I18n.Tr("Color settings");
      m_useEntityColorChk.Text = I18n.Tr("Use entity color");
      m_baseColorLbl.Text = I18n.Tr("Base color");
      m_markerColorLbl.Text = I18n.Tr("Marker color");
      m_stabColorLbl.Text = I18n.Tr("Stab color");

      m_saveBtn.Text = I18n.Tr("Save");
      m_saveBtn.ToolTip = I18n.Tr("Save configuration on file");
    }
    #endregion


    #region Events
    /// <summary>
    /// Clones the selected config only when the clone button raised the event and a key is
    /// selected; otherwise it passes an empty name to AddOrCloneConfig.
    /// </summary>
    private void OnAddConfigClick(object sender, EventArgs e)
    {
      ExportConfig c = null;
      if (sender == m_cloneBtn && m_nameComboBox.SelectedKey != null)
        c = AddOrCloneConfig<DxfConfig>(m_nameComboBox.SelectedKey.Trim());
      else
        c = AddOrCloneConfig<DxfConfig>("");

      // A null result leaves the dropdown unchanged.
      if (c == null)
        return;
      m_nameComboBox.Items.Add(c.Name);
      // Selecting the appended last item raises SelectedIndexChanged, which loads the new config
      // through ReadConfig.
      m_nameComboBox.SelectedIndex = m_nameComboBox.Items.Count - 1;
    }

    /// <summary>
    /// Checking layers clears AAMA. That assignment raises OnAAMAChecked, whose unchecked branch
    /// also clears the grain-line option.
    /// </summary>
    private void OnUseLayerChecked(object sender, EventArgs e)
    {
      if (m_useLayerChk.Checked.GetValueOrDefault())
        m_exportAsAAMAChk.Checked = false;
      EnableDisableControls();
    }

    /// <summary>
    /// Entity colors are cleared on both checking and unchecking this option.
    /// </summary>
    private void OnUseOneColorPerLayerChecked(object sender, EventArgs e)
    {
      m_useEntityColorChk.Checked = false;
      EnableDisableControls();

    }

    /// <summary>
    /// AAMA and layers exclude each other. Unchecking AAMA clears grain line, because grain line is
    /// enabled only while AAMA is checked.
    /// </summary>
    private void OnAAMAChecked(object sender, EventArgs e)
    {
      if (m_exportAsAAMAChk.Checked.GetValueOrDefault())
      {
        m_useLayerChk.Checked = false;
        m_oneColorPerSizeChk.Checked = false;
      }
      else
        m_exportGrainLineChk.Checked = false;

      EnableDisableControls();
    }


    /// <summary>
    /// Checking either one-per-file option clears the other. Unchecking one leaves the other as it
    /// is, and no enabled state depends on these two options.
    /// </summary>
    private void OnOnePerFileChecked(object sender, EventArgs e)
    {
      if(sender == m_oneFilerPerSizeChk)
      {
        if (m_oneFilerPerSizeChk.Checked.GetValueOrDefault())
          m_oneFilePerCategoryChk.Checked = false;
      }
      if (sender == m_oneFilePerCategoryChk)
      {
        if (m_oneFilePerCategoryChk.Checked.GetValueOrDefault())
          m_oneFilerPerSizeChk.Checked = false;
      }
    }


    private void OnExportMarkerChecked(object sender, EventArgs e)
    {
      // Only an explicit false clears the marker-as-line option; a null state leaves it unchanged.
      if (m_exportMarkersChk.Checked == false)
        m_markerAsLineChk.Checked = false;

      EnableDisableControls();
    }


    /// <summary>
    /// Any toggle resets all three indices to 0. Each change raises OnColorChanged, which repaints
    /// that stepper.
    /// </summary>
    private void OnUseEntityColorChecked(object sender, EventArgs e)
    {
      m_baseColorStepper.Value = 0;
      m_markerColorStepper.Value = 0;
      m_stabcolorStepper.Value = 0;
      EnableDisableControls();
    }

    public void OnColorChanged(object sender, EventArgs args)
    {
      CustomEtoNumericStepper stepper = sender as CustomEtoNumericStepper;
      if (stepper == null)
        return;
      // The stepper value is truncated to a short and used as an ACI index to obtain its RGB
      // color.
      AciColor color = AciColor.FromCadIndex((short)stepper.Value);
      stepper.BackgroundColor = Eto.Drawing.Color.FromArgb((int)color.R, (int)color.G, (int)color.B, 255);
      // The text color is chosen by Utility.GetForeColorFromBack from the new background color.
      var forecolor = Utility.GetForeColorFromBack(stepper.BackgroundColor.ToSystemDrawing());
      stepper.TextColor = Eto.Drawing.Color.FromArgb(forecolor.R, forecolor.G, forecolor.B, 255);
    }
    #endregion


    #region Events
    /// <summary>
    /// Read configuration from <see cref="DropDown"/> and updates
    /// <see cref="CheckBox"/> controls
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ReadConfig(object sender, EventArgs e)
    {
      // Without a selection there is nothing to look up.
      if (m_nameComboBox.SelectedKey == null)
        return;

      // Matches on the trimmed key, the same trimming Save and Clone apply.
      DxfConfig c = GetConfigs<DxfConfig>().Find(x => x.Name == m_nameComboBox.SelectedKey.Trim()) as DxfConfig;

      m_useLayerChk.Checked = c.UseLayers;
      m_oneColorPerSizeChk.Checked = c.OneColorPerSize;
      m_usePolylinesChk.Checked = c.UseOnlyPolylines;
      m_exportAsAAMAChk.Checked = c.AAMA;

      m_oneFilerPerSizeChk.Checked = c.OneSizePerFile;
      m_oneFilePerCategoryChk.Checked = c.OneCategoryPerFile;

      m_markerAsLineChk.Checked = c.MarkerAsLine;

      m_exportMarkersChk.Checked = c.ExportMarker;
      m_includeLinesChk.Checked = c.ExportLines;
      m_useEntityColorChk.Checked = c.UseEntityColors;
      m_exportGrainLineChk.Checked = c.ExportGrainLine;

      m_alignTextChk.Checked = c.CenterTextOnMiddle;

      m_exportFreeTextsAsLinesChk.Checked = c.FreeTextsAsLines;

      // Every pass assigns the same three indices from the config. The steppers therefore end with
      // the indices of BaseColor, MarkerColor and StabColor, and each assignment raises
      // OnColorChanged.
      foreach (var col in m_colorDictionary)
      {
        m_baseColorStepper.Value = c.BaseColor.Index;
        m_markerColorStepper.Value = c.MarkerColor.Index;
        m_stabcolorStepper.Value = c.StabColor.Index;
      }
      // Enabled states are recomputed only after all values are loaded, so they reflect the loaded
      // flags.
      EnableDisableControls();
    }

    /// <summary>
    /// Write controls checkstate on <see cref="ExportConfig"/> object
    /// </summary>
    /// <param name="c"></param>
    protected override void WriteToConfig(ExportConfig c)
    {
      // A null check state is written as false through GetValueOrDefault.
      var cfg = (c as DxfConfig);

      (c as DxfConfig).OneSizePerFile = m_oneFilerPerSizeChk.Checked.GetValueOrDefault();
      cfg.OneCategoryPerFile = m_oneFilePerCategoryChk.Checked.GetValueOrDefault();
      cfg.UseLayers = m_useLayerChk.Checked.GetValueOrDefault();
      cfg.OneColorPerSize = m_oneColorPerSizeChk.Checked.GetValueOrDefault();
      cfg.UseOnlyPolylines = m_usePolylinesChk.Checked.GetValueOrDefault();
      cfg.MarkerAsLine = m_markerAsLineChk.Checked.GetValueOrDefault();
      cfg.ExportMarker = m_exportMarkersChk.Checked.GetValueOrDefault();
      cfg.ExportLines = m_includeLinesChk.Checked.GetValueOrDefault();
      cfg.UseEntityColors = m_useEntityColorChk.Checked.GetValueOrDefault();
      cfg.AAMA = m_exportAsAAMAChk.Checked.GetValueOrDefault();
      cfg.ExportGrainLine = m_exportGrainLineChk.Checked.GetValueOrDefault();
      cfg.CenterTextOnMiddle = m_alignTextChk.Checked.GetValueOrDefault();

      cfg.FreeTextsAsLines = m_exportFreeTextsAsLinesChk.Checked.GetValueOrDefault();

      // Stepper values are truncated to short ACI indices, which are the same indices ReadConfig
      // loads back.
      cfg.BaseColor = AciColor.FromCadIndex((short)m_baseColorStepper.Value); 
      cfg.MarkerColor = AciColor.FromCadIndex((short)m_markerColorStepper.Value);
      cfg.StabColor = AciColor.FromCadIndex((short)m_stabcolorStepper.Value);
    }


    /// <summary>
    /// Handle button click event to delete configuration form file
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnDeleteConfigClick(object sender, EventArgs e)
    {
      // The index is captured before deletion so the matching dropdown item can be removed
      // afterwards.
      string input = m_nameComboBox.SelectedKey?.Trim();
      int index = m_nameComboBox.SelectedIndex;
      if (DeleteConfig<DxfConfig>(input))
      {
        // update dropdown list
        m_nameComboBox.Items.RemoveAt(index);
        // Resetting the selection to the first entry raises SelectedIndexChanged, which loads that
        // config. When DeleteConfig returns false, the dropdown is left unchanged.
        m_nameComboBox.SelectedIndex = 0;
      }
    }
    #endregion
  }
}
