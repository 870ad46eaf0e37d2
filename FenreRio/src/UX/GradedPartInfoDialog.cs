/*
 * Shows the perimeter and area of one pattern part for every size in the document's grade table,
 * with a drop-down to switch parts. The constructor takes the part manager and grade processor
 * from the Rhino document. GetGradedPartInfo computes area and perimeter per size, and
 * UpdateDataModel turns these into SizeRowDataItem rows. The grid is bound to one list,
 * m_sizeRowData, that UpdateDataModel refills in place. ColoredTextBoxCell draws each cell as a
 * label and colours it from the row's size or group colour. Changing the drop-down rebuilds the
 * rows and rebinds the grid.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using System.ComponentModel;
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using System.Collections.Generic;
using System.Linq;

namespace FenreRio.UX
{
    public class GradedPartInfoDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// The part whose data is shown. It starts as the constructor argument and then follows the
        /// drop-down selection.
        /// </summary>
        private string m_currentPartName;

        private PartManager m_manager;

        private GradeProcessor m_proc;

        private RhinoDoc m_doc;

        private GroupBox m_groupBox;
        
        private DropDown m_partsComboBox;

        private GridView m_infoGrid;

        private Button m_okBtn;

        /// <summary>
        /// These headers are translated once, when the dialog object is created.
        /// </summary>
        private string[] m_gridHeaders = new[]
        {
            I18n.Tr("Size"), I18n.Tr("Perimeter"), I18n.Tr("Area") 
        };

        /// <summary>
        /// Holds one grid row of preformatted text plus display state. Each setter raises
        /// PropertyChanged so that bound labels can refresh. IsSampleSize raises it only when the
        /// value actually changes.
        /// </summary>
        public class SizeRowDataItem : INotifyPropertyChanged
        {
            private bool m_isSampleSize;

            private string m_sizeName;
            public string SizeName
            {
                get { return m_sizeName; }
                set
                {
                    m_sizeName = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(SizeName)));
                }
            }

            private string m_perimeter;
            public string Perimeter
            {
                get { return m_perimeter; }
                set
                {
                    m_perimeter = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(Perimeter)));
                }
            }

            private string m_area;
            public string Area
            {
                get { return m_area; }
                set
                {
                    m_area = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(Area)));
                }
            }

            private Color m_sizeColor;
            public Color SizeColor
            {
                get { return m_sizeColor; }
                set
                {
                    m_sizeColor = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(SizeColor)));
                }
            }

            private Color m_groupColor;
            public Color GroupColor
            {
                get { return m_groupColor; }
                set
                {
                    m_groupColor = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(GroupColor)));
                }
            }

            public bool IsSampleSize
            {
                get { return m_isSampleSize; }
                set
                {
                    if (m_isSampleSize != value)
                    {
                        m_isSampleSize = value;
                        if (PropertyChanged != null)
                            PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsSampleSize)));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
        /// <summary>
        /// The single list instance used as the grid's data store. UpdateDataModel clears and
        /// refills it and never replaces it.
        /// </summary>
        private List<SizeRowDataItem> m_sizeRowData = new List<SizeRowDataItem>();

        /// <summary>
        /// Draws a grid cell as a label bound to one named string property of the row. The isSize
        /// flag decides alignment and whether the size colour or the group colour is used.
        /// </summary>
        public class ColoredTextBoxCell : CustomCell
        {
            private string m_boundPropertyName;
            private bool m_isSize;
            public ColoredTextBoxCell(string boundPropertyName, bool isSize)
            {
                m_boundPropertyName = boundPropertyName;
                m_isSize = isSize;
            }

            protected override Control OnCreateCell(CellEventArgs e)
            {
                var label = new Label();
                label.BindDataContext<string>("Text", m_boundPropertyName);
                // Pushes the row's current value into the label immediately after the binding is
                // set up.
                label.UpdateBindings(BindingUpdateMode.Source);
                return label;
            }

            protected override void OnConfigureCell(CellEventArgs e, Control control)
            {
                base.OnConfigureCell(e, control);

                var rowData = e.Item as SizeRowDataItem;
                if (rowData == null)
                    return;

                var label = control as Label;
                if (label == null)
                    return;
                // Size names align left and numeric columns align right.
                label.TextAlignment = m_isSize ? Eto.Forms.TextAlignment.Left : Eto.Forms.TextAlignment.Right;
                if (rowData.IsSampleSize)
                {
                    // The sample size row is shown in bold, keeping the label's current family and
                    // size.
                    label.Font = new Eto.Drawing.Font(label.Font.FamilyName, label.Font.Size, Eto.Drawing.FontStyle.Bold);
                }

                // Check selection state
                if (e.CellState == CellStates.Selected)
                {
                    // Highlight this cell as it is selected
                    control.BackgroundColor = Eto.Drawing.SystemColors.Highlight;
                    label.TextColor = Eto.Drawing.SystemColors.HighlightText;
                }
                else
                {
                    // Use the background color per cell data.
                    var backColor = m_isSize ? rowData.SizeColor : rowData.GroupColor;
                    control.BackgroundColor = backColor;
                    // The text colour is derived from the background colour so that the text stays
                    // readable on coloured cells.
                    label.TextColor = IxdeTo.EtoUtils.ToEto(IxdeTo.Utility.GetForeColorFromBack(backColor.ToSystemDrawing()));
                }
            }

            protected override string OnGetIdentifier(CellEventArgs args)
            {
                // Cells are grouped by size name for control reuse, so rows of different sizes,
                // such as the bold sample size, are kept from sharing a label. An item that is not
                // a row maps to the empty identifier.
                return (args.Item as SizeRowDataItem)?.SizeName ?? "";
            }
        }

        public GradedPartInfoDialog(RhinoDoc doc, string partName)
        {
            InitializeComponent();
            m_doc = doc;
            m_currentPartName = partName;
            m_manager = PartManager.AcquireFromDoc(doc);
            m_proc = GradeProcessor.FromDoc(doc);
            // FillForm sets SelectedKey before MapEvents attaches the SelectedIndexChanged
            // handler, so the initial selection does not trigger a second rebuild.
            FillForm();
            LocalizeForm();
            MapEvents();
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        protected override void FillForm()
        {
            foreach (var p in m_manager.GetPatternParts(PartManager.VisibleState.All))
            {
                m_partsComboBox.Items.Add(p.Name);
            }
            // Items are added as plain strings, so the key is the part name and this selects the
            // passed part when it is listed.
            m_partsComboBox.SelectedKey = m_currentPartName;

            // Builds the rows before the columns and data store are attached.
            UpdateDataModel();

            m_infoGrid.Columns.Add(new GridColumn()
            {
                DataCell = new ColoredTextBoxCell("SizeName", true),
                HeaderText = m_gridHeaders[0],
                Width = 50
            });

            m_infoGrid.Columns.Add(new GridColumn()
            {
                DataCell = new ColoredTextBoxCell("Perimeter", false),
                HeaderText = m_gridHeaders[1],
                Width = 100
            });

            m_infoGrid.Columns.Add(new GridColumn()
            {
                DataCell = new ColoredTextBoxCell("Area", false),
                HeaderText = m_gridHeaders[2],
                Width = 100
            });
            m_infoGrid.DataStore = m_sizeRowData;
            m_infoGrid.UpdateBindings(BindingUpdateMode.Source);
        }

        protected override void MapEvents()
        {
            m_okBtn.Click += (s, e) =>
            {
                Close();
            };

            m_partsComboBox.SelectedIndexChanged += (s, e) =>
            {
                // update info grid 
                m_currentPartName = m_partsComboBox.SelectedKey;
                UpdateDataModel();
                // Clearing the data store first makes the grid reread the same list object, whose
                // contents changed in place.
                m_infoGrid.DataStore = null;
                m_infoGrid.DataStore = m_sizeRowData;

                m_infoGrid.Invalidate();
            };
        }

        protected void LocalizeForm()
        {
            Title = I18n.Tr("Graded part info");
            m_okBtn.Text = I18n.Tr("OK");
        }

        private void UpdateDataModel()
        {
            // Starts from an empty list, so the grid shows no rows when GetGradedPartInfo returns
            // null.
            m_sizeRowData.Clear();
            var gInfo = GetGradedPartInfo();
            if (gInfo == null)
                return;

            PatternPart p = m_manager.Get(m_currentPartName) as PatternPart;
            foreach (var size in m_proc.Table.Sizes)
            {
                var row = new SizeRowDataItem();
                row.SizeName = size.Name;
                // "#0.##" keeps at least one integer digit and at most two decimals. For example,
                // 123.456 becomes "123.46", 0.5 becomes "0.5" and 7 becomes "7".
                row.Perimeter = string.Format("{0:#0.##}", gInfo[size.Name].Perimeter);
                row.Area = string.Format("{0:#0.##}", gInfo[size.Name].Area);
                row.IsSampleSize = size.Name == m_proc.Table.SampleSizeName;
                // Both colours default to opaque white. When the part is missing, both columns
                // stay white.
                row.SizeColor = Color.FromArgb(255, 255, 255, 255);
                row.GroupColor = Color.FromArgb(255, 255, 255, 255);

                if (p != null)
                {
                    // A non-empty GradeLikeGroup on the external boundary marks the part as
                    // graded.
                    var boundaryGroup = p.GetExternalBoundary()?.GradeLikeGroup ?? "";
                    if (!string.IsNullOrEmpty(boundaryGroup)) // Graded part
                    {
                        var group = m_proc.Table.Groups.Find(g => g.Name == boundaryGroup);
                        // The perimeter and area cells take the colour of the size that the group
                        // maps this size to. For example, if the group maps size 40 to 39, the
                        // size cell uses the colour of 40 and the other cells use the colour of
                        // 39.
                        var mappedSize = group.GetMappedSize(size.Name);
                        var groupColor = m_proc.Table.Sizes.Find(s => s.Name == mappedSize).Color;
                        row.SizeColor = IxdeTo.EtoUtils.ToEto(size.Color);
                        row.GroupColor = IxdeTo.EtoUtils.ToEto(groupColor);
                    }
                    else // Whole Fabric Section currently
                    {
                        // Only the size column is coloured here, and the group colour stays white.
                        row.SizeColor = IxdeTo.EtoUtils.ToEto(size.Color);
                    }
                }
                m_sizeRowData.Add(row);
            }
        }

        /// <summary>
        /// Returns area and perimeter keyed by size name for the current part. It returns null when
        /// the grade table fails IsTableValid, when no part has that name, or when the part is not
        /// a PatternPart.
        /// </summary>
        private Dictionary<string, GradeProcessor.PartInfo> GetGradedPartInfo()
        {
            var infoDict = new Dictionary<string, GradeProcessor.PartInfo>();
            if (!m_proc.IsTableValid(false))
                return null;

            PartManager pman = PartManager.AcquireFromDoc(m_doc);
            int idx = pman.FindIndex(m_currentPartName);
            if (idx == -1)
                return null;

            PatternPart p = pman[idx] as PatternPart;
            if (p == null)
                return null;

            foreach (var size in m_proc.Table.Sizes)
            {
                // The PartInfo constructor takes the area first and the perimeter second, each
                // computed for the named size.
                GradeProcessor.PartInfo info = new GradeProcessor.PartInfo(p.GetArea(size.Name), p.GetPeripheral(size.Name));
                infoDict[size.Name] = info;
            }
            return infoDict;
        }

        /// <summary>
        /// Places the drop-down above the grid inside a group box whose row takes the extra height.
        /// Below it, a null cell pushes the OK button to the right.
        /// </summary>
        private void InitializeComponent()
        {
            ID = "GradedPartInfoDialog";
            Title = "Graded part info";
            MinimumSize = new Size(400, 200);
            Padding = 8;

            // Initialise widgets
            m_groupBox = new GroupBox() { ID = "m_groupBox" };
            m_partsComboBox = new DropDown() { ID = "m_partsComboBox" };
            m_infoGrid = new GridView() { ID = "m_infoGrid" };
            m_okBtn = new Button() { ID = "m_okBtn", Text = "OK" };

            (m_groupBox).Content = new TableLayout(
                new TableRow(m_partsComboBox),
                new TableRow(m_infoGrid)
            )
            {
                Spacing = new Size(4, 4),
            };

            Content = new TableLayout(
                new TableRow(m_groupBox) { ScaleHeight = true },
                new TableRow(new TableLayout()
                {
                    Rows =
                    {
                        new TableRow 
                        {   Cells = { null, m_okBtn }
                        }
                    }
                })
            )
            {
                Spacing = new Size(4, 4),
            };
        }
    }
}
