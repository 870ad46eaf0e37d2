/*
 * Shows the material percentages of two sizes side by side. Each drop-down picks a size, and
 * LayeringManager.ComputePercentages fills that side's list of material/percentage pairs. The
 * grids show rows built from those pairs, colored with each material's color in the current
 * preset. The left grid shows plain percentages. The right grid shows the right size's percentage
 * and its difference from the left one, so a change on either side ends in UpdateDeltas.
 * CmpLayeringGridItem is the row model, and CmpLayeringGridCell draws its colored material label.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace FenreRio.UX
{
    public class CompareLayeringDialog : PatternNodeEtoDialog
    {
        SetLayeringForm m_parentForm;
        LayeringPreset m_currentPreset;
        LayeringManager m_layeringManager;

        DropDown m_leftCombo;
        GridView m_leftGrid;
        DropDown m_rightCombo;
        GridView m_rightGrid;
        Button m_closeBtn;

        ObservableCollection<CmpLayeringGridItem> m_leftItemCollection = new ObservableCollection<CmpLayeringGridItem>();
        ObservableCollection<CmpLayeringGridItem> m_rightItemCollection = new ObservableCollection<CmpLayeringGridItem>();

        /// <summary>
        /// Both drop-downs list the same sizes. Handlers are attached before SelectedIndex is set,
        /// so the two assignments fire them. The left one fills the left grid, but UpdateDeltas
        /// returns early because the right list is still empty. The right one then fills the right
        /// grid.
        /// </summary>
        public CompareLayeringDialog(SetLayeringForm layForm, List<string> sizes, LayeringManager layeringManager)
        {
            InitializeComponent();
            LocalizeForm();
            MapEvents();

            MinimumSize = new Size(400, 300);
            Icon = null;
            Resizable = true;

            m_parentForm = layForm;
            m_layeringManager = layeringManager;
            // The preset is captured once, so row colors come from whatever preset was current at
            // construction.
            m_currentPreset = layeringManager.CurrentMaterialWay.CurrentPreset;

            foreach (string size in sizes)
            {
                m_leftCombo.Items.Add(size);
                m_rightCombo.Items.Add(size);
            }

            FillForm();

            m_leftCombo.SelectedValueChanged += OnLeftComboChanged;
            m_rightCombo.SelectedValueChanged += OnRightComboChanged;

            m_leftCombo.SelectedIndex = 0;
            m_rightCombo.SelectedIndex = 0;
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_closeBtn;
        }

        /// <summary>
        /// Each grid gets a material column drawn by CmpLayeringGridCell and a text column bound to
        /// Percentage. Setting each DataStore to its observable collection lets the Clear and Add
        /// calls in the handlers drive the rows.
        /// </summary>
        protected override void FillForm()
        {
            var leftMaterialColumn = new GridColumn()
            {
                HeaderText = I18n.Tr("Material"),
                AutoSize = true,
                DataCell = new CmpLayeringGridCell(),
                Editable = false
            };

            var leftPercColumn = new GridColumn()
            {
                HeaderText = I18n.Tr("Percentage"),
                AutoSize = true,
                DataCell = new TextBoxCell { Binding = Binding.Property<CmpLayeringGridItem, string>(c => c.Percentage) },
                Editable = false
            };

            m_leftGrid.Columns.Add(leftMaterialColumn);
            m_leftGrid.Columns.Add(leftPercColumn);

            m_leftGrid.DataStore = m_leftItemCollection;

            var rightMaterialColumn = new GridColumn()
            {
                HeaderText = I18n.Tr("Material"),
                AutoSize = true,
                DataCell = new CmpLayeringGridCell()
            };

            var rightPercColumn = new GridColumn()
            {
                HeaderText = I18n.Tr("Percentage"),
                AutoSize = true,
                DataCell = new TextBoxCell { Binding = Binding.Property<CmpLayeringGridItem, string>(c => c.Percentage) }
            };

            m_rightGrid.Columns.Add(rightMaterialColumn);
            m_rightGrid.Columns.Add(rightPercColumn);

            m_rightGrid.DataStore = m_rightItemCollection;
        }

        /// <summary>
        /// Ordered material/percentage pairs of the last computed size on each side, passed by ref
        /// to ComputePercentages. The values are fractions, as the ×100 and percent formatting
        /// below show.
        /// </summary>
        List<KeyValuePair<string, double>> m_leftMaterialPercs = new List<KeyValuePair<string, double>>();
        List<KeyValuePair<string, double>> m_rightMaterialPercs = new List<KeyValuePair<string, double>>();

        /// <summary>
        /// Rebuilds the left rows from scratch and then the right rows, because the right deltas
        /// depend on the left values. A value of 0.25 is shown as "25.00 %".
        /// </summary>
        private void OnLeftComboChanged(object sender, EventArgs e)
        {
            var size = m_leftCombo.SelectedValue.ToString();
            Dictionary<string, double> leftEntitiesPerMaterial = new Dictionary<string, double>();
            m_layeringManager.ComputePercentages(ref m_leftMaterialPercs, ref leftEntitiesPerMaterial, size);

            m_leftItemCollection.Clear();
            foreach (var mp in m_leftMaterialPercs)
            {
                string materialName = mp.Key;
                Color backColor = m_currentPreset.GetMaterial(mp.Key).GetColor().ToEto();
                // Choose the font color red or black depends on the brightness of backColor.
                Color foreColor = Utility.GetForeEtoColorFromBack(backColor);
                string percentageStr = (mp.Value * 100).ToString("F2") + " %"; //!<For a particular size

                var item = new CmpLayeringGridItem(materialName, percentageStr, backColor, foreColor);

                m_leftItemCollection.Add(item);
            }

            m_leftGrid.ReloadData(new Eto.Forms.Range<int>(0, m_leftItemCollection.Count - 1));

            UpdateDeltas();
        }

        /// <summary>
        /// Only recomputes the right list; UpdateDeltas builds the right rows from it.
        /// </summary>
        private void OnRightComboChanged(object sender, EventArgs e)
        {
            var size = m_rightCombo.SelectedValue.ToString();
            Dictionary<string, double> rightEntitiesPerMaterial = new Dictionary<string, double>();
            m_layeringManager.ComputePercentages(ref m_rightMaterialPercs, ref rightEntitiesPerMaterial, size);

            UpdateDeltas();
        }

        /// <summary>
        /// Does nothing until the right size has been computed. Rows follow the left list and take
        /// the right value at the same index. Both lists must therefore name materials in the same
        /// order, and the right list must be at least as long. For a left value of 0.25 and a right
        /// value of 0.30, P2 gives about "30.00 %" and the difference gives "(+5 %)". The custom %
        /// specifier multiplies by 100, and #0.## drops zero decimals.
        /// </summary>
        private void UpdateDeltas()
        {
            if (m_rightMaterialPercs.Count == 0) return;

            m_rightItemCollection.Clear();
            for (int i = 0; i < m_leftMaterialPercs.Count; i++)
            {
                double lpercent = m_leftMaterialPercs[i].Value;
                double rpercent = m_rightMaterialPercs[i].Value;
                string deltaStr = string.Format(" {0:P2} ({1:+#0.## %;-#0.## %})", rpercent, rpercent - lpercent);

                string materialName = m_leftMaterialPercs[i].Key;
                Color backColor = m_currentPreset.GetMaterial(materialName).GetColor().ToEto();
                // Choose the font color red or black depends on the brightness of backColor.
                Color foreColor = Utility.GetForeEtoColorFromBack(backColor);

                var item = new CmpLayeringGridItem(materialName, deltaStr, backColor, foreColor);

                m_rightItemCollection.Add(item);
            }

            m_rightGrid.ReloadData(new Eto.Forms.Range<int>(0, m_rightItemCollection.Count - 1));
        }

        private void LocalizeForm()
        {
            Title = I18n.Tr("Compare sizes layering");
        }

        /// <summary>
        /// Brings the window forward and keeps it above other windows once it is shown.
        /// </summary>
        protected override void SafeOnShown()
        {
            BringToFront();
            Topmost = true;
        }

        /// <summary>
        /// Three rows: the two drop-downs, the two grids, and the Close button pushed right by a
        /// null cell.
        /// </summary>
        private void InitializeComponent()
        {
            Padding = EtoUtils.DialogPadding;

            m_leftCombo = new DropDown();
            m_leftGrid = new GridView<ObservableCollection<CmpLayeringGridItem>>();
            m_rightCombo = new DropDown();
            m_rightGrid = new GridView<ObservableCollection<CmpLayeringGridItem>>();

            m_closeBtn = new Button { Text = "Close" };
            m_closeBtn.Click += (s, e) => { this.Close(); };

            TableLayout layout = new TableLayout();
            layout.Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);
            layout.Rows.Add(new TableRow() { Cells = { m_leftCombo, m_rightCombo } });
            layout.Rows.Add(new TableRow() { Cells = { m_leftGrid, m_rightGrid } });
            layout.Rows.Add(new TableRow() { Cells = { null, TableLayout.Horizontal(4, null, m_closeBtn) } });

            Content = layout;
       }
    }

    /// <summary>
    /// Row model for both grids. Each setter raises PropertyChanged so bound cell controls pick up
    /// the change. Percentage can be set only inside the class, here by the constructor.
    /// </summary>
    class CmpLayeringGridItem : GridItem, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string MaterialName { get { return m_materialName; } 
            set { m_materialName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MaterialName")); } }
        public string Percentage { get { return m_percentage; } 
            private set { m_percentage = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Percentage")); } }
        public Color BackColor { get { return m_backColor; } 
            set { m_backColor = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BackColor")); } }
        public Color ForeColor { get { return m_foreColor; } 
            set { m_foreColor = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ForeColor")); } }

        private string m_materialName = "";
        private string m_percentage = "";
        private Color m_backColor = Colors.White;
        private Color m_foreColor = Colors.Black;

        public CmpLayeringGridItem (string materialName, string percentageStr, Color backColor, Color foreColor)
        {
            MaterialName = materialName;
            BackColor = backColor;
            ForeColor = foreColor;
            Percentage = percentageStr;
        }
    }

    class CmpLayeringGridCell : CustomCell
    {
        /// <summary>
        /// Builds a Label whose text, background and text color are bound to the row's
        /// MaterialName, BackColor and ForeColor.
        /// </summary>
        protected override Control OnCreateCell(CellEventArgs args)
        {
            Label label = new Label();
            label.TextBinding.BindDataContext<CmpLayeringGridItem>(i => i.MaterialName);
            label.BindDataContext(c => c.BackgroundColor, (CmpLayeringGridItem i) => i.BackColor);
            label.BindDataContext(c => c.TextColor, (CmpLayeringGridItem i) => i.ForeColor);

            label.UpdateBindings(BindingUpdateMode.Source);
            return label;
        }

        protected override void OnConfigureCell(CellEventArgs args, Control control)
        {
            base.OnConfigureCell(args, control);
        }

        /// <summary>
        /// Uses the material name as the cell identifier, with an empty string for rows that are
        /// not CmpLayeringGridItem.
        /// </summary>
        protected override string OnGetIdentifier(CellEventArgs args)
        {
            CmpLayeringGridItem item = args.Item as CmpLayeringGridItem;
            if (item != null)
                return item.MaterialName;

            return "";
        }
    }
}
