/*
 * Edits a PDF report options object and a list of selected pattern parts through an Eto dialog.
 * The constructor builds the controls, loads the current option values and the document's visible
 * parts into them, applies translated texts, and only then attaches event handlers. The page-size
 * handler writes to the options object as soon as the selection changes. The other settings and
 * the part selection are copied back only in OnConfirm, which closes with Ok. Cancel closes
 * without touching the part list.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Parts;
using static IxdeTo.PostProcess.PdfReporter;
using PdfSharp;
using Rhino;
using System;
using System.Collections.Generic;
using static IxdeTo.Parts.PartManager;

namespace FenreRio.UX
{
  public class PdfOptionsDialog : PatternNodeEtoDialog
  {
    /// <summary>
    /// Maps the text shown in the page-size combo to the PdfSharp page size. Each entry is added to
    /// the combo with this text as the label and the enum name as the item key.
    /// </summary>
    private static readonly Dictionary<string, PageSize> PageSizes = new Dictionary<string, PageSize>()
    {
      { "A3", PageSize.A3 },
      { "A4", PageSize.A4 },
      { "A2", PageSize.A2 },
      { "US letter", PageSize.Letter },
      { "US Legal", PageSize.Legal },
      { "US Tabloid", PageSize.Tabloid },
    };

    #region Fields
    /// <summary>
    /// This is the caller's options object, edited in place rather than copied.
    /// </summary>
    private PdfReportOptions m_options;
    /// <summary>
    /// Set while OnRadioButtonClicked changes the radio states itself, so the CheckedChanged events
    /// raised by those changes return at once.
    /// </summary>
    private bool m_inhibitEvents;
    private RhinoDoc m_doc;
    #endregion //Fields

    /// <summary>
    /// The constructor replaces this with the caller's list, so the Clear and Add calls in
    /// OnConfirm change the list the caller holds.
    /// </summary>
    private List<PatternPart> m_selectedParts = new List<PatternPart>();
    public List<PatternPart> SelectedParts
    {
      get { return m_selectedParts; }
    }
    private Font m_font = new Font("Arial", 12);

    #region Constructors
    /// <summary>
    /// The order matters. LocalizeForm shows m_font, which FillForm sets. MapEvents comes last, so
    /// setting the initial radio, combo and check values does not run the handlers.
    /// </summary>
    public PdfOptionsDialog(RhinoDoc doc, List<PatternPart> selectedParts, PdfReportOptions options)
    {
      m_doc = doc;
      m_selectedParts = selectedParts;
      m_options = options;

      InitializeComponent();
      FillForm();
      LocalizeForm();
      MapEvents();
    }
    #endregion //Constructors
    public override void SetDefaultButton()
    {
      DefaultButton = m_okBtn;
    }
    protected override void FillForm()
    {
      // fill pagesize combo
      foreach (var item in PageSizes)
      {
        // The Eto Add(text, key) overload stores the enum name as the key, which lets SelectedKey
        // below and the handler in MapEvents match it.
        m_pageSizeCombo.Items.Add(item.Key, item.Value.ToString());
      }
      // Set the initial selection to the current page size
      m_pageSizeCombo.SelectedKey = m_options.PaperSize.ToString();


      m_portraitRadio.Checked = m_options.ExportPortrait;
      m_landscapeRadio.Checked = !m_options.ExportPortrait;

      // The value stays 0, the first layout, when PartsPerPage has no entry for the current
      // orientation, as when the orientation is switched.
      int selectionIndex = 0;
      if (m_options.ExportPortrait)
      {
        for (int i = 0; i < m_layoutPortraitChoices.Count; ++i)
        {
          m_layoutCombo.Items.Add(m_layoutPortraitChoices[i].Item2);
          // For example, portrait with PartsPerPage 6 selects index 2. Landscape with PartsPerPage
          // 6 finds no match and keeps index 0.
          if (m_layoutPortraitChoices[i].Item1 == m_options.PartsPerPage)
          {
            selectionIndex = i;
          }
        }
        m_layoutCombo.SelectedIndex = selectionIndex;
      }
      else
      {
        for (int i = 0; i < m_layoutLandscapeChoices.Count; ++i)
        {
          m_layoutCombo.Items.Add(m_layoutLandscapeChoices[i].Item2);
          if (m_layoutLandscapeChoices[i].Item1 == m_options.PartsPerPage)
          {
            selectionIndex = i;
          }
        }
        m_layoutCombo.SelectedIndex = selectionIndex;
      }

      m_zoomCombo.Items.Add(I18n.Tr("Fit to page"));
      m_zoomCombo.Items.Add(I18n.Tr("Uniform scale")); //Scale zoom
      m_zoomCombo.Items.Add("1:1");
      // The combo index is the numeric value of ViewOpt, so the three items must stay in the order
      // that OnConfirm's switch maps back.
      m_zoomCombo.SelectedIndex = (int)m_options.ViewOpt;

      // The font comes from the stored family and size, and the font button label is built from it
      // in LocalizeForm.
      m_font = new Font(m_options.FontFamilyName, (float)m_options.FontSize);

      var partMan = PartManager.AcquireFromDoc(m_doc);
      var parts = partMan.GetPatternParts(VisibleState.Visible);
      for (int r = 0; r < parts.Count; ++r)
      {
        var item = parts[r];
        // A row starts checked only if the caller's list already contains that part object.
        bool checkedItem = m_selectedParts.Contains(item);
        // Each row is given its row index, the part name and its initial checked state. OnConfirm
        // later looks parts up again by that name.
        m_partsGrid.AddItem(new ZalmedexCheckBoxGridItem(
            m_partsGrid,
            r,
            item.Name,
            checkedItem)
        );
      }
      m_partsGrid.UpdateCheckedAll();

      m_exportProcessingsChk.Checked = m_options.ExportProcessings;
    }
    protected void LocalizeForm()
    {
      Title = I18n.Tr("Report Options");

      m_pagesLbl.Text = I18n.Tr("Paging");
      m_zoomLbl.Text = I18n.Tr("Zoom");
      m_pageSizeLbl.Text = I18n.Tr("Page Size");

      m_layoutBox.Text = I18n.Tr("Layout");
      m_portraitRadio.Text = I18n.Tr("Portrait");
      m_landscapeRadio.Text = I18n.Tr("Landscape");

      m_textOptionsBox.Text = I18n.Tr("Text options");
      m_fontLbl.Text = I18n.Tr("Font");
      // The invariant culture keeps a dot as the decimal separator, so Arial at 12 shows as
      // "Arial, 12.0".
      m_fontBtn.Text = m_font.FamilyName + ", " + m_font.Size.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

      m_partsBox.Text = I18n.Tr("Parts to export");
      m_seleectAllPartsChk.Text = I18n.Tr("Select all");

      m_contentOptionsBox.Text = I18n.Tr("Content");
      m_exportProcessingsChk.Text = I18n.Tr("Export processings");
      m_warnImg.ToolTip = I18n.Tr("Any part not contained on the page will be rescaled");

      m_cancelBtn.Text = I18n.Tr("Cancel");
      m_okBtn.Text = I18n.Tr("OK");
    }

    #region Events
    protected override void MapEvents()
    {
      m_portraitRadio.CheckedChanged += OnRadioButtonClicked;
      m_landscapeRadio.CheckedChanged += OnRadioButtonClicked;

      m_zoomCombo.SelectedIndexChanged += delegate
      {
        // Index 2 is "1:1" (full scale), the only zoom mode whose warning tooltip says parts may
        // be rescaled.
        m_warnImg.Visible = m_zoomCombo.SelectedIndex == 2;
      };

      m_pageSizeCombo.SelectedIndexChanged += delegate
      {
        // SelectedKey is the combo item's key, which holds the PageSize enum name. Any value
        // that does not parse falls back to A4.
        if (Enum.TryParse<PageSize>(m_pageSizeCombo.SelectedKey, out PageSize pageSize))
        {
          m_options.PaperSize = pageSize;
        }
        else
        {
          m_options.PaperSize = PageSize.A4;
        }
      };

      m_fontBtn.Click += delegate
      {
        var fontDialog = new FontDialog();
        // The label and m_font change only when the dialog reports a font, and the label is
        // updated only if that font is not null.
        fontDialog.FontChanged += delegate (object obj, EventArgs evt)
        {
          FontDialog fdlg = obj as FontDialog;
          m_font = fdlg?.Font;
          if (m_font != null)
          {
            m_fontBtn.Text = m_font.FamilyName + ", " + m_font.Size.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
          }
        };
        fontDialog.ShowDialog(this);
      };

      m_okBtn.Click += OnConfirm;
      m_cancelBtn.Click += (s, e) =>
      {
        DialogResult = DialogResult.Cancel;
        Close();
      };
    }

    /// <summary>
    /// Both radios share this handler. Any sender other than the portrait radio is treated as
    /// landscape.
    /// </summary>
    private void OnRadioButtonClicked(object sender, EventArgs e)
    {
      if (m_inhibitEvents) { return; }
      m_inhibitEvents = true;

      if (sender == m_portraitRadio)
      {
        m_portraitRadio.Checked = true;
        m_landscapeRadio.Checked = false;
      }
      else
      {
        m_portraitRadio.Checked = false;
        m_landscapeRadio.Checked = true;
      }

      m_inhibitEvents = false;

      // The layout list differs by orientation, so the combo is rebuilt and reset to its first
      // entry (1 part per page) after every switch.
      FillLayoutOptions();
      m_layoutCombo.SelectedIndex = 0;
    }
    private void FillLayoutOptions()
    {
      // Items are added in list order, so a combo index is also an index into the matching choices
      // list.
      m_layoutCombo.Items.Clear();
      if (m_portraitRadio.Checked)
      {
        foreach (var layout in m_layoutPortraitChoices)
        {
          m_layoutCombo.Items.Add(layout.Item2);
        }
      }
      else
      {
        foreach (var layout in m_layoutLandscapeChoices)
        {
          m_layoutCombo.Items.Add(layout.Item2);
        }
      }
    }

    /// <summary>
    /// Copies the font, content flag, orientation, layout and zoom from the controls into
    /// m_options, then rebuilds the selected part list.
    /// </summary>
    private void OnConfirm(object sender, EventArgs e)
    {
      m_options.FontFamilyName = m_font.FamilyName;
      m_options.FontSize = m_font.Size;

      m_options.ExportProcessings = m_exportProcessingsChk.Checked.GetValueOrDefault();

      m_options.ExportPortrait = m_portraitRadio.Checked;
      if (m_portraitRadio.Checked)
      {
        // Both choice lists have three entries, and the combo is filled from the list that matches
        // the checked radio.
        m_options.PartsPerPage = m_layoutPortraitChoices[m_layoutCombo.SelectedIndex].Item1;
      }
      else
      {
        m_options.PartsPerPage = m_layoutLandscapeChoices[m_layoutCombo.SelectedIndex].Item1;
      }

      // Reverses the index order used in FillForm: 0 fit to page, 1 uniform scale, 2 full scale.
      switch (m_zoomCombo.SelectedIndex)
      {
        case 0:
          m_options.ViewOpt = ViewMode.FitToPage;
          break;
        case 1:
          m_options.ViewOpt = ViewMode.UniformScale;
          break;
        case 2:
          m_options.ViewOpt = ViewMode.FullScale;
          break;
      }

      m_selectedParts.Clear();
      var partMan = PartManager.AcquireFromDoc(m_doc);
      foreach (var item in m_partsGrid.CheckedItems)
      {
        // Each grid item's Checked flag is tested again. Parts are found by their shown name, and
        // names that no longer resolve to a PatternPart are skipped.
        if (item is ZalmedexCheckBoxGridItem jcbgItem)
        {
          if (jcbgItem.Checked)
          {
            var part = partMan.Get(jcbgItem.Text) as PatternPart;
            if (part != null)
            {
              m_selectedParts.Add(part);
            }
          }
        }
      }

      DialogResult = DialogResult.Ok;
      Close();
    }
    #endregion //Events

    /// <summary>
    /// Item1 is the parts-per-page count stored in PartsPerPage, and Item2 is the translated combo
    /// text. Portrait offers 6 per page and landscape offers 4.
    /// </summary>
    private readonly List<Tuple<int, string>> m_layoutPortraitChoices = new List<Tuple<int, string>>
    {
      new Tuple<int, string>(1, I18n.Tr("1 part per page")),
      new Tuple<int, string>(2, I18n.Tr("2 parts per page")),
      new Tuple<int, string>(6, I18n.Tr("6 parts per page")),
    };
    private readonly List<Tuple<int, string>> m_layoutLandscapeChoices = new List<Tuple<int, string>>
    {
      new Tuple<int, string>(1, I18n.Tr("1 part per page")),
      new Tuple<int, string>(2, I18n.Tr("2 parts per page")),
      new Tuple<int, string>(4, I18n.Tr("4 parts per page")),
    };

    #region UI
    private GroupBox m_layoutBox;
    private Label m_pageSizeLbl;
    private DropDown m_pageSizeCombo;
    private RadioButton m_portraitRadio;
    private RadioButton m_landscapeRadio;
    private Label m_pagesLbl;
    private DropDown m_layoutCombo;
    private Label m_zoomLbl;
    private DropDown m_zoomCombo;

    private GroupBox m_textOptionsBox;
    private Label m_fontLbl;
    private Button m_fontBtn;

    private GroupBox m_contentOptionsBox;
    private CheckBox m_exportProcessingsChk;

    private GroupBox m_partsBox;
    private CheckBox m_seleectAllPartsChk;
    private ZalmedexCheckBoxGrid<ICheckable> m_partsGrid;
    private ImageView m_warnImg;

    private Button m_cancelBtn;
    private Button m_okBtn;

    /// <summary>
    /// Builds the controls with placeholder texts that LocalizeForm replaces. The left column
    /// stacks the layout, text and content boxes, and the right column holds the parts box. The
    /// bottom row puts the warning icon first, then a null spacer that pushes Cancel and OK to the
    /// right.
    /// </summary>
    private void InitializeComponent()
    {
      Title = "PDF Report Options";

      m_layoutBox = new GroupBox { Text = "Layout" };
      m_pageSizeLbl = (Label)I18n.Tr("Page Size");
      m_pageSizeCombo = new DropDown();
      m_portraitRadio = new RadioButton { Text = "Portrait" };
      m_landscapeRadio = new RadioButton { Text = "Landscape" };
      m_pagesLbl = (Label)I18n.Tr("Paging");
      m_layoutCombo = new DropDown();
      m_zoomLbl = (Label)I18n.Tr("Zoom");
      m_zoomCombo = new DropDown();

      m_textOptionsBox = new GroupBox { Text = "Text Options" };
      m_fontLbl = (Label)I18n.Tr("Font");
      m_fontBtn = new Button { Text = "Select font..." };

      m_contentOptionsBox = new GroupBox { Text = "Content" };
      m_exportProcessingsChk = new CheckBox { Text = "Export Processing" };

      m_partsBox = new GroupBox { Text = "Parts" };
      m_seleectAllPartsChk = new CheckBox { Text = "Select all" };
      m_partsGrid = new ZalmedexCheckBoxGrid<ICheckable>("Text", m_seleectAllPartsChk)
      {
        ID = "m_partsGrid",
        Width = 150,
        Height = 250,
        ShowHeader = false,
      };


      m_warnImg = new ImageView
      {
        Image = UXUtils.GetEtoBitmap("ic_warning"),
        Visible = false,
        Width = 26,
        Height = 26,
      };

      m_cancelBtn = new Button { Text = "Cancel" };
      m_okBtn = new Button { Text = "OK" };

      m_layoutBox.Content = new TableLayout
      {
        Padding = EtoUtils.LayoutPadding,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          TableLayout.Horizontal(EtoUtils.ControlSpacing,
          m_portraitRadio,
          m_landscapeRadio),
          new TableLayout()
          {
            Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
            Rows =
            {
              new TableRow(m_pageSizeLbl, m_pageSizeCombo),
              new TableRow(m_pagesLbl, m_layoutCombo),
              new TableRow(m_zoomLbl, m_zoomCombo),
            }
          }
        }
      };
      m_textOptionsBox.Content = new TableLayout
      {
        Padding = EtoUtils.LayoutPadding,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          new TableRow(m_fontLbl, m_fontBtn),
        }
      };
      m_contentOptionsBox.Content = new TableLayout
      {
        Padding = EtoUtils.LayoutPadding,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          m_exportProcessingsChk
        }
      };
      m_partsBox.Content = new TableLayout
      {
        Padding = EtoUtils.LayoutPadding,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          m_seleectAllPartsChk,
          m_partsGrid,
        }
      };

      var leftContainerLayout = new TableLayout
      {
        Padding = EtoUtils.LayoutPadding,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          m_layoutBox,
          m_textOptionsBox,
          m_contentOptionsBox,
        }
      };
      var rightContainerLayout = new TableLayout
      {
        Padding = EtoUtils.LayoutPadding,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          m_partsBox,
        }
      };

      Content = new TableLayout
      {
        Padding = EtoUtils.DialogPadding,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          TableLayout.Horizontal(
          leftContainerLayout,
          rightContainerLayout),

          TableLayout.Horizontal(EtoUtils.ControlSpacing,
          m_warnImg,
          null, // Spacer
          m_cancelBtn,
          m_okBtn)
        }
      };
    }
    #endregion //UI
  }
}
