/*
 * Drives a modal dialog that edits per-part hatch fill settings (color source, color, opacity,
 * pattern, scale, rotation and hole curves) and stores them in a name-keyed dictionary of
 * HatchData shared with the caller. The constructor builds the controls, fills the part list and
 * the pattern and color-source drop-downs, wires the handlers and then snapshots the incoming data
 * for Cancel. Selecting a part loads its stored data into the controls. Editing a control writes
 * the new value into the data of every selected part, creating that data from the current control
 * values when it is missing. The m_inhibitEvents flag is raised around each programmatic control
 * change so that handlers do not re-enter one another.
 */
using Eto;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino.UI;
using static IxdeTo.HatchNode;

namespace FenreRio.UX
{
    /// <summary>
    /// Modal editor for the hatch data of pattern parts. The first selected part in the grid drives
    /// what the controls show, while every edit is applied to all selected parts.
    /// </summary>
    public class HatchCreateDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// Resolves part names to parts. It is acquired once from the document in the constructor.
        /// </summary>
        private PartManager m_partManager;
        private RhinoDoc m_doc;
        /// <summary>
        /// Re-entrancy guard. Every handler returns at once while this flag is true, and code that
        /// changes controls sets it first so the change does not fire another handler.
        /// </summary>
        private bool m_inhibitEvents = false;
        private const int DefaultScale = 4;
        private const int DefaultRotation = 0;
        private const int DefaultAlpha = 30;
        /// <summary>
        /// Fallback fill color. Its alpha of zero is replaced from the opacity slider through
        /// GetAlphaColor before the color is shown or stored.
        /// </summary>
        private static readonly Color DefaultColor = Color.FromArgb(0, 180, 126, 255);
        /// <summary>
        /// Side length in pixels of the pattern preview image.
        /// </summary>
        private const int k_imageSize = 84;
        private CustomGridCollection<ImageListCheckItem> m_partListView;
        private CheckBox m_selectAllCheckBox;
        private GroupBox m_colorGroupBox;
        private DropDown m_colorSourceCombo;
        private Button m_colorBtn;
        private Label m_alphaLbl;
        private Slider m_alphaSlider;
        private GroupBox m_patternGroupBox;
        private ImageView m_previewImg;
        private DropDown m_patternCombo;
        private Label m_patternScaleLbl;
        private CustomEtoNumericStepper m_patternScaleUpDown;
        private Label m_patternRotationLbl;
        private Slider m_patternRotationSlider;
        private GroupBox m_holesBox;
        private CheckBox m_internalBdryChk;
        private CheckBox m_stabsChk;
        private CheckBox m_markersChk;
        private Button m_cancelBtn;
        private Button m_okBtn;
        private string m_selectedPartName = "";
        /// <summary>
        /// Edited hatch data keyed by part name. The constructor replaces this empty instance with
        /// the caller's dictionary, so every edit is visible to the caller.
        /// </summary>
        private Dictionary<string, HatchData> m_hatches = new Dictionary<string, HatchData>();
        /// <summary>
        /// Deep copies of the caller's entries, taken before any edit. Cancel writes these back
        /// onto the parts' hatches.
        /// </summary>
        private Dictionary<string, HatchData> m_backupData = new Dictionary<string, HatchData>();
        /// <summary>
        /// Keys of the color-source drop-down. They are added in the order layer, object, material,
        /// parent, so each SelectedIndex matches the numeric value of Rhino's ObjectColorSource
        /// (ColorFromLayer = 0 through ColorFromParent = 3), and the code casts between the two
        /// directly.
        /// </summary>
        private string m_fromLayerKey = "from-layer";
        private string m_fromObjectKey = "from-object";
        private string m_fromMaterialKey = "from-material";
        private string m_fromParentKey = "from-parent";
        /// <summary>
        /// Size of one cell in the part grid: the icon size plus 20 pixels wide and plus 30 pixels
        /// tall, which leaves room for the padding and the check box under the image.
        /// </summary>
        private Eto.Drawing.Size m_gridItemSize = new Eto.Drawing.Size(NodeSettings.PartIconSize + 20, NodeSettings.PartIconSize + 30);

        /// <summary>
        /// hatches is aliased rather than copied, so additions, changes and removals made by the
        /// dialog land in the caller's dictionary. selectedPartName picks the part to select first,
        /// and an empty name selects the first grid item.
        /// </summary>
        public HatchCreateDialog(RhinoDoc doc, ref Dictionary<string, HatchData> hatches, string selectedPartName = "")
        {
            m_doc = doc;
            m_partManager = PartManager.AcquireFromDoc(doc);
            m_hatches = hatches;
            m_selectedPartName = selectedPartName;

            // Creates every control. The slider settings and all later steps need these controls
            // to exist.
            InitializeComponent();

            // Rotation is edited in whole degrees from 1 to 360 and is converted to radians only
            // when written into HatchData.
            m_patternRotationSlider.MinValue = 1;
            m_patternRotationSlider.MaxValue = 360;
            m_patternRotationSlider.SnapToTick = false;
            m_patternRotationSlider.TickFrequency = 15;

            // Opacity is edited as a percentage from 1 to 100. It becomes a byte by multiplying by
            // 255 * 0.01, so 100 maps to 255.
            m_alphaSlider.TickFrequency = 15;
            m_alphaSlider.MinValue = 1;
            m_alphaSlider.MaxValue = 100;
            m_alphaSlider.SnapToTick = false;

            LocalizeForm();
            FillForm();
            // Handlers are attached only after FillForm, so populating the list and the drop-downs
            // cannot run them.
            MapEvents();
            // The snapshot is taken before any handler can change the data, so it holds the values
            // the dialog was opened with.
            BackupHatchData();

            // Called directly because setting the initial selection in FillForm happened before
            // any handler was attached. This loads the selected part's data, or the defaults, into
            // the controls and draws the preview.
            OnPartListSelectionChanged(null, null);
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        /// <summary>
        /// Duplicate gives each backup its own HatchData, so later edits to m_hatches entries do
        /// not reach the backup. A duplicate key in the caller's dictionary cannot occur, so Add
        /// cannot throw here.
        /// </summary>
        private void BackupHatchData()
        {
            foreach (var item in m_hatches)
            {
                m_backupData.Add(item.Key, item.Value.Duplicate());
            }
        }

        protected override void FillForm()
        {
            // The part list is filled first because the selection code at the end of this method
            // searches its items.
            FillPartList();

            m_colorSourceCombo.Items.Clear();
            m_colorSourceCombo.Items.Add(I18n.Tr("From layer"), m_fromLayerKey);
            m_colorSourceCombo.Items.Add(I18n.Tr("From object"), m_fromObjectKey);
            m_colorSourceCombo.Items.Add(I18n.Tr("From material"), m_fromMaterialKey);
            m_colorSourceCombo.Items.Add(I18n.Tr("From parent"), m_fromParentKey);
            // The guard keeps the initial choice of "From object" from running
            // OnColorSourceComboChanged.
            m_inhibitEvents = true;
            m_colorSourceCombo.SelectedKey = m_fromObjectKey;
            m_inhibitEvents = false;

            FillPatternCombo();

            // Selects the grid item whose text equals the requested part name. If no item has that
            // name, nothing is selected. With no requested name, the first item is selected when
            // the grid has any items.
            if (!string.IsNullOrEmpty(m_selectedPartName))
            {
                for (int i = 0; i < m_partListView.Items.Count; i++)
                {
                    var item = m_partListView.Items[i];
                    if (item != null && item.Text == m_selectedPartName)
                    {
                        m_partListView.SelectedIndices = new HashSet<int>() { i };
                        break;
                    }
                }
            }
            else
            {
                if (m_partListView.Items.Count > 0)
                {
                    m_partListView.SelectedIndices = new HashSet<int>() { 0 };
                }
            }
        }

        /// <summary>
        /// Enables the editing controls only while at least one part is selected. The color button
        /// also needs "From object" as the color source, and scale and rotation also need a pattern
        /// chosen.
        /// </summary>
        private void EnableDisableControls()
        {
            var selectedItems = new List<ImageListCheckItem>(m_partListView.SelectedItems);
            bool area = selectedItems.Count != 0;
            m_colorSourceCombo.Enabled = area;
            m_colorBtn.Enabled = area && m_colorSourceCombo.SelectedKey == m_fromObjectKey;
            m_alphaSlider.Enabled = area;
            m_patternCombo.Enabled = area;
            m_patternScaleUpDown.Enabled = (area && m_patternCombo.SelectedIndex != -1);
            m_patternRotationSlider.Enabled = (area && m_patternCombo.SelectedIndex != -1);
            m_internalBdryChk.Enabled = area;
            m_stabsChk.Enabled = area;
            m_markersChk.Enabled = area;
        }

        /// <summary>
        /// Overwrites the placeholder texts set in InitializeComponent with translated strings,
        /// including the stabs and markers check boxes.
        /// </summary>
        private void LocalizeForm()
        {
            Title = I18n.Tr("Part filling management");
            m_selectAllCheckBox.Text = I18n.Tr("Select all");
            m_colorGroupBox.Text = I18n.Tr("Color");
            m_alphaLbl.Text = I18n.Tr("Opacity");
            m_patternGroupBox.Text = I18n.Tr("Pattern");
            m_patternScaleLbl.Text = I18n.Tr("Scale");
            m_patternRotationLbl.Text = I18n.Tr("Rotation");
            m_holesBox.Text = I18n.Tr("Holes");
            m_internalBdryChk.Text = I18n.Tr("Internal boundaries");
            m_stabsChk.Text = I18n.Tr("Stabs");
            m_markersChk.Text = I18n.Tr("Markers");
            m_cancelBtn.Text = I18n.Tr("Cancel");
            m_okBtn.Text = I18n.Tr("OK");
        }

        protected override void MapEvents()
        {
            m_colorSourceCombo.SelectedValueChanged += OnColorSourceComboChanged;
            m_colorBtn.Click += OnColorButtonClick;
            m_alphaSlider.ValueChanged += OnOpacityChanged;
            m_patternCombo.SelectedValueChanged += OnPatternComboSelectedIndexChanged;
            m_patternScaleUpDown.ValueChanged += OnPatternScaleChanged;
            m_patternRotationSlider.ValueChanged += OnPatternRotationChanged;
            m_internalBdryChk.CheckedChanged += OnInternalBdryCheckedChanged;
            m_stabsChk.CheckedChanged += OnStabsCheckedChanged;
            m_markersChk.CheckedChanged += OnMarkersCheckedChanged;
            m_cancelBtn.Click += OnCancelButtonClick;
            m_okBtn.Click += OnOkButtonClick;
            m_partListView.SelectedItemsChanged += OnPartListSelectionChanged;
            m_selectAllCheckBox.CheckedChanged += OnSelectAllClick;

            // Keyboard shortcuts: H clicks Cancel and B clicks OK.
            MapKey(Keys.H, () => m_cancelBtn.PerformClick());
            MapKey(Keys.B, () => m_okBtn.PerformClick());
        }

        /// <summary>
        /// Adds one checkable thumbnail item per pattern part of any visibility. Parts with neither
        /// an external boundary nor any boundary are skipped, and so are parts whose thumbnail
        /// comes back null. An item starts checked when m_hatches already holds data for that
        /// part's name.
        /// </summary>
        private void FillPartList()
        {
            m_inhibitEvents = true;

            m_partListView.ClearDataStore();

            int partIconSize = NodeSettings.PartIconSize;
            var parts = m_partManager.GetPatternParts(PartManager.VisibleState.All);
            foreach (var part in parts)
            {
                if (part.GetExternalBoundary() == null && part.GetBoundaries().Count == 0)
                    continue;

                var thumbnailOptions = new PartThumbnailOptions(partIconSize);
                System.Drawing.Bitmap image = part.GetThumbnailSmooth(thumbnailOptions);
                if (image != null)
                {
                    var etoImage = image.ToEto();

                    bool isNodeSelected = GetHatchData(part.Name) != null;
                    var checkItem = new ImageListCheckItem(isNodeSelected, part.Name, etoImage);
                    // Checking or unchecking an item is reported through PropertyChanged, which
                    // adds or removes that part's hatch data in OnPartListItemChecked.
                    checkItem.PropertyChanged += OnPartListItemChecked;
                    m_partListView.AddItem(checkItem);
                }
            }

            m_inhibitEvents = false;
        }

        /// <summary>
        /// Offers Rhino's default hatch patterns, using each name as both text and key. Later code
        /// resolves a key to a document pattern index through the document's hatch pattern table by
        /// name.
        /// </summary>
        private void FillPatternCombo()
        {
            m_patternCombo.Items.Clear();

            var patternNames = new []
            {
                HatchPattern.Defaults.Solid.Name,
                HatchPattern.Defaults.Hatch1.Name,
                HatchPattern.Defaults.Hatch2.Name,
                HatchPattern.Defaults.Hatch3.Name,
                HatchPattern.Defaults.Dash.Name,
                HatchPattern.Defaults.Grid.Name,
                HatchPattern.Defaults.Grid60.Name,
                HatchPattern.Defaults.Plus.Name,
                HatchPattern.Defaults.Squares.Name
            };

            foreach (var name in patternNames)
                m_patternCombo.Items.Add(name, name);

            m_inhibitEvents = true;
            // Solid is preselected so that GetCurrentHatchData always finds a pattern key, even
            // before the user picks one.
            m_patternCombo.SelectedIndex = 0;
            m_inhibitEvents = false;
        }

        /// <summary>
        /// Applies the chosen color source to every selected part and shows the color it resolves
        /// to on the color button. The color is resolved from the object's layer, its material, its
        /// object color with slider alpha, or the part boundary's node color. Without a stored
        /// Rhino object, the fallbacks are the current layer color, black with slider alpha, or
        /// DefaultColor with slider alpha. A part lacking any boundary stops the whole loop early.
        /// </summary>
        private void OnColorSourceComboChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents)
                return;

            if (m_partListView.SelectedItems.Count == 0)
                return;

            if (m_inhibitEvents)
                return;

            EnableDisableControls();

            // Works only because the drop-down items were added in ObjectColorSource order.
            ObjectColorSource colorSource = (ObjectColorSource)m_colorSourceCombo.SelectedIndex;

            m_inhibitEvents = true;

            var items = m_partListView.SelectedItems;
            for (int i = 0; i < items.Count; i++)
            {
                ImageListCheckItem item = items[i];
                if (item == null)
                {
                    m_inhibitEvents = false;
                    return;
                }

                string name = item.Text;
                var part = m_partManager.Get(name) as PatternPart;
                var externalBoundary = part?.GetExternalBoundary();

                if (externalBoundary == null)
                {
                    // Without an external boundary, the part's first boundary stands in, and that
                    // boundary supplies the "From parent" color.
                    var boundaries = part?.GetBoundaries();
                    if (boundaries.Count == 0)
                    {
                        m_inhibitEvents = false;
                        return;
                    }

                    externalBoundary = boundaries[0];
                }

                var hatchData = GetHatchData(name);

                RhinoObject rhinoObject = null;
                if (hatchData != null)
                {
                    hatchData.ColorSource = colorSource;
                    // Only existing data has an object Id to look up. New data is created after
                    // the switch from the current control values, so it also takes this color
                    // source.
                    rhinoObject = Utility.FindObject(m_doc, hatchData.Id);
                }

                switch (colorSource)
                {
                    case ObjectColorSource.ColorFromLayer:
                        if (rhinoObject != null)
                            m_colorBtn.BackgroundColor = m_doc.Layers[rhinoObject.Attributes.LayerIndex].Color.ToEto();
                        else
                            m_colorBtn.BackgroundColor = m_doc.Layers.CurrentLayer.Color.ToEto();
                        break;
                    case ObjectColorSource.ColorFromMaterial:
                        if (rhinoObject != null)
                            m_colorBtn.BackgroundColor = m_doc.Materials[rhinoObject.Attributes.MaterialIndex].DiffuseColor.ToEto();
                        else
                        {
                            Color color = GetAlphaColor(Colors.Black);
                            m_colorBtn.BackgroundColor = color;
                        }
                        break;
                    case ObjectColorSource.ColorFromObject:
                        {
                            Color color = GetAlphaColor(DefaultColor);
                            if (rhinoObject != null)
                                color = GetAlphaColor(rhinoObject.Attributes.ObjectColor.ToEto());
                            m_colorBtn.BackgroundColor = color;
                            break;
                        }
                    case ObjectColorSource.ColorFromParent:
                        m_colorBtn.BackgroundColor = externalBoundary.GetNodeColor().ToEto();
                        break;
                }

                if (hatchData == null)
                {
                    // The new entry reads the combo and the button color that were just set, so it
                    // carries the new source and color.
                    m_hatches[name] = GetCurrentHatchData(name);
                }

                m_colorBtn.Text = "";

                item.Checked = true;
            }

            m_inhibitEvents = false;
        }

        /// <summary>
        /// Opens a color picker that starts at DefaultColor. If the user cancels it, nothing
        /// changes. Otherwise the picked color, with the slider's alpha, becomes the button color
        /// and the object color of every selected part. Parts without data get new data built from
        /// the controls.
        /// </summary>
        private void OnColorButtonClick(object sender, EventArgs e)
        {
            if (m_inhibitEvents)
                return;

            if (m_partListView.SelectedItems.Count == 0)
            {
                MessageBox.Show(I18n.Tr("Please select a part"), I18n.Tr("No part selected"), MessageBoxType.Warning);
                return;
            }

            Color color = DefaultColor;
            var systemColor = Rhino.UI.EtoExtensions.ToSystemDrawing(color);
            bool b = Rhino.UI.Dialogs.ShowColorDialog(ref systemColor);
            if (!b)
                return;

            color = systemColor.ToEto();

            m_inhibitEvents = true;
            var items = m_partListView.SelectedItems;
            for (int i = 0; i < items.Count; i++)
            {
                ImageListCheckItem item = items[i];
                if (item == null)
                    continue;

                // Replaces the picker's alpha with the slider value. At 100 percent this gives
                // 255.
                color = GetAlphaColor(color);
                m_colorBtn.BackgroundColor = color;

                m_colorBtn.Text = "";
                item.Checked = true;

                string name = item.Text;
                var hatchData = GetHatchData(name);
                if (hatchData != null)
                {
                    hatchData.ObjectColor = Rhino.UI.EtoExtensions.ToSystemDrawing(color);
                    // The cast truncates. A slider value of 40 gives 40 * 255 * 0.01 = 102.
                    hatchData.Opacity = (byte)((m_alphaSlider.Value * 255 * 0.01));
                }
                else
                {
                    m_hatches[name] = GetCurrentHatchData(name);
                }
            }

            m_inhibitEvents = false;
        }

        /// <summary>
        /// Selects or clears the whole grid with events held back, so the selection handler runs
        /// once at the end instead of once for each item.
        /// </summary>
        private void OnSelectAllClick(object sender, EventArgs e)
        {
            m_inhibitEvents = true;
            if (m_selectAllCheckBox.Checked.GetValueOrDefault())
            {
                m_partListView.SelectAll();
            }
            else
            {
                m_partListView.UnselectAll();
            }

            m_inhibitEvents = false;
            m_partListView.Invalidate();
            OnPartListSelectionChanged(null, null);
        }

        /// <summary>
        /// Keeps the RGB channels and sets alpha to the slider percentage scaled to 0..255 and
        /// rounded. For example, 40 becomes 102 and 100 becomes 255.
        /// </summary>
        private Color GetAlphaColor(Color color)
        {
            byte alpha = (byte)(Math.Round(m_alphaSlider.Value * 255 * 0.01));
            return Color.FromArgb(color.Rb, color.Gb, color.Bb, alpha);
        }

        /// <summary>
        /// Opacity is stored only while the color source is "From object". For any other source,
        /// moving the slider changes no data.
        /// </summary>
        private void OnOpacityChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents)
                return;

            if (m_colorSourceCombo.SelectedKey != m_fromObjectKey)
                return;

            if (m_inhibitEvents)
                return;

            m_inhibitEvents = true;

            var items = m_partListView.SelectedItems;
            for (int i = 0; i < items.Count; i++)
            {
                ImageListCheckItem item = items[i];
                if (item == null)
                    continue;

                string name = item.Text;
                var hatchData = GetHatchData(name);
                if (hatchData == null)
                {
                    hatchData = GetCurrentHatchData(name);
                    m_hatches[name] = hatchData;
                }
                hatchData.Opacity = (byte)((m_alphaSlider.Value * 255 * 0.01));
                // Re-tints the current button color rather than recomputing it, so the hue stays
                // and only its alpha follows the slider.
                m_colorBtn.BackgroundColor = GetAlphaColor(m_colorBtn.BackgroundColor);

                item.Checked = true;
            }

            m_inhibitEvents = false;
        }

        /// <summary>
        /// Writes the chosen pattern's document index into each selected part's data, then redraws
        /// the grid and the preview. Parts without data get new data that already uses the chosen
        /// pattern.
        /// </summary>
        private void OnPatternComboSelectedIndexChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents)
                return;

            m_inhibitEvents = true;

            var items = m_partListView.SelectedItems;
            for (int i = 0; i < items.Count; i++)
            {
                ImageListCheckItem item = items[i];
                if (item == null)
                    continue;

                string name = item.Text;
                var hatchData = GetHatchData(name);
                if (hatchData != null)
                {
                    hatchData.PatternIndex = m_doc.HatchPatterns.GetPattern(m_patternCombo.SelectedKey).Index;
                }
                else
                {
                    m_hatches[name] = GetCurrentHatchData(name);
                }

                item.Checked = true;
            }

            m_partListView.Invalidate();

            m_inhibitEvents = false;

            PreviewPattern();
        }

        /// <summary>
        /// Copies the stepper value into the scale of every selected part, creating and checking
        /// data as needed through GetHatchFromListViewItem.
        /// </summary>
        private void OnPatternScaleChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents)
                return;

            m_inhibitEvents = true;

            var items = m_partListView.SelectedItems;
            for (int i = 0; i < items.Count; i++)
            {
                ImageListCheckItem item = items[i];
                var hatchData = GetHatchFromListViewItem(item);
                if (hatchData != null)
                {
                    hatchData.Scale = m_patternScaleUpDown.Value;
                }
            }

            m_inhibitEvents = false;

            PreviewPattern();
        }

        /// <summary>
        /// Returns the data for the item's part and creates it from the current controls when it is
        /// missing. It also checks the item, because any edit to a part marks it as hatched. A null
        /// item yields null.
        /// </summary>
        private HatchData GetHatchFromListViewItem(ImageListCheckItem item)
        {
            if (item == null)
                return null;

            string name = item.Text;
            var hatchData = GetHatchData(name);
            if (hatchData == null)
            {
                hatchData = GetCurrentHatchData(name);
                m_hatches[name] = hatchData;
            }

            item.Checked = true;

            return hatchData;
        }

        /// <summary>
        /// Stores the slider's degrees as radians. For example, 90 becomes about 1.5708.
        /// </summary>
        private void OnPatternRotationChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents)
                return;

            m_inhibitEvents = true;

            var items = m_partListView.SelectedItems;
            for (int i = 0; i < items.Count; i++)
            {
                ImageListCheckItem item = items[i];
                var hatchData = GetHatchFromListViewItem(item);
                if (hatchData != null)
                {
                    hatchData.Rotation = RhinoMath.ToRadians(m_patternRotationSlider.Value);
                }
            }

            m_inhibitEvents = false;

            PreviewPattern();
        }

        /// <summary>
        /// Renders the pattern of each selected part into a bitmap and assigns it to the preview
        /// image, so the last selected part's rendering is what remains visible. A part without
        /// data shows a black square. The optional hatch argument skips creating a hatch from the
        /// boundary.
        /// </summary>
        private void PreviewPattern(Hatch hatch = null)
        {
            m_partListView.Invalidate();

            var items = m_partListView.SelectedItems;
            for (int i = 0; i < items.Count; i++)
            {
                ImageListCheckItem item = items[i];
                if (item == null)
                    continue;

                var bitmap = new Eto.Drawing.Bitmap(m_previewImg.Width, m_previewImg.Height, PixelFormat.Format32bppRgba);
                using (var graphics = new Eto.Drawing.Graphics(bitmap))
                {
                    string name = item.Text;
                    var hatchData = GetHatchData(name);
                    if (hatchData == null)
                    {
                        graphics.Clear(Colors.Black);
                    }
                    else
                    {
                        // An 86 by 86 square in the XY plane serves as the hatch boundary. Its
                        // line coordinates are drawn directly as pixel positions, with no
                        // transform.
                        var hatchBoundary = new PolylineCurve(new List<Point3d>() {
                            new Point3d(0, 0, 0),
                            new Point3d(86, 0, 0),
                            new Point3d(86, 86, 0),
                            new Point3d(0, 86, 0),
                            new Point3d(0, 0, 0),
                        });

                        // Angle and scale come from the controls rather than from the stored data,
                        // so the preview follows the slider and stepper as they move.
                        double angleRadians = RhinoMath.ToRadians((double)m_patternRotationSlider.Value);

                        double scale = m_patternScaleUpDown.Value;
                        if (hatch == null)
                        {
                            // 0.01 is the tolerance for building the hatch from the boundary. If
                            // no hatch results, this part is skipped and the previous preview
                            // image stays.
                            var hatches = Hatch.Create(hatchBoundary, hatchData.PatternIndex, angleRadians, scale, 0.01);
                            if (hatches == null || hatches.Length == 0)
                                continue;

                            hatch = hatches[0];
                        }

                        graphics.Clear(Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor.ToEto());

                        var pattern = m_doc.HatchPatterns.FindIndex(hatchData.PatternIndex);
                        // Asks Rhino for the pattern's display geometry at the given scale. Only
                        // the line segments are drawn, in black on the viewport background color.
                        hatch.CreateDisplayGeometry(pattern, scale, out Rhino.Geometry.Curve[] polylines, out Line[] lines, out Brep displayMesh);

                        var pen = new Pen(Colors.Black);
                        foreach (var line in lines)
                        {
                            float x1 = (float)line.From.X;
                            float x2 = (float)line.To.X;
                            float y1 = (float)line.From.Y;
                            float y2 = (float)line.To.Y;
                            graphics.DrawLine(pen, new PointF(x1, y1), new PointF(x2, y2));
                        }
                        // A pattern that yields a fill region but no lines, such as a solid fill,
                        // is shown as a black square.
                        if (lines.Length == 0 && displayMesh != null)
                        {
                            graphics.Clear(Colors.Black);
                        }
                    }
                }

                m_previewImg.Image = bitmap;
            }
        }

        /// <summary>
        /// Sets or clears the InternalBoundaries flag in every selected part's hole mask, leaving
        /// the other flags as they are.
        /// </summary>
        private void OnInternalBdryCheckedChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents)
                return;

            m_inhibitEvents = true;

            var items = m_partListView.SelectedItems;
            for (int i = 0; i < items.Count; i++)
            {
                ImageListCheckItem item = items[i];
                var hatchData = GetHatchFromListViewItem(item);
                if (hatchData != null)
                {
                    if (m_internalBdryChk.Checked.GetValueOrDefault())
                        hatchData.IncludeHoles |= HatchData.EHoleCurves.InternalBoundaries;
                    else
                        hatchData.IncludeHoles &= ~HatchData.EHoleCurves.InternalBoundaries;
                }
            }

            m_inhibitEvents = false;
        }

        /// <summary>
        /// Sets or clears the Stabs flag for every selected part, creating and checking data as
        /// needed.
        /// </summary>
        private void OnStabsCheckedChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents)
                return;

            m_inhibitEvents = true;

            var items = m_partListView.SelectedItems;
            for (int i = 0; i < items.Count; i++)
            {
                ImageListCheckItem item = items[i];
                var hatchData = GetHatchFromListViewItem(item);
                if (hatchData != null)
                {
                    if (m_stabsChk.Checked.GetValueOrDefault())
                        hatchData.IncludeHoles |= HatchData.EHoleCurves.Stabs;
                    else
                        hatchData.IncludeHoles &= ~HatchData.EHoleCurves.Stabs;
                }
            }

            m_inhibitEvents = false;
        }

        /// <summary>
        /// Sets or clears the Markers flag for every selected part, creating and checking data as
        /// needed.
        /// </summary>
        private void OnMarkersCheckedChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents)
                return;

            m_inhibitEvents = true;

            var items = m_partListView.SelectedItems;
            for (int i = 0; i < items.Count; i++)
            {
                ImageListCheckItem item = items[i];
                var hatchData = GetHatchFromListViewItem(item);

                if (hatchData != null)
                {
                    if (m_markersChk.Checked.GetValueOrDefault())
                        hatchData.IncludeHoles |= HatchData.EHoleCurves.Markers;
                    else
                        hatchData.IncludeHoles &= ~HatchData.EHoleCurves.Markers;
                }
            }

            m_inhibitEvents = false;
        }

        /// <summary>
        /// Restores the snapshot by assigning each part's backup data to every hatch the part owns,
        /// for each key now in m_hatches, and then closes with a Cancel result.
        /// </summary>
        private void OnCancelButtonClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;

            var partManager = PartManager.AcquireFromDoc(m_doc);
            foreach (var item in m_hatches)
            {
                var part = partManager.Get(item.Key) as PatternPart;
                foreach (var hatch in part.GetHatches())
                {
                    hatch.Data = m_backupData[item.Key];
                }
            }

            Close();
        }

        /// <summary>
        /// Ensures every selected part is checked, fills any null entry with data from the
        /// controls, and closes with an Ok result. The caller then reads m_hatches.
        /// </summary>
        private void OnOkButtonClick(object sender, EventArgs e)
        {
            if (m_partListView.SelectedItems.Count > 1)
            {
                var items = m_partListView.SelectedItems;
                for (int i = 0; i < items.Count; i++)
                {
                    items[i].Checked = true;
                }
            }

            var keys = new List<string>(m_hatches.Keys);
            foreach (var key in keys)
            {
                var hatchData = GetHatchData(key);
                if (hatchData == null)
                {
                    hatchData = GetCurrentHatchData(key);
                    // 76 is about 30 percent of 255, which matches DefaultAlpha.
                    hatchData.Opacity = 76;
                    m_hatches[key] = hatchData;
                }
            }

            DialogResult = DialogResult.Ok;
            Close();
        }

        /// <summary>
        /// Loads the controls from the data of the first selected part, found by comparing
        /// PartName. It skips parts that are not pattern parts or that have no boundary. If no data
        /// is found, the controls return to the defaults. It then updates the enabled states and
        /// redraws the preview.
        /// </summary>
        private void OnPartListSelectionChanged(object sender, EventArgs e)
        {
            if (m_inhibitEvents)
                return;

            EnableDisableControls();

            if (m_partListView.SelectedItems.Count == 0)
            {
                return;
            }

            string name = m_partListView.SelectedItems[0].Text;
            bool foundSelectedHatchData = false;

            m_inhibitEvents = true;

            foreach (var kvp in m_hatches)
            {
                var hatchData = kvp.Value;
                if (hatchData.PartName == name)
                {
                    var part = m_partManager.Get(hatchData.PartName) as PatternPart;

                    if (part != null)
                    {
                        var externalBoundary = part.GetExternalBoundary();
                        if (externalBoundary == null)
                        {
                            List<BoundaryNode> boundaries = part.GetBoundaries();
                            if (boundaries.Count == 0) continue;

                            externalBoundary = boundaries[0];
                        }
                        SetControlsState(externalBoundary, hatchData);

                        // Runs after SetControlsState, which selects Solid, so this line replaces
                        // that choice with the stored pattern.
                        m_patternCombo.SelectedKey = m_doc.HatchPatterns[hatchData.PatternIndex].Name;
                        m_patternScaleUpDown.Value = hatchData.Scale;
                        // Stored radians are converted back to degrees and truncated by the int
                        // cast.
                        m_patternRotationSlider.Value = (int)RhinoMath.ToDegrees(hatchData.Rotation);
                        m_internalBdryChk.Checked = hatchData.IncludeHoles.HasFlag(HatchData.EHoleCurves.InternalBoundaries);
                        m_stabsChk.Checked = hatchData.IncludeHoles.HasFlag(HatchData.EHoleCurves.Stabs);
                        m_markersChk.Checked = hatchData.IncludeHoles.HasFlag(HatchData.EHoleCurves.Markers);

                        foundSelectedHatchData = true;

                        break;
                    }
                }
            }

            m_inhibitEvents = false;

            if (!foundSelectedHatchData)
            {
                SetDefaultControls();
            }

            EnableDisableControls();

            PreviewPattern();
        }

        /// <summary>
        /// Checking an item creates its part's data from the current controls, and unchecking it
        /// removes that data. Either way, the item becomes the only selected one. Changes are
        /// ignored until the form has loaded, which covers the items created in the constructor.
        /// </summary>
        private void OnPartListItemChecked(object sender, EventArgs e)
        {
            if (m_inhibitEvents || !Loaded)
                return;

            m_inhibitEvents = true;

            string name = "";
            ImageListCheckItem senderItem = sender as ImageListCheckItem;
            if (senderItem == null)
                return;

            // The selection change fires while m_inhibitEvents is true, so the controls are not
            // reloaded for the newly selected part.
            m_partListView.UnselectAll();
            m_partListView.SelectedIndex = m_partListView.IndexOf(senderItem);

            name = senderItem.Text;

            HatchData hatchData = null;
            if (senderItem.Checked == false)
            {
                foreach (var kvp in m_hatches)
                {
                    var data = kvp.Value;
                    if (data.PartName == name)
                    {
                        hatchData = data;
                        break;
                    }
                }
            }
            else
            {
                m_hatches[name] = GetCurrentHatchData(name);
            }

            if (hatchData != null)
                m_hatches.Remove(name);

            m_inhibitEvents = false;
        }

        /// <summary>
        /// Resets the controls to the defaults: "From object" (index 1), opacity 30, DefaultColor
        /// with that alpha, a Solid pattern at scale 4 and rotation 0, and internal boundaries
        /// checked. It does not change any stored data.
        /// </summary>
        private void SetDefaultControls()
        {
            m_inhibitEvents = true;

            m_colorSourceCombo.SelectedIndex = 1;
            m_colorBtn.Text = I18n.Tr("");
            m_alphaSlider.Value = DefaultAlpha;
            Color color = GetAlphaColor(DefaultColor);
            m_colorBtn.BackgroundColor = color;

            m_patternCombo.SelectedKey = HatchPattern.Defaults.Solid.Name;
            m_patternScaleUpDown.Value = DefaultScale;
            m_patternRotationSlider.Value = DefaultRotation;

            m_internalBdryChk.Checked = true;

            m_inhibitEvents = false;
        }

        /// <summary>
        /// Shows the color of the stored data's color source on the button and selects that source.
        /// Only "From object" also moves the opacity slider, using Opacity / 255 * 100. For
        /// example, 76 gives about 29.8, which rounds to 30. Layer, material and parent colors come
        /// from the Rhino object found by the boundary's Id.
        /// </summary>
        private void SetControlsState(BoundaryNode externalBoundary, HatchData hatchdata)
        {
            if (externalBoundary == null || hatchdata == null)
                return;

            Color color = Colors.Black;
            if (hatchdata.ColorSource == ObjectColorSource.ColorFromObject)
            {
                m_alphaSlider.Value = (int)Math.Round(hatchdata.Opacity / 255.0 * 100);
                color = GetAlphaColor(hatchdata.ObjectColor.ToEto());
            }
            else if (hatchdata.ColorSource == ObjectColorSource.ColorFromLayer)
            {
                var rhinoObject = Utility.FindObject(m_doc, externalBoundary.RhinoId);
                color = m_doc.Layers[rhinoObject.Attributes.LayerIndex].Color.ToEto();
            }
            else if (hatchdata.ColorSource == ObjectColorSource.ColorFromMaterial)
            {
                var rhinoObject = Utility.FindObject(m_doc, externalBoundary.RhinoId);
                color = m_doc.Materials[rhinoObject.Attributes.MaterialIndex].DiffuseColor.ToEto();
            }
            else if (hatchdata.ColorSource == ObjectColorSource.ColorFromParent)
            {
                var rhinoObject = Utility.FindObject(m_doc, externalBoundary.RhinoId);
                color = rhinoObject.Attributes.ObjectColor.ToEto();
            }
            else
            {
                m_colorBtn.Enabled = false;
            }

            // Setting the index happens while the caller holds m_inhibitEvents, so
            // OnColorSourceComboChanged does not run. EnableDisableControls then recomputes the
            // enabled state of the color button from the new source.
            m_colorSourceCombo.SelectedIndex = (int)hatchdata.ColorSource;
            EnableDisableControls();
            m_colorBtn.BackgroundColor = color;
            m_colorBtn.Text = "";
            m_patternCombo.SelectedKey = HatchPattern.Defaults.Solid.Name;
        }

        /// <summary>
        /// Looks up data by part name. A missing name gives null.
        /// </summary>
        private HatchData GetHatchData(string name)
        {
            HatchData data;
            if (m_hatches.TryGetValue(name, out data))
                return data;

            return null;
        }

        /// <summary>
        /// Builds new HatchData from the current controls. It uses an empty object Id, the pattern
        /// index of the selected combo key, the button's background color with its own alpha, the
        /// color source cast from the combo index, and the opacity slider truncated to a byte.
        /// </summary>
        private HatchData GetCurrentHatchData(string partName)
        {
            int patternIndex = m_doc.HatchPatterns.GetPattern(m_patternCombo.SelectedKey).Index;
            var color = GetAlphaColor(DefaultColor);
            var etoColor = m_colorBtn.BackgroundColor;
            color = Color.FromArgb(etoColor.Rb, etoColor.Gb, etoColor.Bb, etoColor.Ab);
            Rhino.UI.EtoExtensions.ToSystemDrawing(color);

            return new HatchData(Guid.Empty, partName, Rhino.UI.EtoExtensions.ToSystemDrawing(color), (ObjectColorSource)m_colorSourceCombo.SelectedIndex, patternIndex)
            {
                Opacity = (byte)((m_alphaSlider.Value * 255 * 0.01))
            };
        }

        /// <summary>
        /// Builds the layout. The part grid's cell factory places the item's image over a check box
        /// whose Checked state is bound to the item, so ticking a cell raises the item's
        /// PropertyChanged. Its assign callback highlights selected cells and refreshes the image
        /// when a cell is reused. Below the grid come the select-all box, the color and pattern
        /// group boxes side by side, the hole options, and the right-aligned Cancel and OK buttons.
        /// All texts set here are replaced by LocalizeForm.
        /// </summary>
        private void InitializeComponent()
        {
            this.MinimumSize = new Eto.Drawing.Size(400, 300);
            this.Resizable = true;
            this.Padding = new Eto.Drawing.Padding(10);
            this.ID = "HatchCreateDialog";

            Func<ObservableCollection<ImageListCheckItem>, int, Control> func = (coll, index) =>
            {
                var checkBox = new CheckBox { ID = $"m_checkBox_{index}", Text = coll[index].Text };
                checkBox.Bind<bool?>("Checked", coll[index], "Checked");

                int padding = 5;
                int spacing = 1;

                var panel = new Panel();
                panel.Size = m_gridItemSize;
                panel.Content = new TableLayout
                {
                    Padding = padding,
                    Spacing = new Eto.Drawing.Size(spacing, spacing),
                    Rows = {
                        new ImageView { ID = $"m_image_{index}", Image = coll[index].Image, Width = coll[index].Image.Width, Height = coll[index].Image.Height },
                        checkBox
                    }
                };

                return panel;
            };

            Action<Control, ObservableCollection<ImageListCheckItem>, int> assignFunc = (ctrl, coll, index) =>
            {
                if (!(ctrl is Panel panel))
                    return;

                bool areaselected = m_partListView.SelectedIndices.Contains(index);
                panel.BackgroundColor = areaselected ? SystemColors.HighlightText : Colors.Transparent;

                var imageView = panel.FindChild<ImageView>($"m_image_{index}");
                imageView.Image = coll[index].Image;
            };

            m_partListView = new CustomGridCollection<ImageListCheckItem>(new List<ImageListCheckItem>(), func, assignFunc)
            {
                AllowMultiSelection = true,
                Size = new Eto.Drawing.Size(515, 200),
                TabIndex = 0,
                ID = "m_partListView"
            };
            m_selectAllCheckBox = new CheckBox { ID = "m_selectAllCheckBox", TabIndex = 0 };
            m_colorSourceCombo = new DropDown() { Width = -1, ID = "m_colorSourceCombo" };
            m_colorBtn = new Button() { Width = -1, ID = "m_colorBtn" };
            m_alphaLbl = new Label { Text = "Opacity" };
            m_alphaSlider = new Slider() { Width = -1, ID = "m_alphaSlider" };
            m_colorGroupBox = new GroupBox() { TabIndex = 1, Width = 180, Content = new TableLayout() { Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing), Rows = { m_colorSourceCombo, m_colorBtn, TableLayout.Horizontal(m_alphaLbl, m_alphaSlider) } } };
            m_previewImg = new ImageView() { Size = new Eto.Drawing.Size(k_imageSize, k_imageSize) };
            m_patternCombo = new DropDown() { Width = -1, ID = "m_patternCombo" };
            m_patternScaleLbl = new Label { Text = "Scale" };
            m_patternScaleUpDown = new CustomEtoNumericStepper() { ID = "m_patternScaleUpDown" };
            m_patternRotationLbl = new Label { Text = "Rotation" };
            m_patternRotationSlider = new Slider() { ID = "m_patternRotationSlider" };
            var patternSettingsLayout = new TableLayout()
            {
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = {
                    m_patternCombo,
                    new TableLayout()
                    {
                        Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                        Rows = {
                            new TableRow(m_patternScaleLbl, m_patternScaleUpDown),
                            new TableRow(m_patternRotationLbl, m_patternRotationSlider)
                        }
                    }
                }
            };
            var patternGroupBoxContent = new TableLayout() { Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing), Rows = { new TableRow(m_previewImg, patternSettingsLayout) } };
            {
                patternGroupBoxContent.TabIndex = 2;
            }
            m_patternGroupBox = new GroupBox() { Width = 320, Content = patternGroupBoxContent };
            this.m_internalBdryChk = new CheckBox() { Text = "Internal boundaries", ID = "m_internalBdryChk" };
            this.m_markersChk = new CheckBox() { Text = "Stabs", ID = "m_markersChk" };
            this.m_stabsChk = new CheckBox() { Text = "Markers", ID = "m_stabsChk" };
            m_holesBox = new GroupBox() { TabIndex = 3, Content = TableLayout.Horizontal(EtoUtils.ControlSpacing, m_internalBdryChk, m_stabsChk, m_markersChk) };
            m_cancelBtn = new Button() { TabIndex = 4, ID = "m_cancelBtn" };
            m_okBtn = new Button() { TabIndex = 5, ID = "m_okBtn" };

            var buttonRow = TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_cancelBtn, m_okBtn);
            this.Content = new TableLayout
            {
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = {
                    new TableRow(m_partListView) { ScaleHeight = true },
                    m_selectAllCheckBox,
                    new TableLayout
                    {
                        Rows = { new TableRow (
                            new TableCell(m_colorGroupBox, false),
                            new TableCell(m_patternGroupBox, true)) }
                    },
                    m_holesBox,
                    buttonRow
                }
            };
        }
    }
}
