/*
 * Lets the user draw processing areas over each pattern part on a canvas, give every drawn entity
 * a processing from an editable palette, save the result into the parts and export a PDF report.
 * Each part has a CanvasModel in m_partModels, keyed by part name and seeded from the part's
 * stored applications. UpdateUnsavedData turns all models into the static PartLocalProcAppls,
 * which drives the grid previews and SaveData. SaveData clears and re-adds every part's
 * applications, so it must follow UpdateUnsavedData. m_inhibitEvents mutes handlers while controls
 * are filled in code, and the report runs on a background task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using Eto.Forms;
using Eto.Drawing;
using IxdeTo;
using IxdeTo.PostProcess;
using Rhino;
using Rhino.UI;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Input;
using Rhino.ApplicationSettings;

using IxdeTo.Parts;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;
using PdfSharp;
using static IxdeTo.PostProcess.PdfReporter;

using EtoColor = Eto.Drawing.Color;
using SysDraw = System.Drawing;
using SysDrawCol = System.Drawing.Color;

namespace FenreRio.UX
{
  /// <summary>
  ///  Modal dialog for setting the processing area of parts. 
  ///  Pattern is shown with a preview of each processed part (and fit to page option)
  ///  New processings can be added to a palette
  ///  Allows for the generation of a PDF report
  /// </summary>
  public class ProcessingAreasDialog : PatternNodeEtoDialog
  {


    /// <summary>
    /// helper class to make insertion of a row in the data store easier
    /// </summary>
    public class PartDataStoreItem : INotifyPropertyChanged
    {
      /// <summary>
      /// Set by the constructor and by the Part setter; every getter and RefreshImagePreview
      /// tolerate null and then yield no image and an empty name.
      /// </summary>
      private PatternPart m_part;        // the part bound to the row
      /// <summary>
      /// Backs the checkbox column; only rows with this set enable the Report button and reach the
      /// report.
      /// </summary>
      private bool m_isChecked;          // whether the checkbox is checked or not
      /// <summary>
      /// Computed once per row from PartPreviewPixelSize, the same value that sizes the Preview
      /// column, so thumbnails fit the column.
      /// </summary>
      private readonly int m_defaultPartPreviewSize = Utility.ScalePixels(PartPreviewPixelSize);     // the default size of the image if none has been set
      /// <summary>
      /// Stays null until first read; RefreshImagePreview later replaces it with a copy that
      /// carries processing markers.
      /// </summary>
      private Bitmap m_image;            // the image to be shown in the column

      // mandatory in order to update automatically the grid display
      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// Raises PropertyChanged only on a real change, so assigning the same part does not redraw
      /// the row.
      /// </summary>
      public PatternPart Part
      {
        get { return m_part; }
        set
        {
          if (m_part != value)
          {
            m_part = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Part)));
          }
        }
      }

      /// <summary>
      /// The equality check keeps a grid update from firing when the value is unchanged.
      /// </summary>
      public bool Checked
      {
        get { return m_isChecked; }
        set
        {
          if (m_isChecked != value)
          {
            m_isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Checked)));
          }
        }
      }

      /// <summary>
      /// Lazily builds the first thumbnail the first time the grid asks for it, marked with the
      /// part's processings.
      /// </summary>
      public Bitmap Image
      {
        get
        {
          // A failed thumbnail leaves m_image null, so the next read tries again.
          if (m_image == null)
          {
            // The -1 argument is passed as shown; only the size and Mark.Processings differ from
            // the preview built in RefreshImagePreview.
            PartThumbnailOptions options = new PartThumbnailOptions(m_defaultPartPreviewSize, -1, PartThumbnailOptions.Mark.Processings);

            SysDraw.Bitmap img = m_part?.GetThumbnailFast(options);
            if (img != null)
              m_image = EtoUtils.ToEto(img);
          }

          return m_image;
        }
        // Private so only RefreshImagePreview can swap the picture; raising PropertyChanged is
        // what makes the bound grid redraw the cell.
        private set
        {
          if (m_image != value)
          {
            m_image = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image)));
          }
        }
      }

      /// <summary>
      /// Also serves as the key into PartLocalProcAppls and m_partModels, so it must match the
      /// part's name.
      /// </summary>
      public string Name
      {
        get { return m_part?.Name ?? ""; }
      }


      /// <summary>
      /// No thumbnail is built here; it is deferred to the first Image read.
      /// </summary>
      public PartDataStoreItem(PatternPart part, bool isChecked = false)
      {
        m_part = part;
        m_isChecked = isChecked;
      }

      /// <summary>
      /// Regenerate part image factoring in any processing area
      /// </summary>
      public void RefreshImagePreview(List<ProcessingApplication> procAppls, BoundingBox bbox)
      {
        // Nothing to draw without a part; the current image is kept.
        if (m_part == null)
          return;

        // Built without Mark.Processings; the processings are shown instead by the coloured
        // squares drawn below.
        PartThumbnailOptions options = new PartThumbnailOptions(m_defaultPartPreviewSize, -1);
        // bbox comes from m_usedBBox: empty in fit-to-page mode, the whole pattern's box in
        // uniform-scale mode, so all previews share one scale there.
        options.OverrideBox = bbox;

        System.Drawing.Bitmap img = m_part?.GetThumbnailFast(options);
        if (img == null)
          return;

        // partial processing bar
        Bitmap bitmap = new Bitmap(EtoUtils.ToEto(img));

        // Drawing goes into a copy of the thumbnail, which then replaces the row image.
        using (Graphics g = new Graphics(bitmap))
        {
          // Each square is a tenth of the bitmap width, so an 80-pixel image gets 8-pixel squares.
          double barWidth = bitmap.Width * 0.1;
          double x = 0;    // for now, emphasis on horizonal 
          // One square per processing application, laid left to right along the top edge: three
          // applications give squares at x = 0, 8 and 16 on an 80-pixel image.
          foreach (ProcessingApplication procAppl in procAppls)
          {
            SolidBrush brush = new SolidBrush(EtoUtils.ToEto(procAppl.DrawColor));
            // Squares are barWidth on both sides, cast to int, so fractional widths are truncated.
            Rectangle rect = new Rectangle((int)x, 0, (int)barWidth, (int)barWidth);
            g.FillRectangle(brush, rect);

            x += barWidth;
          }
        }

        // Goes through the private setter so PropertyChanged refreshes the grid cell.
        Image = bitmap;
      }

    }

    // GUI
    private CustomToggleButton m_fitToPattBtn = new CustomToggleButton(false, SystemColors.Highlight, SystemColors.ControlBackground)
    {
      ID = "m_worldBtn",
      Width = 100,
      Height = 23
    };
    /// <summary>
    /// Paired with m_fitToPattBtn as a two-way radio in InitializeComponent; this button starts
    /// checked, so the dialog opens in fit-to-page mode.
    /// </summary>
    private CustomToggleButton m_fitToPageBtn = new CustomToggleButton(false, SystemColors.Highlight, SystemColors.ControlBackground)
    {
      ID = nameof(m_fitToPageBtn),
      Width = 100,
      Height = 23
    };
    /// <summary>
    /// Left panel holds the parts list and view toggles, right panel the drawing toolbar and
    /// canvas; the left side cannot shrink below 250 pixels.
    /// </summary>
    private Splitter m_firstColumnSplitter = new Splitter();
    private CheckBox m_selectAllPartsChk = new CheckBox() { ID = nameof(m_selectAllPartsChk), Text = "Select all for report" };
    /// <summary>
    /// LocalizeForm sets header text on Columns[1] and Columns[2] by index, so reordering the
    /// columns means updating it too.
    /// </summary>
    private GridView m_partsGrid = new GridView()
    {
      ID = nameof(m_partsGrid),
      Columns =         // must follow the order in PartDataStoreItem
      {
        new GridColumn()
        {
          // Column 0 is also handled by OnPartGridCellClick, which toggles Checked itself and
          // keeps the select-all box in step.
          DataCell = new CheckBoxCell(nameof(PartDataStoreItem.Checked)),
          Editable = true
        },
        new GridColumn()
        {
          DataCell = new ImageViewCell(nameof(PartDataStoreItem.Image)),
          HeaderText = "Preview",
          Editable = false,
          Width = Utility.ScalePixels(PartPreviewPixelSize)
        },
        new GridColumn()
        {
          DataCell = new TextBoxCell(nameof(PartDataStoreItem.Name)),
          HeaderText = "Name",
          Editable = false
        },
      },
      Height = 400
    };
    private Button m_reportBtn = new Button() { ID = nameof(m_reportBtn), Text = "Report" };
    private GroupBox m_partsBox = new GroupBox() { ID = nameof(m_partsBox), Text = "Parts" };

    // drawing tools
    private Button m_polylineBtn = new Button() { ID = nameof(m_polylineBtn), Height = 23, Width = 23 };
    private Button m_curveBtn = new Button() { ID = nameof(m_curveBtn), Height = 23, Width = 23 };
    private Button m_rectBtn = new Button() { ID = nameof(m_rectBtn), Height = 23, Width = 23 };
    private Button m_polygonBtn = new Button() { ID = nameof(m_polygonBtn), Height = 23, Width = 23 };
    private Button m_textBtn = new Button() { ID = nameof(m_textBtn), Height = 23, Width = 23 };
    private Button m_importBtn = new Button() { ID = nameof(m_importBtn), Height = 23, Width = 23 };
    private Button m_deleteDrawableBtn = new Button() { ID = nameof(m_deleteDrawableBtn), Height = 23, Width = 23 };
    private CheckBox m_snapTocurvesChk = new CheckBox() { ID = nameof(m_snapTocurvesChk), Text = "Snap to part curves" };
    /// <summary>
    /// Its text is rewritten by OnCanvasDrawModeChanged to tell the user how to finish the current
    /// drawing.
    /// </summary>
    private Label m_drawModeLbl = new Label() { ID = "m_navigateModeLbl", Text = "Navigate mode", VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Hosts the drawables of the currently selected part; its model is swapped in
    /// OnPartGridSelectionChanged.
    /// </summary>
    private Canvas m_canvas = new Canvas();

    // palette
    private GroupBox m_paletteBox = new GroupBox() { ID = nameof(m_paletteBox), Text = "Processing palette", Width = 200 };
    private Button m_addProcessingBtn = new Button() { ID = nameof(m_addProcessingBtn), Height = 23, Width = 23 };
    private Button m_deleteProcessingBtn = new Button() { ID = nameof(m_deleteProcessingBtn), Height = 23, Width = 23 };
    /// <summary>
    /// Bound to m_processingPaletteSource in SetListBoxDataStore and shows each processing's Name.
    /// </summary>
    private ZalmedexListBox<Processing> m_processingsListBox = new ZalmedexListBox<Processing>(nameof(Processing.Name)) { ID = nameof(m_processingsListBox), Height = 300 };

    // processing
    private Label m_procNameLbl = new Label() { Text = "Name", VerticalAlignment = VerticalAlignment.Center };
    private TextBox m_procNameTxt = new TextBox();
    private Label m_procColorLbl = new Label() { Text = "Color", VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Built in InitializeComponent, since it needs the dialog as owner; the constructor runs that
    /// before MapEvents subscribes to it.
    /// </summary>
    private CustomColorPicker m_procColorPicker;
    private Label m_procLineWidthLbl = new Label() { Text = "Line Width", VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Line width is limited to whole steps between 1 and 100.
    /// </summary>
    private CustomEtoNumericStepper m_procLineWidthUpDown = new CustomEtoNumericStepper() { MinValue = 1, MaxValue = 100, Increment = 1 };
    private Label m_procFontLbl = new Label() { Text = "Font", VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Its text is replaced with the selected processing's font family and size, or "[Unset]" when
    /// it has no font.
    /// </summary>
    private Button m_procFontBtn = new Button() { Text = "Arial (12.0)" };
    private TextArea m_procTextTxt = new TextArea();

    // applied processing
    private GroupBox m_appliedProcBox = new GroupBox() { ID = nameof(m_appliedProcBox), Text = "Applied processing", Width = 200, Height = -1 };
    private Label m_appliedProcLbl = new Label() { ID = nameof(m_appliedProcLbl), Text = "Processing", VerticalAlignment = VerticalAlignment.Center };
    private DropDown m_appliedProcCombo = new DropDown() { ID = nameof(m_appliedProcCombo) };

    // notes
    private GroupBox m_notesBox = new GroupBox() { ID = nameof(m_notesBox), Text = "Notes", Height = -1 };
    private TextArea m_notesTxt = new TextArea() { ID = nameof(m_notesTxt), Height = 150 };


    /// <summary>
    /// Its visibility doubles as the "report running" flag read by NotifyOngoingReportGeneration.
    /// </summary>
    private ProgressBar m_reportProgressBar = new ProgressBar() { ID = nameof(m_reportProgressBar), Indeterminate = true, Width = 200, Visible = false };
    private Button m_cancelBtn = new Button() { ID = nameof(m_cancelBtn), Text = "Cancel" };
    private Button m_okBtn = new Button() { ID = nameof(m_okBtn), Text = "OK" };
    /// <summary>
    /// Logical size of the part previews, scaled with Utility.ScalePixels for both the Preview
    /// column width and the thumbnails.
    /// </summary>
    internal const int PartPreviewPixelSize = 80;

    // telling generate report whether or not outside notes or entities may have to be saved
    public static Dictionary<string, List<ProcessingApplication>> PartLocalProcAppls = new Dictionary<string, List<ProcessingApplication>>();

    // miscellanea
    private RhinoDoc m_doc;
    /// <summary>
    /// Bound to the grid; rows follow the order of GetPatternParts(VisibleState.All), which
    /// OnPartGridSelectionChanged relies on to map a row back to its part.
    /// </summary>
    private ObservableCollection<PartDataStoreItem> m_partsDataStore = new ObservableCollection<PartDataStoreItem>();         // listing parts
    private ObservableCollection<Processing> m_processingPaletteSource = new ObservableCollection<Processing>();      // listing available processing
    /// <summary>
    /// Checked by the select-all, grid selection, palette selection, view toggle, notes and
    /// UpdateModel handlers; set around code that changes controls so those changes don't run the
    /// handlers.
    /// </summary>
    private bool m_inhibitEvents;                         // flag to inhibit some events when necessary
    /// <summary>
    /// Updated only in OnProcListSelectionChanged; the text tool and font button read the font and
    /// text from it.
    /// </summary>
    private Processing m_selectedProcessing;              // the processing item selected in the palette
    private PartManager m_partManager;                    // the custom object that handles the parts in the active doc
    private BoundingBox m_patternBBox = BoundingBox.Empty;                    //  bbox of whole pattern, used to match scales when required
    /// <summary>
    /// Going by OnViewModeChanged, this is Empty in fit-to-page mode, which makes models use the
    /// part's own box, and the pattern box in uniform-scale mode.
    /// </summary>
    private BoundingBox m_usedBBox = BoundingBox.Empty;                       // the area that shall be considered when generating a part image: when Uniform Scale active, this is a NonInited BBox; when FitToPage active, the part's bbox
    /// <summary>
    /// Null until a grid row is selected; OnNotesTextChanged uses its name to find the model to
    /// write to.
    /// </summary>
    private PatternPart m_currentPart;
    /// <summary>
    /// Filled for every pattern part by the constructor, so UpdateUnsavedData and SaveData see all
    /// parts, including ones never opened in the canvas.
    /// </summary>
    private Dictionary<string, CanvasModel> m_partModels = new Dictionary<string, CanvasModel>();     // the models associated to parts, to save changes before moving from one part to another (dict name->model)
    /// <summary>
    /// Each image is sized to the smaller canvas side, so OnCanvasResize empties this cache.
    /// </summary>
    private Dictionary<string, Image> m_partImages = new Dictionary<string, Image>();        // the thumbnails of each part, so to avoid redrawing them every time the canvas gets resized
    /// <summary>
    /// Set by every edit to drawables, processings or notes; cleared only by SaveData; makes the
    /// report ask before saving.
    /// </summary>
    private bool m_needsSave;                              // whether data have changed and need to be saved (then invalidate thumbnail)

    /// <summary>
    /// Set by the Cancel and OK paths so OnClosing skips its own validate-and-save pass when
    /// Close() follows.
    /// </summary>
    private bool m_closingByCancel;
    private bool m_closingByConfirm;

    // settings
    private const string PaperSizeKey = "page-size";
    private const string FontNameKey = "font-name";
    private const string FontSizeKey = "pdf-table-font";
    private const string ExportProcKey = "pdf-export-proc";
    private const string ExportPortraitKey = "pdf-export-portrait";
    private const string ViewModeKey = "pdf-view-mode";
    private const string PartsPerPageKey = "parts-per-page";


    /// <summary>
    /// Order matters: InitializeComponent creates the colour picker that MapEvents and
    /// EnableDisableControls use, and FillForm must fill the palette before the selection handler
    /// at the end reads it.
    /// </summary>
    public ProcessingAreasDialog(RhinoDoc doc)
    {
      m_doc = doc;

      InitializeComponent();

      Resizable = true;
      Maximizable = true;

      // transparent bg
      m_canvas.SetBackground(null);
      m_canvas.SelectionColor = EtoUtils.ToEto(AppearanceSettings.SelectedObjectColor);

      // m_patternBBox is taken once here; it is the shared frame used in uniform-scale mode.
      m_partManager = PartManager.AcquireFromDoc(doc);
      m_patternBBox = m_partManager.GetAllPartsBbox("", true, true);

      // PartLocalProcAppls is static, so anything left by an earlier instance is dropped before
      // this one builds its own.
      PartLocalProcAppls.Clear();

      SetupIcons();
      MapEvents();
      FillForm();
      LocalizeForm();
      EnableDisableControls();

      // update canvas models data
      foreach (var p in m_partManager)
      {
        // Preloads a canvas model for every part from its stored applications, so saving never
        // drops parts the user did not open.
        if (p is PatternPart pp)
          GetUpdatedCanvasModel(pp);
      }
      // Called by hand because SetListBoxDataStore selected row 0 while events were muted, which
      // left the processing editors empty.
      OnProcListSelectionChanged(null, null);



    }

    public override void SetDefaultButton()
    {
      DefaultButton = m_okBtn;
    }

    /// <summary>
    /// Fills the parts grid and the processing palette from the managers; selection and checks are
    /// set later in SafeOnShown.
    /// </summary>
    protected override void FillForm()
    {
      m_reportProgressBar.Visible = false;          // an instance of this dialog could have been active on file save

      // part grid
      FillParts();

      // palette
      Processing defaultProc = ProcessingManager.AcquireDefault();
      // The palette lists every processing known to ProcessingManager, the default one included.
      foreach (var p in ProcessingManager.Processings)
      {
        m_processingPaletteSource.Add(p.Value);
      }
      SetListBoxDataStore();

      // control
      m_snapTocurvesChk.Checked = false;
    }

    /// <summary>
    /// Rebuilds the enabled state from the current selections; it is called after nearly every
    /// change in the dialog.
    /// </summary>
    private void EnableDisableControls()
    {
      Processing defaultProc = ProcessingManager.AcquireDefault();
      // Row of the default processing in the palette, so it can never be selected for deletion.
      int defaultRow = new List<object>(m_processingsListBox.DataStore).IndexOf(defaultProc);
      m_deleteDrawableBtn.Enabled = m_canvas.SelectedDrawables.Count > 0;
      // Needs a palette row that is not the default processing.
      m_deleteProcessingBtn.Enabled = m_processingsListBox.SelectedRow != -1 && m_processingsListBox.SelectedRow != defaultRow;
      m_procNameTxt.Enabled = m_processingsListBox.SelectedRow != -1;
      m_procColorPicker.Enabled = m_processingsListBox.SelectedRow != -1;
      m_procLineWidthUpDown.Enabled = m_processingsListBox.SelectedRow != -1;
      // The applied-processing combo and notes apply only to selected drawables, so they stay
      // disabled when nothing is selected.
      m_appliedProcCombo.Enabled = m_canvas.SelectedDrawables.Count > 0;
      m_notesTxt.Enabled = m_canvas.SelectedDrawables.Count > 0;
      // Report stays disabled unless at least one grid row is checked; the loop stops at the first
      // checked row.
      m_reportBtn.Enabled = false;
      foreach (var p in m_partsGrid.DataStore)
      {
        PartDataStoreItem item = p as PartDataStoreItem;
        if (item?.Checked ?? false)
        {
          m_reportBtn.Enabled = true;
          break;
        }
      }
    }


    /// <summary>
    /// Runs after InitializeComponent, overwriting the literal texts with translated ones.
    /// </summary>
    private void LocalizeForm()
    {
      Title = I18n.Tr("Processing Areas");

      m_selectAllPartsChk.Text = I18n.Tr("Select all for report");
      m_selectAllPartsChk.ToolTip = I18n.Tr("Include all parts when generating the report file");
      m_fitToPattBtn.Text = I18n.Tr("Uniform scale");
      m_fitToPageBtn.Text = I18n.Tr("Fit to page");
      // Column 0 is the checkbox column with no header, hence indexes 1 and 2.
      m_partsGrid.Columns[1].HeaderText = I18n.Tr("Preview");
      m_partsGrid.Columns[2].HeaderText = I18n.Tr("Name");

      m_reportBtn.Text = I18n.Tr("Report");

      m_partsBox.Text = I18n.Tr("Parts");

      m_polylineBtn.ToolTip = I18n.Tr("Draw a polyline");
      m_curveBtn.ToolTip = I18n.Tr("Draw a curve");
      m_rectBtn.ToolTip = I18n.Tr("Draw a rectangle");
      m_polygonBtn.ToolTip = I18n.Tr("Draw a polygon");
      m_textBtn.ToolTip = I18n.Tr("Draw a text");
      m_importBtn.ToolTip = I18n.Tr("Import a curve from the model");
      m_deleteDrawableBtn.ToolTip = I18n.Tr("Delete selected entity");
      m_snapTocurvesChk.Text = I18n.Tr("Snap to part curves");
      m_snapTocurvesChk.ToolTip = I18n.Tr("Constrain clicks over the part's boundary");

      m_paletteBox.Text = I18n.Tr("Processing palette");
      m_addProcessingBtn.ToolTip = I18n.Tr("Add processing");
      m_deleteProcessingBtn.ToolTip = I18n.Tr("Delete processing");
      m_procNameLbl.Text = I18n.Tr("Name");
      m_procColorLbl.Text = I18n.Tr("Color");
      m_procLineWidthLbl.Text = I18n.Tr("Line Width");
      m_appliedProcBox.Text = I18n.Tr("Applied processing");
      m_appliedProcLbl.Text = I18n.Tr("Processing");

      m_notesBox.Text = I18n.Tr("Notes");

      m_cancelBtn.Text = I18n.Tr("Cancel");
      m_okBtn.Text = I18n.Tr("OK");
    }

    /// <summary>
    /// Subscriptions happen once, after InitializeComponent has built every control including the
    /// colour picker.
    /// </summary>
    protected override void MapEvents()
    {
      m_selectAllPartsChk.CheckedChanged += OnSelectAllPartsChanged;
      m_partsGrid.SelectionChanged += OnPartGridSelectionChanged;
      m_partsGrid.CellClick += OnPartGridCellClick;
      m_reportBtn.Click += OnGenerateReportClick;

      m_canvas.DrawModeChanged += OnCanvasDrawModeChanged;
      m_canvas.DrawableChanged += OnDrawableChanged;
      m_canvas.SizeChanged += OnCanvasResize;

      m_fitToPageBtn.CheckedChanged += OnViewModeChanged;
      m_rectBtn.Click += OnRectClick;
      m_polylineBtn.Click += OnPolylineClick;
      m_curveBtn.Click += OnCurveClick;
      m_polygonBtn.Click += OnPolygonClick;
      m_textBtn.Click += OnTextClick;
      m_importBtn.Click += OnImportCurveClick;
      m_deleteDrawableBtn.Click += OnDrawableDeleteClick;
      m_snapTocurvesChk.CheckedChanged += OnSnapToggle;

      m_addProcessingBtn.Click += OnProcessingAdd;
      m_deleteProcessingBtn.Click += OnProcessingDelete;
      m_processingsListBox.SelectedRowsChanged += OnProcListSelectionChanged;
      m_procNameTxt.TextChanged += OnProcDetailChanged;
      m_procColorPicker.PropertyChanged += OnProcDetailChanged;
      m_procLineWidthUpDown.ValueChanged += OnProcDetailChanged;
      m_procFontBtn.Click += OnProcFontClicked;
      m_procTextTxt.TextChanged += OnProcDetailChanged;

      m_appliedProcCombo.SelectedIndexChanged += OnAssignedProcessingChanged;
      m_notesTxt.TextChanged += OnNotesTextChanged;

      m_okBtn.Click += ConfirmAndClose;
      m_cancelBtn.Click += CancelAndClose;

      // Delete runs the same path as the delete-entity button, which does nothing when nothing is
      // selected.
      MapKey(Keys.Delete, () => { m_deleteDrawableBtn.PerformClick(); });
      // Escape is taken from closing the dialog and used to abort the current drawing in
      // OnEscapePressed.
      DisableCloseOnEscape();
      MapKey(Keys.Escape, () =>
      {
        OnEscapePressed();
      });
    }

    private void SetupIcons()
    {
      m_polylineBtn.Image = UXUtils.GetEtoBitmap("ic_processing_polyline");
      m_curveBtn.Image = UXUtils.GetEtoBitmap("ic_processing_curve");
      m_rectBtn.Image = UXUtils.GetEtoBitmap("ic_processing_rectangle");
      m_polygonBtn.Image = UXUtils.GetEtoBitmap("ic_processing_polygon");
      m_textBtn.Image = UXUtils.GetEtoBitmap("ic_text_24");
      m_importBtn.Image = UXUtils.GetEtoBitmap("ic_load_24");
      m_deleteDrawableBtn.Image = UXUtils.GetEtoBitmap("ic_processing_delete");

      m_addProcessingBtn.Image = UXUtils.GetEtoBitmap("ic_add_24");
      m_deleteProcessingBtn.Image = UXUtils.GetEtoBitmap("ic_delete_24");
    }

    /// <summary>
    /// Mirrors the canvas mode in the toolbar label and cursor; modes without their own case show
    /// the navigate text and default cursor.
    /// </summary>
    private void OnCanvasDrawModeChanged(object sender, EventArgs e)
    {
      switch (m_canvas.DrawMode)
      {
        case Canvas.Mode.DrawPolyline:
          m_drawModeLbl.Text = I18n.Tr("Draw polyline; Right-click to confirm");
          m_canvas.Cursor = Cursors.Crosshair;
          break;
        case Canvas.Mode.DrawCurve:
          m_drawModeLbl.Text = I18n.Tr("Draw bezier; Right-click to confirm");
          m_canvas.Cursor = Cursors.Crosshair;
          break;
        case Canvas.Mode.DrawRect:
          m_drawModeLbl.Text = I18n.Tr("Draw rectangle");
          m_canvas.Cursor = Cursors.Crosshair;
          break;
        case Canvas.Mode.DrawPolygon:
          m_drawModeLbl.Text = I18n.Tr("Draw polygon; Right-click to confirm");
          m_canvas.Cursor = Cursors.Crosshair;
          break;
        case Canvas.Mode.Navigate:
        default:
          m_drawModeLbl.Text = I18n.Tr("Navigate mode");
          m_canvas.Cursor = Cursors.Default;
          break;
      }
    }

    private void OnRectClick(object sender, EventArgs e)
    {
      // Each drawing button only switches the canvas mode; the entity is reported back through
      // OnDrawableChanged.
      m_canvas.StartDrawing(Canvas.Mode.DrawRect);
    }

    private void OnPolylineClick(object sender, EventArgs e)
    {
      m_canvas.StartDrawing(Canvas.Mode.DrawPolyline);
    }

    private void OnCurveClick(object sender, EventArgs e)
    {
      m_canvas.StartDrawing(Canvas.Mode.DrawCurve);
    }

    private void OnPolygonClick(object sender, EventArgs e)
    {
      m_canvas.StartDrawing(Canvas.Mode.DrawPolygon);
    }
    /// <summary>
    /// Text entities take their font and string from the selected processing, so both must be set
    /// first.
    /// </summary>
    private void OnTextClick(object sender, EventArgs e)
    {
      if (m_selectedProcessing.TextFont == null || string.IsNullOrEmpty(m_selectedProcessing.GeometryText))
      {
        MessageBox.Show(I18n.Tr("The selected processing does not have a valid font and text associated"));
        return;
      }
      m_canvas.StartDrawing(Canvas.Mode.Text);
    }
    /// <summary>
    /// Picks one curve from the Rhino model and copies it onto the canvas, thinning its control
    /// points first.
    /// </summary>
    private  void OnImportCurveClick(object sender, EventArgs e)
    {
      // curve selection
      m_doc.Objects.UnselectAll();

      // Stays null if the pick is cancelled or yields no usable curve; in that case nothing is
      // imported below.
      Curve curve = null;
      PatternNodePushButton((s, evt) =>
      {
        using (GetObject go = new GetObject())
        {
          string prompt = I18n.Tr("Select curve to import");
          go.SetCommandPrompt(prompt);
          go.GeometryFilter = ObjectType.Curve;
          GetResult rc = go.Get();

          // Any result other than an object or a cancel re-prompts with an "invalid object"
          // prefix.
          while (rc != GetResult.Object)
          {
            if (rc == GetResult.Cancel)
              return;

            // re-prompting 
            go.SetCommandPrompt(I18n.Tr("Invalid object selected") + ". " + prompt);
            rc = go.Get();
          }
        
          // Only geometry whose owning object is a CurveObject is accepted; anything else triggers
          // the warning.
          curve = go.Object(0).Object() is CurveObject crv ? crv.Geometry as Curve : null;
          if (curve == null)
          {
            MessageBox.Show(this, I18n.Tr("The selected curve is not valid"), I18n.Tr("Invalid curve"), MessageBoxButtons.OK, MessageBoxType.Warning);
            return;
          }
        }
      });

      NurbsCurve nc = curve?.ToNurbsCurve();
      if (nc == null)
        return;

      // Target count is twice the number of maximum-curvature points, or about one point per 15
      // length units when there are none, but never below degree+1. Example: 4 curvature points on
      // a cubic give max(8, 4) = 8, so a 20-point curve is rebuilt with 8.
      int maxPoints = Math.Max(nc.MaxCurvaturePoints()?.Length * 2 ?? Math.Ceiling(nc.GetLength() / 15).ToInt(), nc.Degree + 1);
      if (nc.Points.Count > maxPoints)
        curve = nc.Rebuild(maxPoints, nc.Degree, true);

      // A false return only writes a note to the command line; the dialog stays usable.
      if (!m_canvas.ImportCurve(curve))
        RhinoApp.WriteLine(I18n.Tr("Some curves could not be imported"));

      // curve selection
      m_doc.Objects.UnselectAll();
    }

    private void OnDrawableDeleteClick(object sender, EventArgs e) 
    {
      // A drawable's id maps to an empty list when the whole drawable should go, or to the ids of
      // its selected grips when only those points should go.
      Dictionary<int, List<int>> toDel = new Dictionary<int, List<int>>();      // dict drawable_id->list_grip_ids
      // For a selected polyline with two selected grips, its entry ends up holding those two grip
      // ids, so only the points are removed and the polyline stays.
      foreach (var id in m_canvas.Model.SelectedDrawableIds)
      {
        var d = m_canvas.Model.GetDrawable(id);
        if (d != null)
        {
          toDel.Add(id, new List<int>());
          if (d is EditableDrawable ed)
          {
            foreach (var o in ed.Grips)
            {
              var g = o.Value;
              if (g.Selected)
              {
                if (toDel.ContainsKey(g.Owner.Id))
                  toDel[g.Owner.Id].Add(g.Id);
                else
                  toDel.Add(g.Owner.Id, new List<int>() { g.Id });
              }

            }
          }
        }
      }

      foreach (var o in toDel)
      {
        // An empty list means the whole drawable is deleted.
        if (o.Value.Count == 0)     // drawable object
          m_canvas.DeleteDrawable(o.Key);
        else                              
        {
          foreach (var g in o.Value)      //grips
            m_canvas.DeleteDrawable(g);
        }
      }

      // Deletions change the part's processing data, so the preview bars and dirty flag are
      // refreshed.
      m_partsGrid.Invalidate();
      UpdateUnsavedData();
      m_needsSave = true;
    }

    private void OnSnapToggle(object sender, EventArgs e)
    {
      // An indeterminate checkbox counts as off.
      m_canvas.SnapEnabled = m_snapTocurvesChk.Checked.GetValueOrDefault();
    }

    /// <summary>
    /// Central callback for canvas entity events: styles new entities, stores processing
    /// attributes, keeps PartLocalProcAppls current and syncs the detail controls with the
    /// selection.
    /// </summary>
    public void OnDrawableChanged(object sender, CanvasDrawable.DrawableEventArgs e)
    {
      switch (e.State)
      {
        // While an entity is still being drawn, its width is scaled by ScaleW2C so the preview
        // matches the processing's world width.
        case CanvasDrawable.DrawableEventArgs.StateType.StartDrawing:
          Processing proc = m_processingsListBox.SelectedItem;
          if (proc != null)
          {
            e.Drawable.DrawColor = EtoUtils.ToEto(proc.Color);
            e.Drawable.LineWidth = (float)(proc.LineWidth * m_canvas.Model.ModelTransforms.ScaleW2C);
          }

          // Text entities copy font, string and size from the palette's selected processing.
          if (e.Drawable is TextDrawable td)
          {
            td.TextFont = m_selectedProcessing.TextFont;
            td.Text = m_selectedProcessing.GeometryText;
            td.FontSize = (float)m_selectedProcessing.FontSize;
          }
          break;

        // Once the entity is finished, the palette's selected processing is stored as its
        // attribute; with no palette row selected none is stored, and saving later stops on the
        // missing processing.
        case CanvasDrawable.DrawableEventArgs.StateType.Added:

          Processing newProc = m_processingsListBox.SelectedItem;
          if (newProc != null)
          {
            m_canvas.Model.SetAttributeForDrawable(e.Drawable.Id, CanvasModel.AttrProcKey, newProc);
            e.Drawable.DrawColor = EtoUtils.ToEto(newProc.Color);
            e.Drawable.LineWidth = (float)newProc.LineWidth;

            UpdateUnsavedData();          // need to refresh processing areas av
            m_partsGrid.Invalidate();
            m_needsSave = true;
          }

          break;

        case CanvasDrawable.DrawableEventArgs.StateType.Deleted:
          {
            // Attributes are removed with the entity so later scans don't find stale processing or
            // notes.
            m_canvas.Model.DeleteAttributesForDrawable(e.Drawable.Id);
            UpdateUnsavedData();          // need to refresh processing areas av
            m_partsGrid.Invalidate();
            m_needsSave = true;
          }
          break;
        case CanvasDrawable.DrawableEventArgs.StateType.DeselectAll:
          // Clearing notes while nothing is selected is safe because OnNotesTextChanged ignores
          // edits with no selection.
          m_notesTxt.Text = "";
          EnableDisableControls();
          break;
        // Selection refreshes the combo and notes to show the last selected entity.
        case CanvasDrawable.DrawableEventArgs.StateType.Selected:
          EnableDisableControls();
          FillDrawableDetails();
          break;
        case CanvasDrawable.DrawableEventArgs.StateType.Error:
          Logger.Error("Error while operating with a drawable.");
          break;
        case CanvasDrawable.DrawableEventArgs.StateType.Deselected:
        case CanvasDrawable.DrawableEventArgs.StateType.Modified:
        default:
          break;
      }
    }


    /// <summary>
    /// The cached backgrounds are sized to the old canvas, so all are dropped; only the current
    /// part is rebuilt now, others on their next selection.
    /// </summary>
    private void OnCanvasResize(object sender, EventArgs e)
    {
      m_partImages.Clear();      // required bbox might have changed, so refresh

      if (m_currentPart == null)
      {
        return;
      }
      GetUpdatedCanvasModel(m_currentPart);
      UpdateCanvasBackground(m_currentPart);
      m_canvas.DrawModel();
    }

    /// <summary>
    /// Row order here must stay identical to GetPatternParts(VisibleState.All), as
    /// OnPartGridSelectionChanged indexes that list by row.
    /// </summary>
    private void FillParts()
    {
      var parts = m_partManager.GetPatternParts(PartManager.VisibleState.All);

      m_partsDataStore.Clear();
      foreach (var p in parts)
      {
        m_partsDataStore.Add(new PartDataStoreItem(p));
      }

      // Reading Image builds the first thumbnail so the row height matches the preview size; it
      // assumes at least one part exists.
      m_partsGrid.RowHeight = m_partsDataStore[0].Image.Width;
      m_partsGrid.DataStore = m_partsDataStore;
    }

    private void OnSelectAllPartsChanged(object sender, EventArgs e)
    {
      if (m_inhibitEvents)
        return;

      // The grid store is copied into a list so rows can be addressed by index for ReloadData.
      var dataStore = new List<object>(m_partsGrid.DataStore);
      var indices = new List<int>();
      for (int i = 0; i < dataStore.Count; i++)
      {
        var row = dataStore[i] as PartDataStoreItem;
        if (row != null)
        {
          indices.Add(i);
          row.Checked = m_selectAllPartsChk.Checked.GetValueOrDefault();
        }
      }
      // Only the rows whose checkbox changed are reloaded.
      m_partsGrid.ReloadData(indices);
      EnableDisableControls();
    }

    /// <summary>
    /// Handles checkbox-column clicks and keeps the select-all box consistent; m_inhibitEvents
    /// stops OnSelectAllPartsChanged from rewriting every row when that box is set here.
    /// </summary>
    private void OnPartGridCellClick(object sender, GridCellMouseEventArgs e)
    {
      // Column -1 means the click hit no column.
      if (e.Column == -1)
        return;

      m_inhibitEvents = true;

      // toggle
      bool updateAllChkbox = true;
      if (e.Column == 0)
      {
        var part = m_partsDataStore[e.Row];
        part.Checked = !part.Checked;

        // Unchecking any row clears select-all; with three parts, unchecking one sets it to false
        // and skips the all-checked scan.
        if (!part.Checked)
        {
          m_selectAllPartsChk.Checked = false;
          updateAllChkbox = false;
        }
      }

      // check if all rows are checked (in that case set the 'all' checkbox)
      if (updateAllChkbox)
      {
        bool allChecked = true;
        foreach (var p in m_partsDataStore)
        {
          if (!p.Checked)
          {
            allChecked = false;
            break;
          }
        }

        // Select-all is only ever set to true here, never cleared, when every row is checked.
        if (allChecked)
          m_selectAllPartsChk.Checked = true;
      }

      m_inhibitEvents = false;
      EnableDisableControls();
    }

    /// <summary>
    /// Loads the first selected part into the canvas: background thumbnail, then its stored model
    /// with fresh transforms.
    /// </summary>
    private void OnPartGridSelectionChanged(object sender, EventArgs e)
    {
      if (m_inhibitEvents)
        return;

      // handling just single selection
      var rows = new List<int>(m_partsGrid.SelectedRows);
      if (rows.Count == 0)
        return;
      int row = rows[0];

      // Parts are fetched again with the same query as FillParts, so row N maps to the same part
      // as when the grid was filled.
      var dataStore = m_partManager.GetPatternParts(PartManager.VisibleState.All);
      if (row >= dataStore.Count)
        return;

      // part
      PatternPart part = dataStore[row];
      m_currentPart = part;

      // draw
      UpdateCanvasBackground(part);
      // The background must be in place and the transforms refreshed before the model is shown,
      // since the canvas size may have changed.
      CanvasModel model = GetUpdatedCanvasModel(part);      // updated in case of resize
      m_canvas.SetModel(model);

      // notes
      m_notesTxt.Text = "";

      m_canvas.DrawModel();

      EnableDisableControls();
    }

    /// <summary>
    /// Wired only to the fit-to-page button, but the radio lambdas flip it whenever the
    /// uniform-scale button changes the mode, so both toggles end up here.
    /// </summary>
    private void OnViewModeChanged(object sender, EventArgs e)
    {
      // in case of FitToPage shows bbox stretched to fit canvas bounds, it's the part bbox
      // in case of FitToUniformScale shows bbox centered and scaled, it's the pattern bbox
      m_usedBBox = m_fitToPageBtn.Checked ? BoundingBox.Empty : m_patternBBox;

      // Rebuilds PartLocalProcAppls first so the previews below draw current squares.
      UpdateUnsavedData();

      // refresh thumbnails in case the data had changed, and make part modelUpdate
      foreach (var o in m_partsDataStore)
      {
        if (o != null)
        {
          o.Part.RequiresRedraw = true;
          // Parts with no applications get an empty list, giving a preview without squares.
          var procAppls = PartLocalProcAppls.ContainsKey(o.Name) ? PartLocalProcAppls[o.Name] : new List<ProcessingApplication>();
          o.RefreshImagePreview(procAppls, m_usedBBox);
        }
      }

      // need to regenerate thumbs for canvas
      UpdateModelsDict();

      // need to regenerate thumbs for partsGrid
      UpdateImagesDict();

      // Refreshes the processing editors for the current palette selection.
      OnProcListSelectionChanged(null, null);

      // update canvas
      GetUpdatedCanvasModel(m_currentPart);           // updated in case of resize
      UpdateCanvasBackground(m_currentPart);

      m_partsGrid.Invalidate();
      m_canvas.DrawModel();
    }

    /// <summary>
    /// Updates the canvas models required bbox (when scale modes are changed)
    /// </summary>
    private void UpdateModelsDict()
    {
      // Only models already created are touched; each gets the frame for the current mode and
      // canvas size.
      foreach (var o in m_partModels)
      {
        PatternPart part = m_partManager.Get(o.Key) as PatternPart;
        if (part != null)
        {
          var model = o.Value;
          // A valid m_usedBBox (uniform scale) means the pattern box; an empty one means the
          // part's own box.
          BoundingBox bbox = m_usedBBox.IsValid ? m_patternBBox : part.GetBoundingBox();

          model.SetModelTransforms((float)m_canvas.Width, (float)m_canvas.Height, bbox);
        }
      }
    }

    private void UpdateImagesDict()
    {
      // Thumbnails are square on the smaller canvas side: a 900x600 canvas gives 600-pixel images.
      PartThumbnailOptions options = new PartThumbnailOptions(Math.Min(m_canvas.Width, m_canvas.Height), -1);
      options.OverrideBox = m_usedBBox;

      // Keys are copied first because the loop writes back into the same dictionary.
      foreach (var key in new List<string>(m_partImages.Keys))
      {
        System.Drawing.Bitmap img = m_partManager.Get(key).GetThumbnailFast(options);
        if (img != null)
        {
          Bitmap bg = EtoUtils.ToEto(img);
          m_partImages[key] = bg;
        }
      }
    }


    /// <summary>
    /// Shows the part's thumbnail behind the canvas, taking it from m_partImages when cached and
    /// otherwise building and caching it.
    /// </summary>
    private  void UpdateCanvasBackground(PatternPart part)
    {
      if (part == null)
        return;

      PartThumbnailOptions options = new PartThumbnailOptions(Math.Min(m_canvas.Width, m_canvas.Height), -1);

      // A cached image is used as is; OnCanvasResize and UpdateImagesDict are what keep it valid.
      if (m_partImages.ContainsKey(part.Name))
      {
        m_canvas.SetBackground(m_partImages[part.Name]);
        return;
      }

      // get new or make update when required
      options.OverrideBox = m_usedBBox;
      Bitmap bg = EtoUtils.ToEto(part.GetThumbnailFast(options));
      m_canvas.SetBackground(bg);
      m_partImages[part.Name] = bg;
    }

    /// <summary>
    /// Returns the part's model with transforms fitted to the current canvas and mode, creating it
    /// on first use; existing models keep their in-dialog edits and only get new transforms.
    /// </summary>
    private CanvasModel GetUpdatedCanvasModel(PatternPart part)
    {
      // A null part gets a throwaway model that is not cached.
      if (part == null)
        return new CanvasModel(m_canvas.Width, m_canvas.Height);

      // model already stored??
      CanvasModel model;
      if (m_partModels.ContainsKey(part.Name))
      {
        model = m_partModels[part.Name];
        BoundingBox bbox = m_usedBBox.IsValid ? m_patternBBox : part.GetBoundingBox();

        model.SetModelTransforms((float)m_canvas.Width, (float)m_canvas.Height, bbox);
      }
      else
      {
        // not there, encoding in canvas coords

        model = new CanvasModel(m_canvas.Width, m_canvas.Height);
        m_partModels.Add(part.Name, model);
        BoundingBox bbox = m_usedBBox.IsValid ? m_patternBBox : part.GetBoundingBox();

        model.SetModelTransforms((float)m_canvas.Width, (float)m_canvas.Height, bbox);

        // Only applications with the Processing semantic are loaded, which matches what SaveData
        // clears and rewrites.
        var procappls = part.GetProcApplications(ProcessingSemantic.Processing);
        foreach(var procappl in procappls)
        {
          //note that GetProcApplications has merged multiple instances into a single ProcessingApplication
          var proc = procappl.Processing;
          // Text and font travel with the processing, so text applications come back as text
          // entities.
          CanvasDrawable d = model.AddDrawableFromWorld(procappl.Geometry, proc.GeometryText, proc.TextFont, proc.FontSize);
          // Geometry the model cannot convert gives null and is skipped.
          if (d != null)      // (if curve valid)
          {
            if (procappl != null)
            {
              d.DrawColor = EtoUtils.ToEto(procappl.DrawColor);
              d.LineWidth = (float)procappl.LineWidth;
              // Processing and notes are stored as attributes so UpdateUnsavedData can rebuild the
              // applications from them.
              model.SetAttributeForDrawable(d.Id, CanvasModel.AttrProcKey, procappl.Processing);
              model.SetAttributeForDrawable(d.Id, CanvasModel.AttrNotesKey, procappl.Notes);
            }
          }
        }

       
      }
      return model;
    }
    /// <summary>
    /// Checks and optionally saves the edits, gathers checked parts that have applications, lets
    /// the user adjust the PDF options, then starts the report and stores the options.
    /// </summary>
    private void OnGenerateReportClick(object sender, EventArgs e)
    {
      // integrity check
      if (!UpdateUnsavedData(true))
        return;

      // save first? (and update brepa/grips)..
      if (m_needsSave)
      {
        DialogResult res = MessageBox.Show(this, I18n.Tr("Some changes have been detected. Generating the report will save the current changes. Proceed?"), I18n.Tr("Changes detected"), MessageBoxButtons.YesNo, MessageBoxType.Warning);
        if (res == DialogResult.No)
          return;

        // The report reads the parts' stored applications, so unsaved edits must be written first.
        SaveData();
      }

      List<PatternPart> procAppliedParts = new List<PatternPart>();
      foreach (PartDataStoreItem item in m_partsGrid.DataStore)
      {
        if (item.Checked)
        {
          string partName = item.Name;
          PatternPart p = m_partManager.Get(partName) as PatternPart;

          // Checked parts with no stored application are left out.
          if (p != null && p.GetProcApplications(ProcessingSemantic.Processing).Count > 0)
          {
            procAppliedParts.Add(p);
          }
        }
      }

      if (procAppliedParts.Count == 0)
      {
        MessageBox.Show(this, I18n.Tr("None of the parts has any applied processing: nothing to generate."), I18n.Tr("No processings applied"), MessageBoxButtons.OK, MessageBoxType.Information);
        return;
      }

      var options = new PdfReportOptions();
      // Defaults for a first run: A4, the system font at size 12, portrait, view mode 0 and one
      // part per page.
      options.PaperSize = FenreRio.Instance.Settings.GetEnumValue<PageSize>(PaperSizeKey, PageSize.A4);
      options.FontFamilyName = FenreRio.Instance.Settings.GetString(FontNameKey, SystemFonts.Default().FamilyName);
      options.FontSize = FenreRio.Instance.Settings.GetDouble(FontSizeKey, 12);
      options.ExportProcessings = FenreRio.Instance.Settings.GetBool(ExportProcKey, false);
      options.ExportPortrait = FenreRio.Instance.Settings.GetBool(ExportPortraitKey, true);
      options.ViewOpt = FenreRio.Instance.Settings.GetEnumValue<ViewMode>(ViewModeKey, (ViewMode)0);
      options.PartsPerPage = FenreRio.Instance.Settings.GetInteger(PartsPerPageKey, 1);

      // plugin controlled
      options.ExportProcessings = true;

      using (PdfOptionsDialog dialog = new PdfOptionsDialog(m_doc, procAppliedParts, options))
      {
        EtoUtils.ShowModalEto(dialog, this);

        if (dialog.DialogResult == DialogResult.Ok)
        {
          // The options are written back to settings after the options dialog, so choices made
          // there carry over to the next report.
          GenerateReport(dialog.SelectedParts, options);

          // storing data back into settings
          FenreRio.Instance.Settings.SetEnumValue<PageSize>(PaperSizeKey, options.PaperSize);
          FenreRio.Instance.Settings.SetString(FontNameKey, options.FontFamilyName);
          FenreRio.Instance.Settings.SetDouble(FontSizeKey, options.FontSize);
          FenreRio.Instance.Settings.SetBool(ExportProcKey, options.ExportProcessings);
          FenreRio.Instance.Settings.SetBool(ExportPortraitKey, options.ExportPortrait);
          FenreRio.Instance.Settings.SetEnumValue<ViewMode>(ViewModeKey, options.ViewOpt);
          FenreRio.Instance.Settings.SetInteger(PartsPerPageKey, options.PartsPerPage);
        }
      }
    }

    /// <summary>
    /// Only failure shows a message; true is also passed when the save dialog is cancelled so
    /// nothing appears.
    /// </summary>
    public void NotifyReportResult(bool result)
    {
      if (!result)
      {
        MessageBox.Show(this, I18n.Tr("Processing report generation failed.") + "\n" + I18n.Tr("Check that the destination file is not in use."), I18n.Tr("Report failed."), MessageBoxButtons.OK, MessageBoxType.Warning);
      }
    }

    /// <summary>
    /// Rebinds the palette and selects the first row with events muted, so
    /// OnProcListSelectionChanged does not run; callers that need the editors refreshed call it
    /// themselves.
    /// </summary>
    private void SetListBoxDataStore()
    {
      m_inhibitEvents = true;
      m_processingsListBox.DataStore = m_processingPaletteSource;
      m_processingsListBox.UpdateBindings();

      m_processingsListBox.SelectedRow = 0;
      FillDrawableDetails();
      m_inhibitEvents = false;
    }

    /// <summary>
    /// Rebuilds the applied-processing combo from all processings and, with a selection, shows the
    /// last selected entity's processing and notes.
    /// </summary>
    private void FillDrawableDetails()
    {
      m_inhibitEvents = true;

      // combo
      m_appliedProcCombo.Items.Clear();
      Processing defaultProc = ProcessingManager.AcquireDefault();
      // Combo keys are processing ids as strings; UpdateModel parses them back with Guid.Parse.
      foreach (var p in ProcessingManager.Processings.Values)
      {
        m_appliedProcCombo.Items.Add(new ListItem() { Text = p.Name, Key = p.Id.ToString(), Tag = p });
      }

      // assigned processing
      if (m_canvas.SelectedEditableDrawables.Count > 0)
      {
        // if multiple selection, show last as benchmark
        EditableDrawable d = m_canvas.SelectedEditableDrawables[m_canvas.SelectedEditableDrawables.Count - 1];

        // When several entities are selected, the last one's processing and notes are shown.
        Processing proc = m_canvas.Model.GetAttributeForDrawable<Processing>(d.Id, CanvasModel.AttrProcKey);
        if (proc != null)
          m_appliedProcCombo.SelectedKey = proc.Id.ToString();
        else
          m_appliedProcCombo.SelectedKey = defaultProc.Id.ToString();     // just in case...

        // notes
        m_notesTxt.Text = m_canvas.Model.GetAttributeForDrawable<string>(d.Id, CanvasModel.AttrNotesKey);
      }

      m_inhibitEvents = false;
    }


    /// <summary>
    /// Loads the selected processing into the name, colour, width, font and text editors, or resets
    /// them when no row is selected.
    /// </summary>
    private void OnProcListSelectionChanged(object sender, EventArgs e)
    {
      if (m_inhibitEvents)
        return;
      // Setting the editors raises OnProcDetailChanged, which writes the same values back; the
      // flag makes its UpdateModel call return at once.
      m_inhibitEvents = true;

      if (m_processingsListBox.SelectedRow == -1)
      {
        m_procNameTxt.Text = "";
        m_procColorPicker.SelectedColor = Colors.Black;
        m_procLineWidthUpDown.Value = 1;
      }
      else
      {
        m_selectedProcessing = m_processingsListBox.SelectedItem;
        m_procNameTxt.Text = m_selectedProcessing.Name;
        m_procColorPicker.SelectedColor = EtoUtils.ToEto(m_selectedProcessing.Color);
        m_procLineWidthUpDown.Value = m_selectedProcessing.LineWidth;
        var font = m_selectedProcessing.TextFont;
        // Invariant culture keeps a dot as separator whatever the locale, e.g. "Arial (12.0)".
        m_procFontBtn.Text = font != null ? $"{font.FamilyName} ({font.Size.ToString("0.0", CultureInfo.InvariantCulture)})": "[Unset]";
        m_procTextTxt.Text = m_selectedProcessing.GeometryText;
      }



      EnableDisableControls();
      m_inhibitEvents = false;
    }

    private void OnProcFontClicked(object sender, EventArgs e)
    {
      using (CustomFontDialog dialog = new CustomFontDialog(m_selectedProcessing.TextFont))
      {
        EtoUtils.ShowModalEto(dialog, this);
        if (dialog.DialogResult == DialogResult.Ok)
        {
          m_selectedProcessing.TextFont = dialog.SelectedFont;
          // The font size is also stored separately on the processing, as text entities take their
          // size from it.
          m_selectedProcessing.FontSize = (float)dialog.SelectedFont.Size;
          m_procFontBtn.Text = $"{dialog.SelectedFont.FamilyName} ({dialog.SelectedFont.Size.ToString("0.0", CultureInfo.InvariantCulture)})";

          UpdateModel();
        }
      }
    }

    /// <summary>
    /// Copies the edited field from whichever editor raised the event into the selected processing,
    /// then redraws the palette and re-applies the combo's processing to selected entities.
    /// </summary>
    private void OnProcDetailChanged(object sender, EventArgs evt)
    {
      bool changed = false;
      Processing p = m_processingsListBox.SelectedItem;
      if (p != null)
      {
        // The sender tells which single field changed; events from other controls change nothing.
        if (sender == m_procNameTxt)
        {
          p.Name = m_procNameTxt.Text;
          changed = true;
        }
        else if (sender == m_procColorPicker)
        {
          p.Color =  m_procColorPicker.SelectedColor.ToSystemDrawing();
          changed = true;
        }
        else if (sender == m_procLineWidthUpDown)
        {
          p.LineWidth = (float)m_procLineWidthUpDown.Value;
          changed = true;
        }
        else if (sender == m_procTextTxt)
        {
          p.GeometryText = m_procTextTxt.Text;
          changed = true;
        }
      }
      if (changed)
      {
        m_processingsListBox.Invalidate();
        UpdateModel();
      }
    }

    private void OnAssignedProcessingChanged(object sender, EventArgs e)
    {
      UpdateModel();
    }

    /// <summary>
    /// Applies the combo's processing to every selected editable entity, then redraws, rebuilds
    /// PartLocalProcAppls and marks the dialog dirty.
    /// </summary>
    private void UpdateModel()
    {
      if (m_inhibitEvents)
        return;

      if (m_canvas.SelectedDrawables.Count > 0)
      {
        // The key is a processing id set in FillDrawableDetails; an id with no match gives null
        // and nothing is reassigned.
        Processing proc = ProcessingManager.GetProcessing(Guid.Parse(m_appliedProcCombo.SelectedKey));
        if (proc != null)
        {
          foreach (var o in m_canvas.SelectedEditableDrawables)
          {
            m_canvas.Model.SetAttributeForDrawable(o.Id, CanvasModel.AttrProcKey, proc);

            (o as EditableDrawable).DrawColor = EtoUtils.ToEto(proc.Color);
            (o as EditableDrawable).LineWidth = (float)proc.LineWidth;

            // Text entities also take the processing's string, font and size.
            if (o is TextDrawable td)
            {
              td.Text = proc.GeometryText;
              td.TextFont = proc.TextFont;
              td.FontSize = (float)proc.FontSize;
            }
          }
        }
      }

      // in case empties or text changed
      m_canvas.DrawModel();
      // Runs even with no selection so edits to a processing still update the previews and dirty
      // flag.
      UpdateUnsavedData();
      m_needsSave = true;
      m_partsGrid.Invalidate();
    }

    // saves the extra notes on the selected drawable
    private void OnNotesTextChanged(object sender, EventArgs e)
    {
      // Notes go only to selected entities of the current part's model.
      if (m_inhibitEvents || m_canvas.SelectedDrawables.Count == 0)
        return;

      // The current part's model exists because selecting it called GetUpdatedCanvasModel.
      CanvasModel model = m_partModels[m_currentPart.Name];
      foreach (EditableDrawable ed in m_canvas.SelectedEditableDrawables)
      {
        model.SetAttributeForDrawable(ed.Id, CanvasModel.AttrNotesKey, m_notesTxt.Text);
      }

      UpdateUnsavedData();
      m_needsSave = true;
    }

    /// <summary>
    /// Creates a black processing with the Processing semantic, appends it to the palette and
    /// selects it.
    /// </summary>
    private void OnProcessingAdd(object sender, EventArgs e)
    {
      Processing proc = ProcessingManager.CreateProcessing(I18n.Tr("New processing"), Colors.Black.ToSystemDrawing(), ProcessingSemantic.Processing);
      m_processingPaletteSource.Add(proc);
      SetListBoxDataStore();
      // Going through -1 forces a selection change even when the new row index equals the old one,
      // e.g. with a one-item palette, so the editors load the new processing.
      m_processingsListBox.SelectedRow = -1;
      m_processingsListBox.SelectedRow = m_processingPaletteSource.Count - 1;

    }

    // by default assigns the processing "Entity" to any drawable organically deleted, should give warning
    private void OnProcessingDelete(object sender, EventArgs e)
    {
      // Finds every entity in every part that uses the selected processing, asks for confirmation,
      // reassigns them to the default processing and removes it from the manager and palette.
      m_inhibitEvents = true;

      bool executePartRedraw = false;
      Processing toDel = m_processingsListBox.SelectedItem;

      // The default processing cannot be deleted; EnableDisableControls also disables the button
      // for it.
      if (toDel.Id == ProcessingManager.DefaultProcessingId)
        return;

      // handling affected drawables
      if (toDel != null)
      {
        // Part name to the ids of its entities that use the processing being deleted.
        Dictionary<string, List<int>> toDelDrawableIds = new Dictionary<string, List<int>>();         // keeping a list of drawables to be updated

        foreach (var tuple in m_partModels)
        {
          string partName = tuple.Key;
          CanvasModel part = tuple.Value;

          foreach (CanvasDrawable d in part.Drawables.Values)
          {
            Processing proc = part.GetAttributeForDrawable<Processing>(d.Id, CanvasModel.AttrProcKey);

            // Entities are matched by processing id, not by reference.
            if (proc != null && proc.Id == toDel.Id)
            {
              if (toDelDrawableIds.ContainsKey(partName))
                toDelDrawableIds[partName].Add(d.Id);
              else
                toDelDrawableIds[partName] = new List<int>() { d.Id };
            }
          }
        }

        // does the list contains entities?
        if (toDelDrawableIds.Count > 0)
        {
          // Redraw is only needed when some entity was actually reassigned.
          executePartRedraw = true;
          DialogResult res = MessageBox.Show(this, I18n.Tr("The processing you are about to delete is used in some parts, in which it will be reset. Do you want to delete it anyway?"), I18n.Tr("Confirm deletion"), MessageBoxButtons.YesNo, MessageBoxType.Warning);
          if (res != DialogResult.Yes)
          {
            m_inhibitEvents = false;
            return;
          }

          // Reassigned entities take the default processing's attribute, colour and width, so
          // nothing is left without a processing.
          Processing procEntity = ProcessingManager.AcquireDefault();
          foreach (var pair in toDelDrawableIds)
          {
            string partName = pair.Key;           // part key: part name
            foreach (int drawableKey in pair.Value)
            {
              m_partModels[partName].SetAttributeForDrawable(drawableKey, CanvasModel.AttrProcKey, procEntity);
              m_partModels[partName].Drawables[drawableKey].DrawColor = EtoUtils.ToEto(procEntity.Color);
              m_partModels[partName].Drawables[drawableKey].LineWidth = (float)procEntity.LineWidth;
            }
          }

          UpdateUnsavedData();          // required bbox might have changed, so refresh
          m_partsGrid.Invalidate();
        }

        // delete from the palette
        if (ProcessingManager.Processings.Remove(toDel.Id))
        {
          // The palette entry is removed only if the manager removal succeeded, keeping both lists
          // in step.
          m_processingPaletteSource.Remove(toDel);
          SetListBoxDataStore();

          OnProcListSelectionChanged(null, null);
        }
      }

      // Only the canvas of the current part is redrawn; other parts redraw when selected.
      if (executePartRedraw)
      {
        m_canvas.DrawModel();
      }

      m_inhibitEvents = false;
      EnableDisableControls();
    }

    // currently saving everything (parts may have been visited only and contain notes and edited entities)
    private void SaveData()
    {
      // first, clear all processing areas
      foreach (var o in m_partManager)
      {
        // Existing Processing-semantic applications are dropped from every part, including parts
        // with no entities left.
        if (o is PatternPart p)
          p.ClearProcApplications(ProcessingSemantic.Processing);
      }

      // then update entities that we have for the edited part
      foreach (var pair in PartLocalProcAppls)
      {
        // PartLocalProcAppls must have just been rebuilt by UpdateUnsavedData, or stale or missing
        // entries would be written into the parts.
        string key = pair.Key;
        PatternPart part = m_partManager.Get(key) as PatternPart;
        if (part != null)
        {
          foreach (var o in pair.Value)
          {
            if (o is ProcessingApplication procAppl)
              part.AddProcApplication(procAppl);
          }
        }
      }

      // After this the parts hold the same data as the canvas models.
      m_needsSave = false;
    }

    /// <summary>
    /// update the processing entities for parts, or clears them in case of no drawables...
    /// </summary>
    private bool UpdateUnsavedData(bool checkMissingProc = false)
    {
      // Each tuple holds part, processing, notes and world geometry for one entity.
      List<Tuple<PatternPart, Processing, string, GeometryBase>> processings = new List<Tuple<PatternPart, Processing, string, GeometryBase>>();

      foreach (var t in m_partModels)
      {
        var part = m_partManager.Get(t.Key) as PatternPart;
        CanvasModel model = t.Value;
        foreach (CanvasDrawable d in model.Drawables.Values)
        {
          // Grips and pivots are editing handles, not processing entities, so they are skipped.
          if (d is GripDrawable || d is PivotDrawable)
            continue;

          var geom = d.WorldGeometry;
          Processing proc = model.GetAttributeForDrawable<Processing>(d.Id, CanvasModel.AttrProcKey);
          // With checkMissingProc, the first entity without a processing shows a warning and
          // returns false before PartLocalProcAppls is changed.
          if (proc == null)
          {
            if (checkMissingProc)
            {
              MessageBox.Show(this, I18n.Tr("Some entities do not have a valid processing associated."), I18n.Tr("Missing processing association"), MessageBoxButtons.OK, MessageBoxType.Warning);
              return false;
            }
          }

          string notes = model.GetAttributeForDrawable<string>(d.Id, CanvasModel.AttrNotesKey);

          // Without the check, an entity with no processing is still kept with a null processing.
          processings.Add(Tuple.Create(part, proc, notes, geom));
        }
      }

      bool controlAreas = false;
      // The old count is kept to notice when a part has lost all its entities.
      int partAreasCount = PartLocalProcAppls.Count;
      PartLocalProcAppls.Clear();

      // Groups applications by part name: part "A" with two entities and "B" with none leave a
      // single "A" entry holding two applications.
      foreach (var p in processings)
      {
        var part = p.Item1;
        ProcessingApplication procAppl = new ProcessingApplication(p.Item2, p.Item4);
        procAppl.Notes = p.Item3;

        if (PartLocalProcAppls.ContainsKey(part.Name))
        {
          PartLocalProcAppls[part.Name].Add(procAppl);
        }
        else
        {
          PartLocalProcAppls[part.Name] = new List<ProcessingApplication>() { procAppl };
        }
      }

      // refresh previews
      controlAreas = partAreasCount > PartLocalProcAppls.Count;
      foreach (var o in m_partsDataStore)
      {
        // Operator precedence reads this as o != null && (has entry | controlAreas), so when the
        // entry count shrank, every row is redrawn.
        if (o != null && PartLocalProcAppls.ContainsKey(o.Name) | controlAreas)
        {
          var procAppls = controlAreas ? new List<ProcessingApplication>(): PartLocalProcAppls[o.Name];
          o.RefreshImagePreview(procAppls, m_usedBBox);
        }
      }

      return true;
    }

    /// <summary>
    /// OK path: refused while a report runs, otherwise validates, saves into the parts and closes.
    /// </summary>
    private  void ConfirmAndClose(object sender, EventArgs e)
    {
      if (NotifyOngoingReportGeneration())
        return;

      // to avoid any loss, stored before calling this dialog
      ProcessingManager.WriteToFile();

      // A missing processing keeps the dialog open, though the palette file has already been
      // written.
      if (!UpdateUnsavedData(true))     // check required drawables <-> processing
        return;

      SaveData();

      // Stops OnClosing from validating and saving a second time.
      m_closingByConfirm = true;
      DialogResult = DialogResult.Ok;
      
      // The static dictionary is emptied so stale data doesn't outlive the dialog.
      PartLocalProcAppls.Clear();
      Close();
    }

    private  void CancelAndClose(object sender, EventArgs e)
    {
      if (NotifyOngoingReportGeneration())
        return;

      // Nothing is saved into the parts, and OnClosing skips its save pass because of this flag.
      m_closingByCancel = true;
      DialogResult = DialogResult.Cancel;

      PartLocalProcAppls.Clear();
      Close();
    }

    private void OnEscapePressed()
    {
      m_canvas.StopDrawing();
      m_canvas.Invalidate();
    }

    /// <summary>
    /// Adds drawing shortcuts: Ctrl+Z removes the last point of the shape being drawn, and Space or
    /// Enter finishes it.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
      base.OnKeyDown(e);

      if (e.Modifiers.HasFlag(Keys.Control) && e.Key == Keys.Z)
      {
        if (m_canvas.AcceptCntrlZ())
        {
          e.Handled = m_canvas.PopLastDrawingPoint();
          m_canvas.DrawModel(false);
        }
      }

      if (e.Key == Keys.Space || e.Key == Keys.Enter)
      {
        if (m_canvas.AcceptSpaceBar())
        {
          // A right-button mouse-up is simulated, the same gesture the mode label asks for to
          // confirm.
          m_canvas.PerformMouseUp(0, 0, MouseButtons.Alternate, e.Modifiers);   
        }
        e.Handled = true;   // needed to avoid the showing of Rhino input, also if accepting the bar is not supported
      }
    }

    /// <summary>
    /// Closing from the window frame acts like OK: it waits for a running report, validates, saves
    /// and returns Ok.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {

      // OK and Cancel already did their work before calling Close().
      if (m_closingByCancel || m_closingByConfirm)
      {
        base.OnClosing(e);
        return;
      }

      // Cancelling the close keeps the running report's UI callback pointed at an open dialog.
      if (NotifyOngoingReportGeneration())
      {
        e.Cancel = true;
        return;
      }

			// to avoid any loss, stored before calling this dialog
			ProcessingManager.WriteToFile();

			// Entities without a processing keep the dialog open so the user can fix them.
			if (!UpdateUnsavedData(true))
      {
        e.Cancel = true;
        return;
      }

      SaveData();

      m_closingByConfirm = true;
      DialogResult = DialogResult.Ok;

      base.OnClosing(e);
    }

    /// <summary>
    /// Runs once the dialog is on screen: checks every part for the report and loads the first part
    /// into the canvas.
    /// </summary>
    protected override void SafeOnShown()
    {
      // this because it might hide behind other windows and since it is modal the user will not be able to operate with any window..
      BringToFront();

      // checks the 'checkmark all' and simulates changed 
      m_selectAllPartsChk.Checked = true;
      // Called directly so every row is checked even if setting Checked raised no event.
      OnSelectAllPartsChanged(this, null);

      // select
      m_partsGrid.SelectedRows = new int[] { 0 };
      // The direct call loads part 0 even if setting SelectedRows did not raise the event; running
      // twice just reloads the same part.
      OnPartGridSelectionChanged(this, null);
    }

    /// <summary>
    /// Returns whether the dialog should be closed or not.
    /// </summary>
    /// <returns></returns>
    private bool NotifyOngoingReportGeneration()
    {
      // The bar is visible only between the task's start and its completion callback.
      if (m_reportProgressBar.Visible)
      {
        MessageBox.Show(this, I18n.Tr("The report is being generated, please wait until the operation is completed."), I18n.Tr("Report generation in progress"), MessageBoxButtons.OK, MessageBoxType.Warning);
        return true;
      }
      return false;
    }


    // currently it will generate a report even if parts have no processing applied (just blank...)
    /// <summary>
    /// Operates the UI changes, launches the task, and waits for the completion in order to report success or failure.
    /// </summary>
    private void GenerateReport(List<PatternPart> parts, PdfReportOptions options)
    {
      var filename = "";

      // The file name is suggested from the document name with a .pdf extension.
      Rhino.UI.SaveFileDialog dialog = new Rhino.UI.SaveFileDialog()
      {
        Filter = "PDF files (*.pdf)|*.pdf|Any files (*.*)|*.*",
        FileName = Path.GetFileNameWithoutExtension(m_doc.Name) + ".pdf",
        DefaultExt = ".pdf",
      };
      // Cancelling the save dialog is not an error, so true is reported and no message appears.
      if (!dialog.ShowSaveDialog())
      {
        NotifyReportResult(true);
        return;
      }

      // in case the system does not provide it
      filename = dialog.FileName;
      // The suffix check is case-sensitive.
      if (!filename.EndsWith(".pdf"))
        filename += ".pdf";

      // A file already open elsewhere fails early, before the task starts.
      if (Utility.IsFileLocked(filename))
      {
        RhinoApp.WriteLine(I18n.Tr("The file cannot be accessed for writing. Close the file if already open."));
        NotifyReportResult(false);
        return;
      }

      // actual pdf report generation task
      m_reportBtn.Enabled = false;
      m_reportProgressBar.Indeterminate = true;
      m_reportProgressBar.Visible = true;
      // Written by the task and read in its UI callback.
      bool success = false;
      // Report generation runs off the UI thread; the report button stays disabled and closing is
      // refused while the bar is visible.
      Task task = new Task(() =>
      {
        success = IxdeTo.PostProcess.PdfReporter.GenerateReport(m_doc, filename, parts, options);

        // UI updates are marshalled back to Rhino's UI thread once generation ends.
        RhinoApp.InvokeOnUiThread((Action)(() =>
        {
          m_reportProgressBar.Visible = false;
          m_reportBtn.Enabled = true;

          NotifyReportResult(success);
        }));
      });

      // Returns at once; the caller saves the settings while the report is still being built.
      task.Start();
    }

    /// <summary>
    /// Helper to search the processing in the palette source
    /// </summary>
    private Processing GetProcessingByName(string name)
    {
      // Returns the first palette entry with this exact name, or null when none matches.
      foreach (Processing p in m_processingPaletteSource)
      {
        if (p.Name == name)
          return p;
      }

      return null;
    }


    /// <summary>
    /// Builds every control and layout, and creates m_procColorPicker, which MapEvents needs. The
    /// two view toggles are linked as a radio pair: turning one on turns the other off, and turning
    /// the checked one off turns it back on; m_inhibitEvents stops the lambdas from triggering each
    /// other. Fit-to-page starts checked. The window has two columns, a splitter with parts and
    /// canvas and a palette with applied processing, above a bottom row with the progress bar and
    /// Cancel and OK buttons.
    /// </summary>
    private void InitializeComponent()
    {
      ID = nameof(ProcessingAreasDialog);
      Icon = UXUtils.GetEtoBitmap("ic_processing_areas_24").WithSize(24, 24);
      Title = "Processing Areas";
      MinimumSize = new Size(1200, 700);
      Padding = EtoUtils.DialogPadding;
      Size = new Size(-1,-1);

      // toggle buttons (share mode)
      m_fitToPattBtn = new CustomToggleButton(false, SystemColors.Highlight, SystemColors.ControlBackground)
      {
        Checked = false,
        Width = 110,
        Height = 23
      };
      m_fitToPattBtn.CheckedChanged += (s, e) =>
      {
        if (m_inhibitEvents) return;
        m_inhibitEvents = true;

        // no rev-to-rev control, toggle buttons to be used as radio
        if (m_fitToPattBtn.Checked)
          m_fitToPageBtn.Checked = false;
        else
          m_fitToPattBtn.Checked = true;

        m_inhibitEvents = false;
      };
      m_fitToPageBtn.Checked = true;
      m_fitToPageBtn.Width = m_fitToPattBtn.Width;
      m_fitToPageBtn.Height = m_fitToPattBtn.Height;
      m_fitToPageBtn.CheckedChanged += (s, e) =>
      {
        if (m_inhibitEvents) return;
        m_inhibitEvents = true;

        // no rev-to-rev control, toggle buttons to be used as radio
        if (m_fitToPageBtn.Checked)
          m_fitToPattBtn.Checked = false;
        else
          m_fitToPageBtn.Checked = true;

        m_inhibitEvents = false;
      };

      var viewOptions = new TableLayout()
      {
        Rows =
        {
          new TableRow
          {
            Cells =
            {
              new TableCell(m_fitToPageBtn, true),
              new TableCell(m_fitToPattBtn, true)
            }
          }
        },
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing)
      };

      // 1st column, part list
      m_partsBox.Content = new TableLayout()
      {
        Padding = EtoUtils.LayoutPadding,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          new TableRow(m_selectAllPartsChk),
          new TableRow{ Cells = { viewOptions }, ScaleHeight = false },
          new TableRow{Cells = { m_partsGrid }, ScaleHeight = true },
          new TableRow(m_reportBtn),
        }
      };

      var col1Prev = new TableLayout()
      {
        Rows =
        {
          new TableRow{ Cells = { m_partsBox }, ScaleHeight = true },
          new TableRow{ Cells = { viewOptions }, ScaleHeight = false },
        }
      };

      var col1Next = new TableLayout()
      {
        Padding = EtoUtils.LayoutPadding,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          new TableLayout()
          {
            Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
            Rows =
            {
              new TableRow(m_polylineBtn, m_curveBtn, m_rectBtn, m_polygonBtn, m_textBtn, m_importBtn, m_deleteDrawableBtn, m_snapTocurvesChk, null, m_drawModeLbl),
            },
          },
          new TableRow{ Cells = { m_canvas }, ScaleHeight = true },
        }
      };

      m_firstColumnSplitter.Panel1 = new Panel { Content = col1Prev };
      m_firstColumnSplitter.Panel1MinimumSize = 250;

      m_firstColumnSplitter.Panel2 = new Panel { Content = col1Next };

      // 2nd column
      m_procColorPicker = new CustomColorPicker(this, Colors.Black);
      m_paletteBox.Padding = EtoUtils.LayoutPadding;
      m_paletteBox.Content = new TableLayout()
      {
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          // palette list
          new TableRow{ Cells = {
            new TableLayout
            {
              Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
              Rows =
              {
                new TableRow(null, m_addProcessingBtn, m_deleteProcessingBtn),
              }
            }
          }},
          new TableRow{ Cells = { m_processingsListBox }, ScaleHeight = true },

          // selected processing
          new TableRow
          {
            Cells =
            {
              new TableLayout
              {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                  new TableLayout
                  {
                    Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                    Rows =
                    {
                      new TableRow
                      {
                        Cells =
                        {
                          m_procNameLbl,
                          m_procNameTxt
                        }
                      },
                      new TableRow
                      {
                        Cells =
                        {
                          m_procColorLbl,
                          m_procColorPicker
                        }
                      },
                      new TableRow
                      {
                        Cells =
                        {
                          m_procLineWidthLbl,
                          m_procLineWidthUpDown
                        }
                      },
                      new TableRow
                      {
                        Cells =
                        {
                          m_procFontLbl,
                          m_procFontBtn
                        }
                      }
                    }
                  },
                  m_procTextTxt
                }
              },
            }
          }
        }
      };

      // selected part
      m_notesBox.Padding = EtoUtils.LayoutPadding;
      m_notesBox.Content = new TableLayout()
      {
        Padding = EtoUtils.LayoutPadding,
        Rows =
        {
          m_notesTxt 
        }
      };

      m_appliedProcBox.Padding = EtoUtils.LayoutPadding;

      m_appliedProcBox.Content = new TableLayout
      {
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          new TableLayout
          {
            Padding = EtoUtils.LayoutPadding,
            Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
            Rows =
            {
              new TableRow()
              {
                Cells =
                {
                  m_appliedProcLbl, new TableCell(m_appliedProcCombo, false)
                }
              }
            }
          },
          m_notesBox
        }
      };

      var col2 = new TableLayout()
      {
        Rows =
        {
          new TableRow{ Cells = { m_paletteBox }, ScaleHeight = true },
          new TableRow{ Cells = { m_appliedProcBox }, ScaleHeight = false },
        }
      };



      // MAIN LAYOUT
      var main = new TableLayout()
      {
        Rows =
        {
          new TableRow()
          {
              Cells =
              {
                  new TableCell(m_firstColumnSplitter,true), col2
              }
          }
        }
      };

      Content = new TableLayout
      {
        Rows =
        {
          new TableRow
          {
            Cells =
            {
              main
            },
            ScaleHeight = true
          },
          new TableRow
          {
            Cells =
            {
              new TableLayout
              {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                  new TableRow
                  {
                    Cells =
                    {
                      m_reportProgressBar,
                      null,
                      m_cancelBtn,
                      m_okBtn
                    }
                  }
                }
              }
            }
          }
        }
      };
    }
  }
}
