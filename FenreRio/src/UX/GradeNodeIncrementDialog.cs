/*
 * Base for dialogs that edit grading increments of pattern nodes in a grid. Subclasses supply the
 * extra columns, the data store and the write-back to the nodes. FillForm adds a read-only Size
 * column first, then the subclass columns and data store. OK calls UpdateNodes before closing with
 * DialogResult.Ok.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;

namespace FenreRio.UX
{
    internal abstract class GradeNodeIncrementDialog : PatternNodeEtoDialog
    {
        protected IxdeTo.Grade.GradeTable m_table;
        protected GridView m_incDataView;
        protected Button m_okBtn;

        protected abstract void AddSpecificColumns();
        protected abstract void SetDataStore();

        public GradeNodeIncrementDialog(List<PatternNode> nodes)
        {
            InitializeComponent();

            MinimumSize = new Size(210, 300);

            // With no nodes the dialog closes at once. m_table stays null and no OK handler is
            // attached.
            if ( nodes.Count < 1 )
            {
                Close();
                return;
            }

            // The grade table comes from the first node's document only.
            var gradeProcessor = IxdeTo.Grade.GradeProcessor.FromDoc(nodes[0].GetDoc());
            m_table = gradeProcessor.Table;
                     
            MapEvents();
            Resizable = true;
            m_incDataView.AllowMultipleSelection = true;

            m_okBtn.Click += OnOkButtonClick;
            m_okBtn.Text = I18n.Tr("OK");
        }

     

        protected override void MapEvents()
        {
            // Enter and the alternate mouse button both act as clicking OK.
            MapKey( Keys.Enter, () => { m_okBtn.PerformClick(); } );
            MapMouseButton( MouseButtons.Alternate, () => { m_okBtn.PerformClick(); } );
        }

        protected override void FillForm()
        {
            m_incDataView.Columns.Clear();
            m_incDataView.Columns.Add(new GridColumn
            {
                Editable = false,
                HeaderText = I18n.Tr("Size"),
                Width = 50,
                DataCell = new NonEditableSizeNameCell()
            });

            AddSpecificColumns();

            SetDataStore();
        }

        protected abstract void UpdateNodes();

        void OnOkButtonClick(object sender, System.EventArgs e)
        {
            // Nodes are updated before the result is set and the dialog closes.
            UpdateNodes();
            DialogResult = DialogResult.Ok;
            Close();
        }

        private void InitializeComponent()
        {
            Padding = 10;

            m_incDataView = new GridView() { ID = "m_incDataView", Height = 500, };

            m_okBtn = new Button() { Text = I18n.Tr("OK") };

            TableLayout layout = new TableLayout();
            layout.Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);
            layout.Rows.Add(new TableRow(
                new TableCell(m_incDataView, true)) { ScaleHeight = true });
            layout.Rows.Add(TableLayout.Horizontal(null, m_okBtn));

            Content = layout;
        }
    }
}
