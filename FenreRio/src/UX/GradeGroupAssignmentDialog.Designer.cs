using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.DocObjects;
using IxdeTo;
using IxdeTo.Grade;

namespace FenreRio.UX
{
    public partial class GradeGroupAssignmentDialog : PatternNodeEtoDialog
    {
        GridView<GroupItem> m_assignmentGrid;
        GroupBox m_operationBox;
        Label m_centerLbl;
        Button m_addBtn;
        Button m_removeBtn;
        Button m_curvesBtn;
        Button m_clearBtn;
        Button m_showBtn;
        Button m_okBtn;

        void InitializeComponent()
        {
            Resizable = true;
            MinimumSize = new Size(400, 300);

            m_assignmentGrid = new GridView<GroupItem> { ID = "assignmentGrid" };
            m_operationBox = new GroupBox { ID = "operationBox", Text = "Assign" };
            m_centerLbl = new Label { ID = "centerLbl", Text = "Center" };
            m_addBtn = EtoUtils.CreateSquareButton(26, "m_addBtn");
            m_removeBtn = EtoUtils.CreateSquareButton(26, "m_removeBtn");
            m_curvesBtn = new Button { ID = "m_curvesBtn", Text = "Curves" };
            m_clearBtn = new Button { ID = "m_clearBtn", Text = "Clear" };
            m_showBtn = new Button { ID = "m_showBtn", Text = "Show" };
            m_okBtn = new Button { ID = "okBtn", Text = "OK" };

            var opLayout = new TableLayout
            {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing)
            };
            opLayout.Rows.Add(TableLayout.Horizontal(EtoUtils.ControlSpacing, new TableCell(m_centerLbl, true), m_addBtn, m_removeBtn, m_curvesBtn, m_clearBtn));
            m_operationBox.Content = opLayout;

            var layout = new TableLayout
            {
                Padding = EtoUtils.DialogPadding,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing)
            };
            layout.Rows.Add(new TableRow(m_assignmentGrid) { ScaleHeight = true });
            layout.Rows.Add(m_operationBox);
            layout.Rows.Add(TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_showBtn, m_okBtn));
            Content = layout;
        }
    }
}
