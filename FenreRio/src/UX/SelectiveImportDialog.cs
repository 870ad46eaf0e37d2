/*
 * Shows a resizable Eto dialog that lets the user choose what to take from a 3dm file: base
 * curves, either part names or part content, grade centers, and which parts. The constructor
 * builds the controls, sets their translated text, fills the part grid with thumbnails drawn from
 * the import file, and only then wires the event handlers. The two part checkboxes uncheck each
 * other, and the m_lockRefresh flag keeps one handler's change from re-entering the other. OK
 * packs the control state into an ImportConfig, read back through Config.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Parts;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace FenreRio.UX;

public class SelectiveImportDialog : PatternNodeEtoDialog
{

    /// <summary>
    /// Source file for thumbnail geometry; node ids are looked up here, not in the active Rhino
    /// document.
    /// </summary>
    File3dm m_importDoc;
    ImportConfig m_importConf;

    /// <summary>
    /// Set while a part checkbox handler changes another checkbox, so the handler that change
    /// triggers returns at once.
    /// </summary>
    bool m_lockRefresh;
    CheckBox m_baseCurveCheckBox, m_partCheckBox, m_partContentCheckBox, m_gradingCentersChk;
    GroupBox m_partsBox;
    CheckBox m_selectAllPartsCheck;
    CustomGridCollection<ImageListCheckItem> m_partList;
    CheckBox m_convertToBaseLines;
    Button m_okBtn;

    public ImportConfig Config => m_importConf;

    /// <summary>
    /// InitializeComponent must run first, because LocalizeForm and InitializeForm use the controls
    /// it creates.
    /// </summary>
    public SelectiveImportDialog(PartManager importManager, File3dm importDoc)
    {
        InitializeComponent();

        m_importDoc = importDoc;
        Resizable = true;

        LocalizeForm();
        InitializeForm(importManager);

        m_okBtn.Click += OnOkClicked;
        m_convertToBaseLines.CheckedChanged += OnConvertToBaseLinesCheckedChanged;
    }

    public override void SetDefaultButton()
    {
        DefaultButton = m_okBtn;
    }

    /// <summary>
    /// Lists every part except AutoPart instances, all unchecked. The parts box stays disabled
    /// until one of the part checkboxes enables it, and handlers are attached only after the list
    /// is filled.
    /// </summary>
    void InitializeForm(PartManager manager)
    {
        int iconSize = Utility.ScalePixels(NodeSettings.PartIconSize);

        m_partList.ClearDataStore();
        foreach (PartLike part in manager)
        {
            if (part is AutoPart)
                continue;

            Bitmap thumbnail = EtoUtils.ToEto(GenThumbnail(part, iconSize));
            ImageListCheckItem item = new ImageListCheckItem(false, part.Name, thumbnail, null);
            item.Checked = false;
            m_partList.AddItem(item);
        }
        // disable parts box by default
        m_partsBox.Enabled = false;

        m_selectAllPartsCheck.CheckedChanged += OnSelectAllChecked;
        m_partCheckBox.CheckedChanged += OnPartNameBtnClick;
        m_partContentCheckBox.CheckedChanged += OnPartBtnClick;
    }

    /// <summary>
    /// Draws only nodes whose RhinoId resolves to a curve in the import file, adding each node's
    /// color at the same index as its curve. Other nodes add nothing to the image.
    /// </summary>
    System.Drawing.Bitmap GenThumbnail(PartLike part, int size)
    {
        List<Rhino.Geometry.Curve> curveList = new List<Rhino.Geometry.Curve>();
        List<System.Drawing.Color> colors = new List<System.Drawing.Color>();
        List<ProcessingApplication> applications = new List<ProcessingApplication>();
        foreach (PatternNode node in part.Nodes)
        {
            var rhinoObject = FindObject(node.RhinoId);
            if (rhinoObject != null)
            {
                if (rhinoObject.Geometry is Rhino.Geometry.Curve curve)
                {
                    curveList.Add(curve);
                    colors.Add(node.GetNodeColor());
                }
            }            
        }

        System.Drawing.Bitmap thumb = new System.Drawing.Bitmap(size, size);
        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(thumb))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            PartThumbnailOptions options = new PartThumbnailOptions(size, -1, 0, false, false, null, false);
            Utility.RenderSmooth(g, curveList, colors, new List<AnnotationObjectBase>(), options, false, applications);
        }
        return thumb;
    }

    Rhino.FileIO.File3dmObject FindObject(Guid id)
    {
        return m_importDoc.Objects.FindId(id);
    }

    void LocalizeForm()
    {
        Title = I18n.Tr("Import configuration");
        m_baseCurveCheckBox.Text = I18n.Tr("Import base curve");
        m_partCheckBox.Text = I18n.Tr("Import parts");
        m_partContentCheckBox.Text = I18n.Tr("Import part content");
        m_gradingCentersChk.Text = I18n.Tr("Import grade centers");
        m_selectAllPartsCheck.Text = I18n.Tr("Select all");
        m_convertToBaseLines.Text = I18n.Tr("Convert to base lines");
        m_okBtn.Text = I18n.Tr("OK");
    }

    protected override void FillForm() { }

    protected override void MapEvents()
    {
        // Pressing B acts like clicking OK, so the same validation runs.
        MapKey(Keys.B, () => m_okBtn.PerformClick());
    }

    /// <summary>
    /// Each checked grid item adds its Text, which is the part name, to PartNames. m_importConf is
    /// stored before validation, so Config holds the last attempt even when the warning keeps the
    /// dialog open.
    /// </summary>
    void OnOkClicked(object sender, EventArgs evt)
    {
        ImportConfig importConfig = new ImportConfig();
        importConfig.PartNames = new List<string>();
        for (int i = 0; i < m_partList.Items.Count; i++)
            if (m_partList.Items[i].Checked.GetValueOrDefault())
                importConfig.PartNames.Add(m_partList.Items[i].Text);

        importConfig.ImportBaseLine = m_baseCurveCheckBox.Checked.GetValueOrDefault();
        importConfig.ImportPartsName = m_partCheckBox.Checked.GetValueOrDefault();
        importConfig.ImportPartContent = m_partContentCheckBox.Checked.GetValueOrDefault();
        importConfig.ConvertToBaseLines = m_convertToBaseLines.Checked != null ? (bool)m_convertToBaseLines.Checked : false;
        importConfig.ImportGradeCenters = m_gradingCentersChk.Checked.GetValueOrDefault();

        m_importConf = importConfig;

        // Example: "Import part content" checked with no part ticked gives a warning and a return,
        // so DialogResult stays unset and the dialog remains open.
        if ((importConfig.ImportPartContent || importConfig.ImportPartsName) && importConfig.PartNames.Count == 0)
        {
            MessageBox.Show(this, I18n.Tr("Select at least one part to import."), I18n.Tr("No parts selected."), MessageBoxButtons.OK, MessageBoxType.Warning);
            return;
        }        

        this.DialogResult = DialogResult.Ok;
        Close();
    }

    /// <summary>
    /// Copies the select-all state to every item. The grid checkboxes are bound two-way to each
    /// item's Checked.
    /// </summary>
    void OnSelectAllChecked(object sender, EventArgs evt)
    {
        if (m_lockRefresh)
            return;

        for (int i = 0; i < m_partList.Items.Count; i++)
        {
            m_partList.Items[i].Checked = m_selectAllPartsCheck.Checked.GetValueOrDefault();
        }
    }

    /// <summary>
    /// Only a definite false disables the box; a null state falls into the else branch. Unchecking
    /// content also clears "Convert to base lines", which is enabled only while content import is
    /// on. Checking content turns part-name import off.
    /// </summary>
    void OnPartBtnClick(object sender, EventArgs evt)
    {
        if (m_lockRefresh)
            return;
        m_lockRefresh = true;
        if (m_partContentCheckBox.Checked == null ? false : !(bool)m_partContentCheckBox.Checked)
        {
            m_partsBox.Enabled = false;
            m_convertToBaseLines.Enabled = false;
            m_convertToBaseLines.Checked = false;
        }
        else
        {
            m_partsBox.Enabled = true;
            m_partCheckBox.Checked = false;
            m_convertToBaseLines.Enabled = true;
        }
        m_lockRefresh = false;
    }

    /// <summary>
    /// Mirror of OnPartBtnClick: checking part names turns content import off and enables the parts
    /// box.
    /// </summary>
    void OnPartNameBtnClick(object sender, EventArgs evt)
    {
        if (m_lockRefresh)
            return;
        m_lockRefresh = true;
        if (m_partCheckBox.Checked == null ? false : !(bool)m_partCheckBox.Checked)
        {
            m_partsBox.Enabled = false;
        }
        else
        {
            m_partContentCheckBox.Checked = false;
            m_partsBox.Enabled = true;
        }
        m_lockRefresh = false;
    }

    /// <summary>
    /// Answering No or Cancel unchecks the box again. That raises this event once more with Checked
    /// false, so no second prompt appears.
    /// </summary>
    void OnConvertToBaseLinesCheckedChanged(object sender, EventArgs e)
    {
        if (m_convertToBaseLines.Checked != null && (bool)m_convertToBaseLines.Checked )
        {
            var res = MessageBox.Show(this, I18n.Tr("By importing parts as base lines all dependencies and relationships will be lost. Are you sure?"), I18n.Tr("Warning"), MessageBoxButtons.YesNo, MessageBoxType.Information);
            if (res == DialogResult.No || res == DialogResult.Cancel)
            {
                m_convertToBaseLines.Checked = false;
            }
        }
    }

    /// <summary>
    /// Each grid cell gets index-suffixed IDs, so dataStoreTemplate can find its image and label.
    /// Example cell size, with a 64 px icon: 8+4+18+64 = 94 wide and 8+4+64+24 = 100 tall.
    /// </summary>
    void InitializeComponent()
    {
        MinimumSize = new Size(200,300);
        Padding = 10;

        m_baseCurveCheckBox = new CheckBox{ ID = "m_baseCurveCheckBox" };
        m_partCheckBox = new CheckBox{ ID = "m_partCheckBox" };
        m_partContentCheckBox = new CheckBox { ID = "m_partContentCheckBox" };
        m_gradingCentersChk = new CheckBox{ ID = "m_gradingCentersChk" };
        m_selectAllPartsCheck = new CheckBox();

        var itemTemplate = new Func<ObservableCollection<ImageListCheckItem>, int, Control>((coll, index) =>
        {
            var check = new CheckBox { ID = $"m_checkBox_{index}", Width = 18, Height = 18 };
            check.Bind<bool?>("Checked", coll[index], "Checked", DualBindingMode.TwoWay);

            var imageView = new ImageView { ID = $"m_image_{index}", Image = ((ImageListCheckItem)coll[index]).Image, Width = ((ImageListCheckItem)coll[index]).Image.Width, Height = ((ImageListCheckItem)coll[index]).Image.Height };
            var partNameLbl = new Label { TextAlignment = TextAlignment.Center, ID = $"m_label_{index}", Text = ((ImageListCheckItem)coll[index]).Text, Width = ((ImageListCheckItem)coll[index]).Image.Width, Height = 24 };

            int padding = 4;
            int spacing = 4;
            var itemPanel = new Panel
            {
                Content = new TableLayout
                {
                    Padding = padding,
                    Spacing = new Size(spacing, spacing),
                    Rows =
                {
                    new TableRow(
                        check,
                        imageView
                    ),
                    new TableRow(
                        null,
                        partNameLbl
                    )
                }
                },
                Size = new Size(2 * padding + spacing + check.Width + imageView.Width, 2 * padding + spacing + imageView.Height + partNameLbl.Height)
            };

            return itemPanel;
        });

        var dataStoreTemplate = new Action<Control, ObservableCollection<ImageListCheckItem>, int>((ctrl, coll, index) =>
        {
            var item = ctrl as Panel;
            if (item == null)
                return;
            item.FindChild<ImageView>($"m_image_{index}").Image = coll[index].Image;
            item.FindChild<Label>($"m_label_{index}").Text = coll[index].Text;
        });

        m_partList = new CustomGridCollection<ImageListCheckItem>(new List<ImageListCheckItem>(), itemTemplate, dataStoreTemplate)
        {
            Size = new Size(300, 320),
        };

        m_convertToBaseLines = new CheckBox();

        m_partsBox = new GroupBox
        {
            Content = new TableLayout
            {
                Padding = new Padding(0, 5, 0, 0),
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    (Control)m_selectAllPartsCheck,
                    new TableRow{ Cells = { (Control)m_partList }, ScaleHeight = true },
                    (Control)m_convertToBaseLines
                }
            }
        };

        m_okBtn = new Button
        {
            Text = "OK"
        };

		var layout = new TableLayout
        {
			Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
			Rows = {
                (Control)m_baseCurveCheckBox,
                (Control)m_partCheckBox,
                (Control)m_partContentCheckBox,
                (Control)m_gradingCentersChk,
                new TableRow{ Cells = {(Control)m_partsBox}, ScaleHeight = true },
                (Control)TableLayout.Horizontal(null, (Control)m_okBtn)
            }
        };

		this.Content = layout;
    }

    /// <summary>
    /// A value type, but copies still share the one PartNames list.
    /// </summary>
    public struct ImportConfig
    {
        public bool ImportBaseLine;
        public bool ImportPartsName;
        public bool ImportPartContent;
        public bool ConvertToBaseLines;
        public List<string> PartNames;
        public bool ImportGradeCenters;
    }
}
