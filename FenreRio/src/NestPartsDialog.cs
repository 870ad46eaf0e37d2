/*
 * Lists the document's visible pattern parts with checkboxes and cached thumbnails, lets the user
 * pick a grading size and sheet dimensions, and nests the checked parts on a background task
 * behind a modal progress dialog. The resulting placements are drawn onto a bitmap preview of the
 * sheet and exported through an exporter that supports nesting. m_partsTransform holds the latest
 * nesting, and changing the sheet or grading size clears it. m_inhibitEvents stops handlers from
 * re-entering while the code itself changes checkboxes, steppers or the size combo. UpdateScale
 * must run before any drawing, because drawing reads the scale and origin it sets.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using IxdeTo.PostProcess;
using FenreRio.UX;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Rhino.UI;

namespace FenreRio
{
  /// <summary>
  /// m_doc, m_exporter, m_configCombo, m_customBtn, m_expSizeCodeCheck and m_expPrintboxCheck are
  /// not declared here, so they come from BaseExportDialog; this class creates and assigns them.
  /// </summary>
  internal class NestPartsDialog : BaseExportDialog
  {
    /// <summary>
    /// Row model for the parts grid; the grid columns bind to the Checked, Image and Name
    /// properties by name.
    /// </summary>
    public class PartDataStoreItem
    {
      private readonly int m_defaultPartPreviewSize = Utility.ScalePixels(80);
      private PatternPart m_part;
      private bool m_isChecked;
      private Bitmap m_image;

      public PatternPart Part
      {
        get => m_part;
        set
        {
          if (m_part != value)
            m_part = value;
        }
      }
      public bool Checked
      {
        get => m_isChecked;
        set
        {
          if (m_isChecked != value)
            m_isChecked = value;
        }
      }
      /// <summary>
      /// The thumbnail is built on first read and then cached; when there is no part or no
      /// thumbnail, null is returned and the build is tried again on the next read.
      /// </summary>
      public Bitmap Image
      {
        get
        {
          if (m_image == null)
          {
            var options = new PartThumbnailOptions(
              m_defaultPartPreviewSize,
              -1,
              PartThumbnailOptions.Mark.Printboxes
              );

            var p = m_part?.GetThumbnailFast(options);
            if (p != null)
            {
              m_image = p.ToEto();
            }
          }
          return m_image;
        }
        private set
        {
          if (m_image != value)
            m_image = value;
        }
      }
      /// <summary>
      /// Parts are passed to NestingManager by this name, so an item without a part yields an empty
      /// string.
      /// </summary>
      public string Name => m_part?.Name ?? "";

      public PartDataStoreItem(PatternPart part, bool isChecked = false)
      {
        m_part = part;
        m_isChecked = isChecked;
      }
    }

    readonly Color SheetColor = Colors.White;
    readonly Color LineColor = Colors.Black;
    readonly Color FillColor = Color.FromArgb(54, 177, 130, 255);
    /// <summary>
    /// Pixel margin kept around the sheet on whichever axis limits the preview scale.
    /// </summary>
    readonly double SheetPadding = 10;

    /// <summary>
    /// Sheet dimensions in document model units, as shown by the unit labels; the preview ImageView
    /// is also sized from the initial 680 by 680.
    /// </summary>
    Size m_sheetSize = new Size(680, 680);
    PartManager m_partManager;
    private readonly GridView m_partsGrid = new GridView
    {
      ID = "m_partsGrid",
      Columns =
      {
        new GridColumn { DataCell = new CheckBoxCell("Checked"), Editable = true },
        new GridColumn { DataCell = new ImageViewCell("Image"), HeaderText = "Preview", Editable = false },
        new GridColumn { DataCell = new TextBoxCell("Name"), HeaderText = "Name", Editable = false }
      },
      Height = 400
    };
    /// <summary>
    /// The same list instance becomes the grid's DataStore, so changes to items show once their
    /// rows are reloaded.
    /// </summary>
    private List<PartDataStoreItem> m_partsDataStore = new List<PartDataStoreItem>();
    /// <summary>
    /// Pixels per model unit in the preview; m_sheetOrigin is the pixel position of the sheet's
    /// top-left corner.
    /// </summary>
    float m_scale = 1;
    PointF m_sheetOrigin = new PointF(0, 0);
    /// <summary>
    /// Placement of each part from the last nesting; an empty dictionary means there is no nesting
    /// to keep or draw.
    /// </summary>
    Dictionary<PatternPart, Transform> m_partsTransform = new Dictionary<PatternPart, Transform>();
    bool m_inhibitEvents = false;
    /// <summary>
    /// Last accepted size key, restored when the user declines to discard a nesting.
    /// </summary>
    string m_selectedSizeKey;

    GroupBox m_partsGroupBox;
    GroupBox m_sheetGroupBox;
    GroupBox m_exportGroupBox;

    ImageView m_imageView;
    CheckBox m_selectAllCheck;
    DropDown m_sizeCombo;
    CustomEtoNumericStepper m_widthUpDown;
    CustomEtoNumericStepper m_heightUpDown;
    Button m_nestButton;
    Button m_exportBtn;
    Button m_cancelBtn;
    DropDown m_exportersCombo;

    public NestPartsDialog(PartManager partManager, RhinoDoc doc)
    {
      m_doc = doc;
      m_partManager = partManager;

      // Controls must exist before FillForm fills them, and scale and origin must be set before
      // SetBackground draws the sheet.
      InitializeComponent();
      FillForm();
      LocalizeForm();
      UpdateScale();
      SetBackground();

      m_nestButton.Click += OnNestClicked;
      m_partsGrid.CellEdited += OnPartsListCellEdited;
      m_selectAllCheck.CheckedChanged += OnSelectAllChecked;
      m_widthUpDown.ValueChanged += OnNumericSteppersValueChanged;
      m_heightUpDown.ValueChanged += OnNumericSteppersValueChanged;
      // The starting key is captured before the handler is attached, so the first change can still
      // be reverted.
      m_selectedSizeKey = m_sizeCombo.SelectedKey;
      m_sizeCombo.SelectedValueChanged += OnSizeComboSelValueChanged;
      m_exportersCombo.SelectedValueChanged += (s, e) => { m_exporter = IxdeTo.PostProcessor.Exporters[m_exportersCombo.SelectedKey]; RefillConfigList(); };
      m_customBtn.Click += OnCustomClicked;
      m_exportBtn.Click += OnExportClicked;
      m_cancelBtn.Click += (s, e) => Close();
    }
    protected override void LocalizeForm()
    {
      base.LocalizeForm();

      Title = I18n.Tr("Nest parts");

      m_partsGrid.Columns[1].HeaderText = I18n.Tr("Preview");
      m_partsGrid.Columns[2].HeaderText = I18n.Tr("Name");
    }

    public override void SetDefaultButton()
    {
      DefaultButton = m_cancelBtn;
    }

    /// <summary>
    /// Only exporters with SupportsNesting are listed; m_exporter is looked up by the selected key,
    /// so at least one such exporter must exist.
    /// </summary>
    protected override void FillForm()
    {
      foreach (KeyValuePair<string, IExporter> pair in PostProcessor.Exporters)
      {
        if (pair.Value.SupportsNesting)
        {
          m_exportersCombo.Items.Add(pair.Value.Identifier, pair.Value.Identifier);
        }
      }
      m_exportersCombo.SelectedIndex = 0;
      m_exporter = PostProcessor.Exporters[m_exportersCombo.SelectedKey];

      base.FillForm();

      // Fill the parts grid
      var parts = m_partManager.GetPatternParts(PartManager.VisibleState.Visible);
      m_partsDataStore.Clear();
      foreach (var part in parts)
      {
        m_partsDataStore.Add(new PartDataStoreItem(part));
      }
      m_partsGrid.DataStore = m_partsDataStore;

      // Sizes are listed only when the document has a grading table; without one, SelectedKey
      // stays null and nesting and export use an empty size code.
      var grader = GradeProcessor.FromDoc(m_doc);
      if (grader != null && grader.Table != null)
      {
        foreach (var size in grader.Table.Sizes)
        {
          m_sizeCombo.Items.Add(size.Name, size.Name);
        }
        m_sizeCombo.SelectedKey = grader.Table.SampleSizeName;
      }
    }
    protected override void MapEvents()
    {

    }
    /// <summary>
    /// Picks the smaller of the two axis scales so the whole sheet fits, then pads that axis and
    /// centres the other. Example: a 690 by 690 view with a 1360 by 680 sheet gives scaleX =
    /// 670/1360 ≈ 0.493 and scaleY ≈ 0.985, so x = 10 and y = (690 − 335)/2 ≈ 177.5.
    /// </summary>
    void UpdateScale()
    {
      var scaleX = ((m_imageView.Width) - (2 * SheetPadding)) / m_sheetSize.Width;
      var scaleY = ((m_imageView.Height) - (2 * SheetPadding)) / m_sheetSize.Height;
      if (scaleX <= scaleY)
      {
        m_scale = (float)scaleX;
        m_sheetOrigin = new PointF((float)SheetPadding, (m_imageView.Height - (m_sheetSize.Height * m_scale)) * 0.5f);
      }
      else
      {
        m_scale = (float)scaleY;
        m_sheetOrigin = new PointF((m_imageView.Width - (m_sheetSize.Width * m_scale)) * 0.5f, (float)SheetPadding);
      }
    }
    /// <summary>
    /// Draws only the empty sheet, replacing any nesting drawn in the preview.
    /// </summary>
    void SetBackground()
    {
      Bitmap background = new Bitmap(m_imageView.Size, PixelFormat.Format32bppRgb);


      using (Graphics g = new Graphics(background))
      {
        g.AntiAlias = true;

        var sheetRectangle = new RectangleF(m_sheetOrigin, m_sheetSize * m_scale);

        g.Clear(SystemColors.Control);
        g.FillRectangle(SheetColor, sheetRectangle);
        g.DrawRectangle(Colors.Black, sheetRectangle);
      }
      m_imageView.Image = background;

      var test = m_imageView.Image.Width;
    }

    /// <summary>
    /// Recomputes the select-all box from the rows; the guard keeps OnSelectAllChecked from
    /// rewriting every row as a result.
    /// </summary>
    void OnPartsListCellEdited(object sender, GridViewCellEventArgs evt)
    {
      if (m_inhibitEvents)
        return;

      int checkedCount = 0;
      foreach (var p in m_partsDataStore)
      {
        if (p.Checked)
          checkedCount++;
      }

      m_inhibitEvents = true;
      m_selectAllCheck.Checked = m_partsDataStore.Count == checkedCount;
      m_inhibitEvents = false;
    }
    void OnSelectAllChecked(object sender, EventArgs e)
    {
      if (m_inhibitEvents)
        return;

      m_inhibitEvents = true;
      for (int i = 0; i < m_partsDataStore.Count; i++)
      {
        // An indeterminate (null) select-all state counts as unchecked.
        m_partsDataStore[i].Checked = m_selectAllCheck.Checked.GetValueOrDefault();
        // Each row is reloaded so its checkbox shows the new value.
        m_partsGrid.ReloadData(i);
      }
      m_inhibitEvents = false;
    }

    void OnNumericSteppersValueChanged(object sender, EventArgs e)
    {
      // While inhibited, which includes the time the message box is open and any programmatic
      // reset, the steppers snap back to the current sheet size.
      if (m_inhibitEvents)
      {
        m_widthUpDown.Value = m_sheetSize.Width;
        m_heightUpDown.Value = m_sheetSize.Height;
        return;
      }
      // Clear the nesting and inform the user
      if (m_partsTransform.Count > 0)
      {
        m_inhibitEvents = true;
        var button = MessageBox.Show(I18n.Tr("Changing sheet dimensions will delete the current nesting.\n Do you want to proceed?"), MessageBoxButtons.YesNo, MessageBoxType.Information);
        if (button != DialogResult.Yes)
        {
          m_widthUpDown.Value = m_sheetSize.Width;
          m_heightUpDown.Value = m_sheetSize.Height;
          m_inhibitEvents = false;
          return;
        }
        m_inhibitEvents = false;
      }

      // Any nesting is dropped, because its placements were computed for the old sheet.
      m_partsTransform.Clear();

      double width = m_widthUpDown.Value;
      double height = m_heightUpDown.Value;

      // The int casts truncate, so 120.7 becomes 120.
      m_sheetSize = new Size((int)width, (int)height);
      UpdateScale();
      SetBackground();
    }
    /// <summary>
    /// Hooked to SelectedValueChanged, so the prompt appears after a new size is picked; answering
    /// No restores the previous size.
    /// </summary>
    void OnSizeComboSelValueChanged(object sender, EventArgs e)
    {
      if (m_inhibitEvents)
      {
        return;
      }
      // Clear the nesting
      if (m_partsTransform.Count > 0)
      {
        m_inhibitEvents = true;
        var button = MessageBox.Show(I18n.Tr("Changing selected size will delete the current nesting.\n Do you want to proceed?"), MessageBoxButtons.YesNo, MessageBoxType.Information);
        if (button != DialogResult.Yes)
        {
          // Restoring the key raises SelectedValueChanged again, and the inhibit flag makes that
          // call return at once.
          m_sizeCombo.SelectedKey = m_selectedSizeKey;
          m_inhibitEvents = false;
          return;
        }
        m_inhibitEvents = false;
      }

      m_selectedSizeKey = m_sizeCombo.SelectedKey;
      m_partsTransform.Clear();
      // The preview goes back to the empty sheet because the nesting was just cleared.
      SetBackground();
    }

    /// <summary>
    /// Collects the names of the checked parts and validates them with CheckPartsToNest, where a
    /// non-empty string aborts. It then nests on a task while a modal progress dialog is shown, and
    /// on success stores and draws the placements.
    /// </summary>
    void OnNestClicked(object sender, EventArgs e)
    {
      Curve curve = default;

      UpdateScale();

      var selectedPartNames = new List<string>();
      foreach (var item in m_partsDataStore)
      {
        if (item.Checked)
          selectedPartNames.Add(item.Name);
      }
      // Nest 
      var selectedSizeCode = m_sizeCombo.SelectedKey ?? "";
      NestingManager nester = new NestingManager(m_partManager, selectedPartNames, selectedSizeCode, m_sheetSize);
      string err = nester.CheckPartsToNest();
      if (!string.IsNullOrEmpty(err))
      {
        MessageBox.Show(err, MessageBoxType.Error);
        return;
      }
      bool errorDuringNesting = false;
      Dictionary<PatternPart, Transform> transformDict = null;

      using (var dialog = new BlockingNestingDialog())
      {
        var tokenSource = new CancellationTokenSource();
        var token = tokenSource.Token;

        int totalIterations = nester.GetTotalIterations();

        dialog.ProgressBar.MaxValue = totalIterations;

        // Actual background task
        var backgroundTask = new Task(() =>
        {
          // transformDict and err are captured and written by the task, then read after the modal
          // dialog returns.
          transformDict = nester.NestParts(out err, totalIterations, tokenSource, dialog.ProgressBar);
        },
        token);

        dialog.BackgroundTask = backgroundTask;
        dialog.TokenSource = tokenSource;

        EtoUtils.ShowModalEto(dialog);

        // Any other termination, such as cancellation, leaves without a message and keeps the
        // previous nesting.
        if (dialog.TaskStatus != BlockingDialog.TerminationStatus.RunToCompletion)
        {
          errorDuringNesting = true;
        }
      }

      if (errorDuringNesting)
      {
        return;
      }

      // A null result means nesting failed, and the message set by NestParts is shown when
      // present.
      if (transformDict == null)
      {
        if (!string.IsNullOrEmpty(err))
        {
          MessageBox.Show(err, MessageBoxType.Error);
        }
        return;
      }

      // The preview is rebuilt from scratch: the empty sheet as in SetBackground, then each placed
      // part.
      m_partsTransform = transformDict;
      // Draw the new parts transforms stored in m_partsTransform
      var q = new RectangleF(m_sheetOrigin, m_sheetSize * m_scale);
      Bitmap background = new Bitmap(m_imageView.Size, PixelFormat.Format32bppRgba);
      using (Graphics g = new Graphics(background))
      {
        g.Clear(SystemColors.Control);
        g.FillRectangle(SheetColor, q);
        g.DrawRectangle(Colors.Black, q);

        foreach (var pair in m_partsTransform)
        {
          IxdeTo.NestingUtils.GetNestCurve(m_partManager, pair.Key.Name, selectedSizeCode, out curve);
          // The nest curve is duplicated so that transforming it leaves the curve returned by
          // GetNestCurve unchanged.
          var c = curve.DuplicateCurve();
          c.Transform(pair.Value);

          var path = ToGraphicsPath(c, q);
          // Parts whose polyline has no points are skipped.
          if (path == null || path == null || path.Length < 1)
            continue;

          g.FillPolygon(FillColor, path);
          g.DrawPolygon(LineColor, path);
        }
      }

      // Update the preview with the nesting
      m_imageView.Image = background;
      m_imageView.Invalidate();
    }
    /// <summary>
    /// Converts the curve to a polyline and maps each point to preview pixels, flipping Y because
    /// model Y grows upward and image Y grows downward. With origin (10,10), scale 1 and sheet
    /// height 680, the model point (0,0) maps to (10,690), the sheet's bottom-left corner.
    /// </summary>
    PointF[] ToGraphicsPath(Curve curve, RectangleF sheet)
    {
      var c = GeometryUtility.CurveToPolyline(curve);
      var points = new PointF[c.PointCount];
      for (int i = 0; i < c.PointCount; i++)
      {
        var p = c.Point(i);
        var pointOnSheet = new PointF(m_sheetOrigin.X + ((float)p.X * m_scale), m_sheetOrigin.Y + ((m_sheetSize.Height - (float)p.Y) * m_scale));
        points[i] = pointOnSheet;
      }
      return points;
    }

    void OnExportClicked(object sender, EventArgs e)
    {
      // Ask the user for a file
      var fileName = Path.GetFileNameWithoutExtension(m_doc.Name);
      var exporter = PostProcessor.Exporters[m_exportersCombo.SelectedKey];
      var filter = exporter.Identifier;
      var extension = exporter.FileExtension;
      var defaultName = fileName + "_NestedParts" + extension;
      using (var dlg = new Eto.Forms.SaveFileDialog())
      {
        dlg.Filters.Add(new FileFilter(filter, extension));
        dlg.Title = I18n.Tr("Please choose where to save the nesting");
        dlg.FileName = defaultName;
        dlg.CurrentFilterIndex = 0;

        var result = dlg.ShowDialog(this);
        if (result != DialogResult.Ok)
        {
          return;
        }
        fileName = dlg.FileName;
      }

      // Pass the new transforms to the actual export function
      var configs = exporter.GetConfigurations();
      // The combo index is used directly into GetConfigurations, so the combo must list
      // configurations in that same order.
      var exportConfig = configs[m_configCombo.SelectedIndex];
      exportConfig.ExportSizeCode = this.m_expSizeCodeCheck.Checked.GetValueOrDefault();

      // The print-box flag is copied only when its checkbox is enabled; otherwise the
      // configuration keeps its own value.
      if (m_expPrintboxCheck.Enabled)
      {
        exportConfig.ExportPrintBox = this.m_expPrintboxCheck.Checked.GetValueOrDefault();
      }

      var selectedSizeCode = m_sizeCombo.SelectedKey ?? "";
      // Exports the placements and sheet size currently stored, as the preview shows them.
      exporter.ExportNestedParts(
        fileName,
        m_doc,
        exportConfig,
        selectedSizeCode,
        m_partsTransform,
        m_sheetSize);
    }

    /// <summary>
    /// Sizes the preview to the sheet plus padding and builds three groups: parts, export with the
    /// sheet steppers inside, and the preview. The size row appears only under the same
    /// grading-table condition FillForm uses to fill the combo.
    /// </summary>
    void InitializeComponent()
    {
      this.Padding = EtoUtils.DialogPadding;

      // Widgets
      m_imageView = new ImageView
      {
        Width = m_sheetSize.Width + (int)SheetPadding,
        Height = m_sheetSize.Height + (int)SheetPadding
      };
      this.m_selectAllCheck = new CheckBox { Text = I18n.Tr("Select all") };
      this.m_sizeCombo = new DropDown();
      this.m_exportBtn = new Button { Text = I18n.Tr("Export") };
      this.m_cancelBtn = new Button { Text = I18n.Tr("Cancel") };
      this.m_nestButton = new Button { Text = I18n.Tr("Start nesting") };
      m_widthUpDown = new CustomEtoNumericStepper { Value = m_sheetSize.Width };
      m_heightUpDown = new CustomEtoNumericStepper { Value = m_sheetSize.Height };

      var partsGroupBoxContent = EtoUtils.CreateTableLayout();
      partsGroupBoxContent.Rows.Add(m_selectAllCheck);
      partsGroupBoxContent.Rows.Add(m_partsGrid);
      var grader = GradeProcessor.FromDoc(m_doc);
      if (grader != null && grader.Table != null)
      {
        partsGroupBoxContent.Rows.Add(TableLayout.Horizontal(EtoUtils.ControlSpacing, new Label { Text = I18n.Tr("Nesting size") }, new TableCell(m_sizeCombo, true)));
      }
      partsGroupBoxContent.Rows.Add(new TableRow(m_nestButton));
      m_partsGroupBox = EtoUtils.CreateGroupBox(partsGroupBoxContent, I18n.Tr("Parts"));
      var sheetGroupBoxContent = EtoUtils.CreateTableLayout();
      var unitsCode = Units.GetShortName(m_doc.ModelUnitSystem);
      sheetGroupBoxContent.Rows.Add(new TableRow(
        I18n.Tr("Width"),
        new TableCell(m_widthUpDown, true),
        new Label { Text = unitsCode }
        ));
      sheetGroupBoxContent.Rows.Add(new TableRow(
        I18n.Tr("Height"),
        new TableCell(m_heightUpDown, true),
        new Label { Text = unitsCode }
        )
      );
      m_sheetGroupBox = EtoUtils.CreateGroupBox(sheetGroupBoxContent, I18n.Tr("Sheet"));

      var exportGroupBoxContent = EtoUtils.CreateTableLayout();
      m_exportersCombo = new DropDown();
      m_configCombo = new DropDown();
      m_customBtn = new Button
      {
        Height = 24,
        Width = 24,
        Image = EtoUtils.ToEto(Icons.ic_config_24)
      };
      var configureRow = TableLayout.Horizontal(EtoUtils.ControlSpacing, new TableCell(m_configCombo, true), m_customBtn);
      m_expSizeCodeCheck = new CheckBox();
      m_expPrintboxCheck = new CheckBox();
      var reportRow = TableLayout.Horizontal(EtoUtils.ControlSpacing, m_expSizeCodeCheck, m_expPrintboxCheck);
      exportGroupBoxContent.Rows.Add(m_exportersCombo);
      exportGroupBoxContent.Rows.Add(configureRow);
      exportGroupBoxContent.Rows.Add(reportRow);
      exportGroupBoxContent.Rows.Add(m_sheetGroupBox);
      exportGroupBoxContent.Rows.Add(null);
      exportGroupBoxContent.Rows.Add(m_exportBtn);
      m_exportGroupBox = EtoUtils.CreateGroupBox(exportGroupBoxContent, I18n.Tr("Export"));

      // Table layout
      var rightPanel = EtoUtils.CreateTableLayout();
      rightPanel.Rows.Add(m_partsGroupBox);
      rightPanel.Rows.Add(m_exportGroupBox);

      var leftPanel = EtoUtils.CreateTableLayout();
      leftPanel.Rows.Add(m_imageView);

      var content = EtoUtils.CreateTableLayout();
      content.Rows.Add(new TableRow(rightPanel, leftPanel));
      Content = content;
    }
  }
}
