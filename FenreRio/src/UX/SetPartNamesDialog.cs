/*
 * Dialog that lists parts with thumbnails and an editable name column so the user can rename them.
 * The constructor builds the controls, creates one row model per part, binds the grid and wires
 * the buttons. Row models raise PropertyChanged so the grid follows edits. On OK, PartNamesMapping
 * is filled from each part's current name to the entered name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Parts;
using System.Collections.ObjectModel;

namespace FenreRio.UX;

public class SetPartNamesDialog : PatternNodeEtoDialog
{
    /// <summary>
    /// Row model: Name starts as the part's name and is edited, while OriginalName keeps that
    /// starting value; PropertyChanged fires only on a real change.
    /// </summary>
    internal class PartNameDataModel(PatternPart part, Eto.Drawing.Bitmap bmp) : System.ComponentModel.INotifyPropertyChanged
    {
        public PatternPart Part = part;
        public string OriginalName { get => m_originalName; }
        private string m_originalName = part.Name;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get => m_name;
            set
            {
                if (m_name != value)
                {
                    m_name = value;
                    PropertyChanged?.Invoke(this, new(nameof(Name)));
                }
            }
        }
        private string m_name = part.Name;

        public Eto.Drawing.Bitmap PreviewBitmap
        {
            get => m_previewBitmap;
            set
            {
                if (m_previewBitmap != value)
                {
                    m_previewBitmap = value;
                    PropertyChanged?.Invoke(this, new(nameof(PreviewBitmap)));
                }
            }
        }
        private Eto.Drawing.Bitmap m_previewBitmap = bmp;
    }
    
    private GridColumn? m_previewCol;
    private GridColumn? m_nameCol;
    private GridView m_partGrid;
    private ObservableCollection<PartNameDataModel> m_partsDataStore = new();
            
    private Button m_cancelBtn;
    private Button m_okBtn;

    public Dictionary<string, string> PartNamesMapping = new();

    public SetPartNamesDialog(List<PatternPart> parts)
    {
        // Must run before LocalizeForm, which sets text on the buttons created here.
        InitializeComponent();
        LocalizeForm();
        Resizable = true;

        int iconSize = IxdeTo.NodeSettings.PartIconSize;
        foreach (var part in parts)
        {
            var iconOptions = new PartThumbnailOptions(iconSize);
            // The System.Drawing thumbnail is converted to an Eto bitmap for the image cell.
            System.Drawing.Bitmap bmp = part.GetThumbnailFast(iconOptions);
            m_partsDataStore.Add(new(part, IxdeTo.EtoUtils.ToEto(bmp)));
        }

        FillForm();
        MapEvents();
        m_okBtn.Click += OnOkClick;
        m_cancelBtn.Click += OnCancelClick;
    }

    public override void SetDefaultButton()
    {
        DefaultButton = m_okBtn;
    }

    protected void LocalizeForm()
    {
        this.Title = IxdeTo.I18n.Tr("Set part names");
        m_okBtn.Text = IxdeTo.I18n.Tr("OK");
        m_cancelBtn.Text = IxdeTo.I18n.Tr("Cancel");
    }

    protected override void FillForm()
    {
        // The cell binds by the string "PreviewBitmap", which must match the model's property
        // name.
        m_previewCol = new GridColumn
        {
            AutoSize = true, Editable = false, Sortable = false,
            DataCell = new ImageViewCell("PreviewBitmap"),
        };
        m_partGrid.Columns.Add(m_previewCol);

        m_nameCol = new GridColumn
        {
            AutoSize = true,
            Editable = true, Sortable = true,
            DataCell = new TextBoxCell(nameof(PartNameDataModel.Name)),
        };
        m_partGrid.Columns.Add(m_nameCol);

        m_partGrid.DataStore = m_partsDataStore;
    }

    private void OnOkClick(object? sender, EventArgs e)
    {
        // Pushes text still in an open cell editor into the model before the names are read.
        m_partGrid.CommitEdit();
        foreach (var item in m_partsDataStore)
        {
            var part = item.Part;
            // Keyed by the part's current name; unchanged rows map to themselves, and if two parts
            // share a name the later row overwrites the earlier.
            PartNamesMapping[part.Name] = item.Name;
        }
        this.DialogResult = DialogResult.Ok;
        this.Close();
    }

    private void OnCancelClick(object? sender, EventArgs e)
    {
        // PartNamesMapping stays empty on cancel.
        this.DialogResult = DialogResult.Cancel;
        this.Close();
    }

    protected override void MapEvents()
    {
        // The B key acts as clicking OK.
        MapKey(Keys.B, () => { m_okBtn.PerformClick(); });
    }

    /// <summary>
    /// The grid takes all extra height; the null cell in the bottom row absorbs width, pushing the
    /// buttons right.
    /// </summary>
    void InitializeComponent()
    {
        this.Title = "Set part names";
        this.MinimumSize = new Eto.Drawing.Size(250, 350);
        this.Padding = 8;

        m_partGrid = new GridView();
        m_cancelBtn = new Button{ Text = "Cancel" };
        m_okBtn = new Button { Text = "OK" };

        var layout = new TableLayout()
        {
            Spacing = new Eto.Drawing.Size(4, 4),
        };

        layout.Rows.Add(new TableRow(new TableCell((Control)m_partGrid)) { ScaleHeight = true });
        layout.Rows.Add(TableLayout.Horizontal(4,
            null, (Control)m_cancelBtn, (Control)m_okBtn
        ));

        this.Content = layout;
    }
}
