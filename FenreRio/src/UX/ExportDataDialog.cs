/*
 * Export dialog that lists grade sizes and pattern parts as check boxes, lets the user pick a
 * configuration and options, and on OK hands the exporter a config plus a map from size name to
 * the checked parts. The constructor builds the controls, localizes them, stores the document and
 * exporter, fills the form and only then attaches the handlers. While filling, it records in
 * m_hasMultiBound which parts have several boundaries. The warning icon follows whether any
 * checked part has that flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Parts;
using IxdeTo.Grade;
using IxdeTo.PostProcess;
using Rhino.Runtime;
using Rhino.UI;

namespace FenreRio.UX;

class ExportDataDialog : BaseExportDialog
{
  bool m_lockRefresh;
  string m_filename;
  Label m_configLbl;
  GroupBox m_optionsBox;
  CheckBox m_layoutSizesCheck;
  CheckBox m_layoutPartsCheck;
  GroupBox m_exportBox;
  ZalmedexCheckBoxGrid<ICheckable> m_sizeListBox;
  ZalmedexCheckBoxGrid<ICheckable> m_partListBox;
  CheckBox m_sizeSelectAllCheck;
  CheckBox m_partSelectAllCheck;
  ImageView m_warningImage;
  Button m_okBtn;
  Button m_cancelBtn;
  /// <summary>
  /// Maps a part name to whether that part has more than one boundary. It is filled once in
  /// ActivateVisibleParts and read for each checked part name in IsMultiBoundaryPartChecked.
  /// </summary>
  Dictionary<string, bool> m_hasMultiBound = new Dictionary<string, bool>();

  /// <summary>
  /// Uses the same index space as the lastConfigIdx constructor argument.
  /// </summary>
  public int ConfigIndex => m_configCombo.SelectedIndex;

  public ExportDataDialog(RhinoDoc doc, IExporter exporter, string filename, int lastConfigIdx)
  {
    ID = "ExportDataDialog";
    InitializeComponent();
    InitWarningImage();
    LocalizeForm();

    m_filename = filename;
    m_doc = doc;
    m_exporter = exporter;
    // m_doc and m_exporter must be set before this call, because FillForm and the base class read
    // them.
    FillForm();

    MapEvents();


    // Applied after FillForm, which has already selected index 0, so zero or a negative value
    // keeps that default.
    if (lastConfigIdx > 0)
      m_configCombo.SelectedIndex = lastConfigIdx;
  }

  protected override void LocalizeForm()
  {
    base.LocalizeForm();

    Title = I18n.Tr("Export model");
    m_configLbl.Text = I18n.Tr("Configurations");
    m_optionsBox.Text = I18n.Tr("Options");
    m_layoutPartsCheck.Text = I18n.Tr("Layout parts");
    m_layoutSizesCheck.Text = I18n.Tr("Layout sizes");
    m_exportBox.Text = I18n.Tr("Export part and sizes");
    m_partSelectAllCheck.Text = I18n.Tr("Select all");
    m_sizeSelectAllCheck.Text = I18n.Tr("Select all");
    m_cancelBtn.Text = I18n.Tr("Cancel");
    m_okBtn.Text = I18n.Tr("OK");
  }

  public override void SetDefaultButton()
  {
    DefaultButton = m_okBtn;
  }

  void InitWarningImage()
  {
    m_warningImage.Image = UXUtils.GetEtoBitmap("ic_warning", true);
    m_warningImage.Visible = false;
    // The tooltip text is built from whichever part names are checked at the moment this runs.
    var names = GetCheckedPartNames();
    m_warningImage.ToolTip = ExportWarningDialog.GetWarningString(names);
  }

  List<string> GetCheckedPartNames()
  {
    var names = new List<string>();
    foreach (var partName in m_partListBox.CheckedItems)
      if (partName is ZalmedexCheckBoxGridItem item)
        names.Add(item.Text);

    return names;
  }

  /// <summary>
  /// Sizes come from the document's grade table, and sizes that have pinned graded lines start
  /// checked. Without a table, the size list and its select-all box are disabled. Parts are listed
  /// only when a part manager exists for the document. The layout options are enabled only for DXF
  /// and HPGL and always start unchecked.
  /// </summary>
  protected override void FillForm()
  {
    base.FillForm();
    var pLines = GradedLinePinningConduit.Acquire(m_doc);
    HashSet<string> pinnedSizes = null;
    if (pLines.HasCurves)
    {
      pinnedSizes = pLines.GetPinnedSizes();
    }

    var processor = GradeProcessor.FromDoc(m_doc);
    if (processor.Table != null)
    {
      for (int i = 0; i < processor.Table.Sizes.Count; ++i)
      {
        var size = processor.Table.Sizes[i];
        if (pinnedSizes != null && pinnedSizes.Contains(size.Name))
          m_sizeListBox.AddItem(new ZalmedexCheckBoxGridItem(m_sizeListBox, i, size.Name, true));
        else
          m_sizeListBox.AddItem(new ZalmedexCheckBoxGridItem(m_sizeListBox, i, size.Name, false));
      }
    }
    else
    {
      m_sizeListBox.Enabled = false;
      m_sizeSelectAllCheck.Enabled = false;
    }

    uint id = Utility.GetIdFromDoc(m_doc);
    if (PartManager.ExistsForDoc(id))
    {
      // fill visible parts
      ActivateVisibleParts(m_doc);
    }
    else
    {
      m_partListBox.Enabled = false;
      m_partSelectAllCheck.Enabled = false;
    }

    // set mode of parent check box
    m_layoutPartsCheck.Enabled = m_exporter.Identifier == "DXF.dxf" || m_exporter.Identifier == "HPGL.plt";
    m_layoutSizesCheck.Enabled = m_exporter.Identifier == "DXF.dxf" || m_exporter.Identifier == "HPGL.plt";
    m_layoutPartsCheck.Checked = false;
    m_layoutSizesCheck.Checked = false;
  }

  /// <summary>
  /// Lists every pattern part. When active parts exist, a first pass looks for any Rhino object ID
  /// that appears twice among the nodes of visible parts. If one is found, only parts that are both
  /// visible and active start checked; otherwise every visible part does. Example: visible parts A
  /// and B share a node object and only A is active, so only A starts checked.
  /// </summary>
  void ActivateVisibleParts(RhinoDoc doc)
  {
    var manager = PartManager.AcquireFromDoc(doc);
    bool existsOverlap = false;

    var visitedIDs = new HashSet<Guid>();
    if (manager.GetActiveParts().Count > 0)
    {
      foreach (var part in manager.GetPatternParts())
      {
        if (!part.IsVisible)
          continue;

        for (int i = 0; i < part.Nodes.Count; i++)
        {
          if (visitedIDs.Contains(part.Nodes[i].RhinoId))
          {
            existsOverlap = true;
            break;
          }
          visitedIDs.Add(part.Nodes[i].RhinoId);
        }

        if (existsOverlap)
          break;
      }
    }

    var parts = manager.GetPatternParts();
    for (int i = 0; i < parts.Count; ++i)
    {
      var part = parts[i];
      bool v = part.IsVisible;
      if (existsOverlap)
      {
        // if it's visible but not active, don't check it
        v = part.IsVisible && part.IsActive;
      }
      m_partListBox.AddItem(new ZalmedexCheckBoxGridItem(m_partListBox, i, part.Name, v));

      // check whether the part contains more than one pattern boundary(more than outer one)
      bool hasMultiBound = part.GetBoundaries().Count > 1;
      m_hasMultiBound[part.Name] = hasMultiBound;
      // A part counts as multi-boundary when it has more than one boundary, meaning more than the
      // outer one. The warning icon shows if such a part starts checked.
      if (v && hasMultiBound)
      {
        // show warning for multi-boundary part
        m_warningImage.Visible = true;
      }

    }

    // Select-all ends checked when every listed part is checked.
    if (parts.Count > 0 && m_partListBox.AllChecked)
    {
      m_partSelectAllCheck.Checked = true;
    }

    // Replaces the base default for the print-box check with the manager's setting, even when the
    // box is disabled.
    m_expPrintboxCheck.Checked = manager.ShowPrintBoxes;
  }

  void OnCancelClicked(object sender, EventArgs e)
  {
    DialogResult = DialogResult.Cancel;
    Close();
  }

  /// <summary>
  /// Fixes the file extension, resolves the selected config and copies the options into it. It
  /// collects the checked sizes and parts, then calls the exporter with a map from each size name
  /// to the part list.
  /// </summary>
  void OnOkClicked(object sender, EventArgs e)
  {
    // Check file extension
    var extension = Path.GetExtension(m_filename)?.ToLower();
    var exportExt = m_exporter.FileExtension;
    // The extension is compared in lower case, so a difference in case alone does not append it
    // again. If FileExtension is ".dxf", "out" becomes "out.dxf" and "out.txt" becomes
    // "out.txt.dxf".
    if (string.IsNullOrEmpty(extension) || extension != exportExt)
      m_filename += exportExt;

    int configIdx = m_configCombo.SelectedIndex;
    var configs = m_exporter.GetConfigurations();
    // An index outside the current list falls back to a NullConfig, so the option values below
    // still have somewhere to go.
    var config = configIdx > -1 && configIdx < configs.Count ? configs[configIdx] : new ExportConfManager.NullConfig();

    config.ExportSizeCode = m_expSizeCodeCheck.Checked.GetValueOrDefault();

    // The print-box value is written only for exporters whose box FillForm enabled.
    if (m_expPrintboxCheck.Enabled)
      config.ExportPrintBox = m_expPrintboxCheck.Checked.GetValueOrDefault();

    // list of size to export, can be empty (no export with grading)
    List<string> sizes = new List<string>();
    GradeProcessor processor = GradeProcessor.FromDoc(m_doc);
    if (processor.Table != null)
    {
      foreach (object o in m_sizeListBox.CheckedItems)
      {
        if (o is ZalmedexCheckBoxGridItem item)
          sizes.Add(item.Text);
      }
    }

    // list of part to export, can be empty ? (no grading + no part?)
    List<PatternPart> parts = new List<PatternPart>();
    uint id = Utility.GetIdFromDoc(m_doc);
    if (PartManager.ExistsForDoc(id))
    {
      PartManager pm = PartManager.AcquireFromDocId(id);
      foreach (var o in m_partListBox.CheckedItems)
      {
        if (o is ZalmedexCheckBoxGridItem item)
        {
          if (pm.Get(item.Text) is PatternPart part)
            parts.Add(part);
        }
      }
    }

    // BUild dict of export
    var nameToExport = new Dictionary<string, List<PatternPart>>();
    // Every key maps to the same parts list instance. With no sizes, a single empty-string key
    // stands for an ungraded export.
    if (sizes.Count == 0)
    {
      // no size => only one name with empty string and parts
      nameToExport.Add("", parts);
    }
    else
    {
      foreach (var sizeName in sizes)
      {
        // add each size name with the same set of parts
        nameToExport.Add(sizeName, parts);
      }
    }

    config.LayoutParts = m_layoutPartsCheck.Checked.GetValueOrDefault();
    config.LayoutSizes = m_layoutSizesCheck.Checked.GetValueOrDefault();

    try
    {
      // If the export returns false, the dialog stays open with Abort. If it throws, the error is
      // logged and the dialog stays open with its result unchanged. Only a successful export
      // closes it with Ok.
      if (!m_exporter.Export(m_filename, m_doc, config, nameToExport))
      {
        // should never gets here since dialog is already checking custom file existing, only program error
        RhinoApp.WriteLine(I18n.Tr("Cannot export to given file"));
        DialogResult = DialogResult.Abort;
      }
      else
      {
        // exported
        DialogResult = DialogResult.Ok;
        Close();
      }
    }
    catch (Exception exception)
    {
      RhinoApp.WriteLine(I18n.Tr("Error while exporting"));
      Logger.Error(exception.Message);
      Logger.Error(exception.StackTrace);
    }
  }

  /// <summary>
  /// Recomputes the warning from all checked parts, not just the clicked row. Unchecking one
  /// multi-boundary part therefore keeps the icon while another one is still checked.
  /// </summary>
  void OnPartItemCheck(object sender, ZalmedexGridItemCheckedChangedEventArgs e)
  {
    if (m_partListBox.ItemAt(e.ClickedRow) is not ZalmedexCheckBoxGridItem item)
      return;

    var part = PartManager.AcquireFromDoc(m_doc).Get(item.Text);
    if (part == null)
    {
      Logger.Error("Null part in export form!!");
      return;
    }

    m_warningImage.Visible = IsMultiBoundaryPartChecked;
  }

  void OnPartSelectAllChecked(object sender, EventArgs evt)
  {
    m_warningImage.Visible = IsMultiBoundaryPartChecked;
  }

  /// <summary>
  /// Becomes true at the first checked part that was recorded as multi-boundary.
  /// </summary>
  bool IsMultiBoundaryPartChecked
  {
    get
    {
      foreach (var checkable in m_partListBox.CheckedItems)
      {
        if (checkable is not ZalmedexCheckBoxGridItem item)
          continue;

        if (m_hasMultiBound[item.Text] == true)
          return true;
      }
      return false;
    }
  }

  void OnSizeItemCheck(object sender, ZalmedexGridItemCheckedChangedEventArgs e)
  {

  }

  void OnSizeSelectAllChecked(object sender, EventArgs evt)
  {
  }

  protected override void MapEvents()
  {
    //Events
    m_okBtn.Click += OnOkClicked;
    m_cancelBtn.Click += OnCancelClicked;
    m_customBtn.Click += OnCustomClicked;
    m_partSelectAllCheck.CheckedChanged += OnPartSelectAllChecked;
    m_partListBox.ItemChecked += OnPartItemCheck;

    // Size handlers are attached only when the document has a grade table, matching FillForm,
    // which disables the size list otherwise.
    var processor = GradeProcessor.FromDoc(m_doc);
    if (processor.Table != null)
    {
      m_sizeSelectAllCheck.CheckedChanged += OnSizeSelectAllChecked;
      m_sizeListBox.ItemChecked += OnSizeItemCheck;
    }

    // Enter and the alternate mouse button both run the OK handler.
    MapKey(Keys.Enter, () =>
    {
      m_okBtn.PerformClick();
    });

    MapMouseButton(MouseButtons.Alternate, () =>
    {
      m_okBtn.PerformClick();
    });
  }

  /// <summary>
  /// Creates the controls and layout. Each check-box grid is given its own select-all check box.
  /// The export group row scales with the dialog's height, so the two lists take up any resizing.
  /// </summary>
  void InitializeComponent()
  {
    // configs
    m_configCombo = new DropDown
    {
      ID = "m_configCombo",
      Width = 150
    };
    m_configLbl = new Label();
    m_customBtn = new Button
    {
      ID = "m_customBtn",
      Height = 24,
      Width = 24,
      Image = Icons.ic_config_24.ToEto()
    };
    var configLayout = TableLayout.Horizontal(EtoUtils.ControlSpacing,
       m_configCombo, m_configLbl, null, m_customBtn);

    // Options
    m_expSizeCodeCheck = new CheckBox() { ID = "m_expSizeCodeCheck" };
    m_expPrintboxCheck = new CheckBox() { ID = "m_expPrintboxCheck" };
    m_layoutPartsCheck = new CheckBox() { ID = "m_layoutPartsCheck" };
    m_layoutSizesCheck = new CheckBox() { ID = "m_layoutSizesCheck" };
    var optionsLayout = new TableLayout
    {
      Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
      Rows =
      {
        new TableRow(m_expSizeCodeCheck, null, m_expPrintboxCheck),
        new TableRow(m_layoutPartsCheck, null, m_layoutSizesCheck)
      }
    };
    m_optionsBox = new GroupBox
    {
      Padding = EtoUtils.ControlSpacing,
      Content = optionsLayout
    };

    // Part and sizes
    m_partSelectAllCheck = new CheckBox { ID = "m_partSelectAllCheck" };
    m_sizeSelectAllCheck = new CheckBox { ID = "m_sizeSelectAllCheck" };
    m_partListBox = new ZalmedexCheckBoxGrid<ICheckable>("Text", m_partSelectAllCheck)
    {
      ID = "m_partListBox",
      Width = 150,
      Height = 250
    };
    m_sizeListBox = new ZalmedexCheckBoxGrid<ICheckable>("Text", m_sizeSelectAllCheck)
    {
      ID = "m_sizeListBox",
      Width = 100,
      Height = 250
    };
    var partOrSizeLayout = new TableLayout
    {
      Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
      Rows =
      {
        new TableRow(m_partSelectAllCheck, m_sizeSelectAllCheck),
        new TableRow(m_partListBox, m_sizeListBox)
      }
    };
    m_exportBox = new GroupBox
    {
      Padding = EtoUtils.ControlSpacing,
      Content = partOrSizeLayout
    };

    m_cancelBtn = new Button() { ID = "m_cancelBtn", Height = 22 };
    m_okBtn = new Button() { ID = "m_okBtn", Height = 22 };
    m_warningImage = new ImageView() { ID = "m_warningImage", Visible=false, Width = 22, Height = 22 };
    var buttonLayout = TableLayout.Horizontal(EtoUtils.ControlSpacing,
       m_warningImage, null, m_cancelBtn, m_okBtn);

    var sizeLayout = new TableLayout
    {
      Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
      Rows =
      {
        configLayout,
        m_optionsBox,
        new TableRow(m_exportBox) { ScaleHeight = true } ,
        buttonLayout
      }
    };

    Resizable = true;
    Size = new Size(350, 500);
    Padding = EtoUtils.DialogPadding;
    Content = sizeLayout;
  }
}
