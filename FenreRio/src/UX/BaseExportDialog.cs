/*
 * Shared base for the export dialogs. It holds the exporter, the document and the common option
 * controls, and it enables the print-box option only for certain exporter identifiers. It fills
 * the configuration drop-down from the exporter and opens a custom configuration dialog that
 * matches the exporter's format. Subclasses create the controls and must set m_doc and m_exporter
 * before FillForm runs, because FillForm and RefillConfigList both read the exporter. When a
 * custom dialog returns a name, the list is rebuilt and that name is selected again.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.PostProcess;
using Keys = Eto.Forms.Keys;

namespace FenreRio.UX;

class BaseExportDialog : PatternNodeEtoDialog
{
  protected CheckBox m_expSizeCodeCheck;
  protected CheckBox m_expPrintboxCheck;
  protected DropDown m_configCombo;
  protected Button m_customBtn;
  protected Rhino.RhinoDoc m_doc;
  protected IExporter m_exporter;

  public override void SetDefaultButton()
  {
  }

  protected override void FillForm()
  {
    m_expSizeCodeCheck.Checked = true;

    // Only XGeom, PatternCut, Dxf, Pdf and Hpgl can export the print box
    if (m_exporter.Identifier == "XGEOM.xgeom" ||
        m_exporter.Identifier == "PATTERNCUT.pcut" ||
        m_exporter.Identifier == "DXF.dxf" ||
        m_exporter.Identifier == "PDF.pdf" ||
        m_exporter.Identifier == "HPGL.plt")
    {
      // Enabled also works as a flag: the subclass OK handler copies this box's checked state into
      // the config only while the box is enabled.
      m_expPrintboxCheck.Checked = true;
      m_expPrintboxCheck.Enabled = true;
    }
    else
    {
      m_expPrintboxCheck.Checked = false;
      m_expPrintboxCheck.Enabled = false;
    }

    RefillConfigList();
  }

  /// <summary>
  /// Places a child dialog 20 pixels to the right of this dialog, top-aligned, then moves it left
  /// just far enough to keep its right edge on this dialog's monitor. Example: this dialog at X 100
  /// with width 350 gives X 470. A 400-wide child on a monitor whose right edge is 800 would end at
  /// 870, so X drops by 70 to 400. Only the right edge is checked.
  /// </summary>
  protected Point GetSuitableDialogLocation(Rectangle dialogBounds) // can't use this for non-modal(since bounds will not be updated for non-modal dialog)
  {
    // add a small shift from export dialog
    Point pt = new Point(Location.X + Width + 20, Location.Y);

    // adjust according to the current monitor
    RectangleF monitorBounds = Screen.FromRectangle(Bounds).Bounds;
    if (pt.X + dialogBounds.Width > monitorBounds.Right)
    {
      pt.X -= pt.X + dialogBounds.Width - (int)monitorBounds.Right;
    }

    return pt;
  }

  /// <summary>
  /// Overload for System.Drawing rectangles: it converts to Eto types, reuses the same placement
  /// and converts the result back.
  /// </summary>
  protected System.Drawing.Point GetSuitableDialogLocation(System.Drawing.Rectangle dialogBounds) // can't use this for non-modal(since bounds will not be updated for non-modal dialog)
  {
    Point pt = GetSuitableDialogLocation(dialogBounds.ToEto());
    return new System.Drawing.Point((int)pt.X, (int)pt.Y);
  }

  protected override void MapEvents()
  {
  }

  protected virtual void LocalizeForm()
  {
    m_expSizeCodeCheck.Text = I18n.Tr("Export size code");
    m_expPrintboxCheck.Text = I18n.Tr("Export printbox");
    m_customBtn.ToolTip = I18n.Tr("Set custom configuration");
  }

  /// <summary>
  /// Opens the custom-configuration dialog for the exporter's identifier, seeded with the currently
  /// selected name. An identifier without a branch, or a dialog that is not confirmed, leaves
  /// exportConfigName empty, so the list stays as it was. The early return comes before the key
  /// mappings are disabled, so that path needs no re-enable.
  /// </summary>
  protected void OnCustomClicked(object sender, EventArgs evt)
  {
    if (!m_exporter.AllowsCustomConfigs)
      return;

    // Key mappings stay off while the child dialog is open and are restored at the end on every
    // path past this point.
    DisableKeyMappings();

    string selectedName = m_configCombo.SelectedValue?.ToString();
    string exportConfigName = "";

    if (m_exporter.Identifier == "DXF.dxf")
    {
      using var dlg = new CustomDxfConfigDialog(selectedName);
      var rect = new Rectangle(dlg.Location.X, dlg.Location.Y, dlg.Size.Width, dlg.Size.Height);
      var location = GetSuitableDialogLocation(dlg.Bounds);
      dlg.Location = new Point((int)location.X, (int)location.Y);
      EtoUtils.ShowModalEto(dlg, null);
      if (dlg.DialogResult == DialogResult.Ok)
      {
        exportConfigName = dlg.ChosenName;
      }
    }
    else if (m_exporter.Identifier == "ATOM.die")
    {
      using var dlg = new CustomDieConfigDialog(selectedName);
      var rect = new Rectangle(dlg.Location.X, dlg.Location.Y, dlg.Size.Width, dlg.Size.Height);
      var location = GetSuitableDialogLocation(rect);
      dlg.Location = new Point((int)location.X, (int)location.Y);
      EtoUtils.ShowModalEto(dlg, null);
      if (dlg.DialogResult == DialogResult.Ok)
      {
        exportConfigName = dlg.ChosenName;
      }
    }
    else if (m_exporter.Identifier == "PDF.pdf")
    {
      using var customPdfDialog = new CustomPdfConfigDialog(selectedName);
      var rect = customPdfDialog.Bounds;
      var location = GetSuitableDialogLocation(rect);
      customPdfDialog.Location = new Point((int)location.X, (int)location.Y);
      EtoUtils.ShowModalEto(customPdfDialog, null);
      if (customPdfDialog.DialogResult == DialogResult.Ok)
        exportConfigName = customPdfDialog.ChosenName;
    }
    else if (m_exporter.Identifier == "HPGL.plt")
    {
      using var customHPGLConfigDialog = new CustomHPGLConfigDialog(selectedName);
      customHPGLConfigDialog.Location = GetSuitableDialogLocation(customHPGLConfigDialog.Bounds);
      if (customHPGLConfigDialog.ShowModal(this))
        if (customHPGLConfigDialog.DialogResult == DialogResult.Ok)
          exportConfigName = customHPGLConfigDialog.ChosenName;
    }
    else if (m_exporter.Identifier == "RHINO.3dm")
    {
      using var customRhinoConfigDialog = new CustomRhinoConfigDialog(selectedName);
      customRhinoConfigDialog.Location = GetSuitableDialogLocation(customRhinoConfigDialog.Bounds);
      if (customRhinoConfigDialog.ShowModal(this))
        if (customRhinoConfigDialog.DialogResult == DialogResult.Ok)
          exportConfigName = customRhinoConfigDialog.ChosenName;
    }
    else if (m_exporter.Identifier == "SVG.svg")
    {
      using var customSvgConfigDialog = new CustomSvgConfigDialog(selectedName);
      customSvgConfigDialog.Location = GetSuitableDialogLocation(customSvgConfigDialog.Bounds);
      if (customSvgConfigDialog.ShowModal())
        if (customSvgConfigDialog.DialogResult == DialogResult.Ok)
          exportConfigName = customSvgConfigDialog.ChosenName;
    }

    // The refill resets the selection to index 0, so the new name has to be set afterwards. Items
    // are added as plain name strings, so the name serves as the key.
    if (exportConfigName != "")
    {
      // Refresh the combo list
      RefillConfigList();

      // Select the newly added configuration
      m_configCombo.SelectedKey = exportConfigName;
    }

    EnableKeyMappings();
  }

  /// <summary>
  /// Rebuilds the drop-down from the exporter's configurations and selects the first one. With no
  /// configurations, both the drop-down and the custom button are disabled even when the exporter
  /// allows custom configs. For CRP the button is always disabled.
  /// </summary>
  protected void RefillConfigList()
  {
    // in case custom config is not allowed like for DXF with grading
    m_customBtn.Enabled = m_exporter.AllowsCustomConfigs;
    var configs = m_exporter.GetConfigurations();
    m_configCombo.Items.Clear();
    if (configs.Count > 0)
    {
      foreach (var item in configs)
      {
        string str = item.Name;
        m_configCombo.Items.Add(str);
      }
      m_configCombo.Enabled = true;
      m_configCombo.SelectedIndex = 0;
    }
    else
    {
      m_configCombo.Enabled = false;
      m_customBtn.Enabled = false;
    }

    if (m_exporter.Identifier == "CRP.crp")
    {
      // No custom configuration for CRP export
      m_customBtn.Enabled = false;
    }
  }
}
