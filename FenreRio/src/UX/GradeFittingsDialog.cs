/*
 * Shows an editable grid of grade fittings, each with a code and upper and sole increments,
 * working on copies so the caller's dictionary is not changed by edits. The constructor copies the
 * fittings into an observable collection, and that collection becomes the grid's data store. Each
 * grid column reads and writes one field of a fitting through a delegate binding. The add and
 * delete buttons change the collection, and the grid follows those changes. OK and Cancel only set
 * DialogResult and close, so the caller decides whether to read Fittings back.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace FenreRio.UX
{
    public class GradeFittingsDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// Holds the edited copies. It is the grid's DataStore, so adding to or removing from it
        /// updates the grid rows directly.
        /// </summary>
        public ObservableCollection<GradeTable.Fitting> Fittings;

        private int m_nameIdx, m_uppLenIncIdx, m_uppWidIncIdx, m_soleLenIncIdx, m_soleWidIncIdx;

        private Button m_addBtn, m_deleteBtn;
        private GridView<GradeTable.Fitting> m_fittingsGrid;
        private Button m_cancelBtn, m_okBtn;

        public GradeFittingsDialog(Dictionary<string, GradeTable.Fitting> fittings)
        {
            // Creates the controls first, because FillForm, MapEvents, SetupIcons and LocalizeForm
            // all dereference them.
            InitializeComponent();
            // Each entry is rebuilt as a new Fitting, and UpperInc and SoleInc are Point2d
            // structs, so cell edits change these copies and not the objects in the passed
            // dictionary. This must run before FillForm, which binds the grid to this collection.
            Fittings = new ObservableCollection<GradeTable.Fitting>(fittings.Values.Select(f => new GradeTable.Fitting()
                                { FittingCode = f.FittingCode, UpperInc = f.UpperInc, SoleInc = f.SoleInc }));
            FillForm();
            MapEvents();
            SetupIcons();
            LocalizeForm();
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        private void SetupIcons()
        {
            m_addBtn.Image = IxdeTo.EtoUtils.ToEto(Icons.ic_add_24);
            m_deleteBtn.Image = IxdeTo.EtoUtils.ToEto(Icons.ic_delete_24);
        }

        private void BuildTable()
        {
            var label = new GridColumn() { HeaderText = I18n.Tr("Fitting") };
            label.DataCell = new TextBoxCell()
            {
                Binding = Binding.Delegate<GradeTable.Fitting, string>(fitting => fitting.FittingCode,
                                                                 (fitting, value) =>
                                                                 {
                                                                     // An empty or null code is rejected with a message
                                                                     // on the Rhino command line, and the cell keeps its
                                                                     // old code.
                                                                     if (string.IsNullOrEmpty(value))
                                                                     {
                                                                         RhinoApp.WriteLine(I18n.Tr("Fitting name cannot be empty!"));
                                                                         return;
                                                                     }
                                                                     // Scans every fitting for the typed code and refuses
                                                                     // the edit when any fitting already uses it.
                                                                     bool another = false;
                                                                     foreach (var f in this.Fittings)
                                                                     {
                                                                         if (f.FittingCode == value)
                                                                             another = true;
                                                                     }

                                                                     if (another)
                                                                     {
                                                                         RhinoApp.WriteLine(I18n.Tr("Another fitting with same name exists!"));
                                                                         return;
                                                                     }
                                                                     fitting.FittingCode = value;
                                                                 })
            };
            label.AutoSize = true;
            label.Editable = true;
            m_fittingsGrid.Columns.Add(label);

            // In the increment columns, X holds the length increment and Y the width increment of
            // the Point2d. The getter shows each value with two decimals in invariant culture.
            var fixedPrice = new GridColumn() { HeaderText = I18n.Tr("Upper length increment") };
            fixedPrice.DataCell = new TextBoxCell()
            {
                Binding = Binding.Delegate<GradeTable.Fitting, string>(fitting => fitting.UpperInc.X.ToInvariantString("F2"),
                                                                 (fitting, value) =>
                                                                 {
                                                                     fitting.UpperInc.X = value.ToDouble(Double.NaN);
                                                                 })
            };
            fixedPrice.AutoSize = true;
            fixedPrice.Editable = true;
            m_fittingsGrid.Columns.Add(fixedPrice);

            var dataMatch = new GridColumn() { HeaderText = I18n.Tr("Upper width increment") };
            dataMatch.DataCell = new TextBoxCell()
            {
                Binding = Binding.Delegate<GradeTable.Fitting, string>(fitting => fitting.UpperInc.Y.ToInvariantString("F2"),
                                                                 (fitting, value) =>
                                                                 {
                                                                     fitting.UpperInc.Y = value.ToDouble(Double.NaN);
                                                                 })
            };
            dataMatch.AutoSize = true;
            dataMatch.Editable = true;
            m_fittingsGrid.Columns.Add(dataMatch);

            var variableUnit = new GridColumn() { HeaderText = I18n.Tr("Sole length increment") };
            variableUnit.DataCell = new TextBoxCell()
            {
                Binding = Binding.Delegate<GradeTable.Fitting, string>(fitting => fitting.SoleInc.X.ToInvariantString("F2"),
                                                                 (fitting, value) =>
                                                                 {
                                                                     fitting.SoleInc.X = value.ToDouble(Double.NaN);
                                                                 })
            };
            variableUnit.AutoSize = true;
            variableUnit.Editable = true;
            m_fittingsGrid.Columns.Add(variableUnit);

            var variableUnit1 = new GridColumn() { HeaderText = I18n.Tr("Sole width increment") };
            variableUnit1.DataCell = new TextBoxCell()
            {
                Binding = Binding.Delegate<GradeTable.Fitting, string>(fitting => fitting.SoleInc.Y.ToInvariantString("F2"),
                                                                 (fitting, value) =>
                                                                 {
                                                                     fitting.SoleInc.Y = value.ToDouble(Double.NaN);
                                                                 })
            };
            variableUnit1.AutoSize = true;
            variableUnit1.Editable = true;
            m_fittingsGrid.Columns.Add(variableUnit1);
        }

        protected override void FillForm()
        {
            BuildTable();
            // The columns must exist before the data store is assigned so that rows render with
            // all five cells.
            m_fittingsGrid.DataStore = Fittings;
        }

        private void AddFitting(object o, EventArgs e)
        {
            bool FittingExists(string name)
            {
                foreach (var f in Fittings)
                {
                    if (f.FittingCode == name)
                        return true;
                }
                return false;
            }
            // Picks the first free code in the sequence "A", "A1", "A2" and so on. For example, if
            // "A" and "A1" exist, the loop tests "A", then "A1", and stops at "A2".
            string name = "A";
            int count = 0;
            while (FittingExists(name))
            {
                count++;
                name = "A" + count;
            }

            Fittings.Add(new GradeTable.Fitting()
                                { FittingCode = name , UpperInc = Point2d.Origin, SoleInc = Point2d.Origin});
            // Refreshes the bindings and repaints so that the appended row shows its values at
            // once.
            m_fittingsGrid.UpdateBindings(BindingUpdateMode.Source);
            m_fittingsGrid.Invalidate();
        }

        private void DeleteFitting(object o, EventArgs e)
        {
            // SelectedRow is -1 when no row is selected, and nothing is deleted then.
            int index = m_fittingsGrid.SelectedRow;
            if (index == -1)
                return;

            // The selected row index is used to find the item in a list copy of the collection,
            // and that object is then removed from the collection itself.
            var a = new List<GradeTable.Fitting>(Fittings);
            GradeTable.Fitting f = a[index];
            Fittings.Remove(f);
        }

        protected override void MapEvents()
        {
            m_addBtn.Click += AddFitting;
            m_deleteBtn.Click += DeleteFitting;

            m_okBtn.Click += (snd, e) =>
            {
                // OK and Cancel differ only in the DialogResult they leave for the caller.
                DialogResult = DialogResult.Ok;
                this.Close();
            };

            m_cancelBtn.Click += (snd, e) =>
            {
                DialogResult = DialogResult.Cancel;
                this.Close();
            };
        }

        protected void LocalizeForm()
        {
            Title = I18n.Tr("Fittings increments");
            m_okBtn.Text = I18n.Tr("OK");
            m_cancelBtn.Text = I18n.Tr("Cancel");
            m_addBtn.ToolTip = I18n.Tr("Add new fitting");
            m_deleteBtn.ToolTip = I18n.Tr("Delete current row fitting");
        }

        /// <summary>
        /// Lays out three rows: the add and delete buttons pushed to the right by a null spacer,
        /// the grid in a row that takes the extra height when the dialog is resized, and Cancel and
        /// OK pushed to the right at the bottom.
        /// </summary>
        private void InitializeComponent()
        {
            Resizable = true;
            MinimumSize = new Size(300, 300);
            m_addBtn = IxdeTo.EtoUtils.CreateSquareButton(26);
            m_deleteBtn = IxdeTo.EtoUtils.CreateSquareButton(26);

            m_fittingsGrid = new GridView<GradeTable.Fitting>();
                    
            m_cancelBtn = new Button() { ID = "m_cancelBtn", Text = "Cancel" };
            m_okBtn = new Button() { ID = "m_okBtn", Text = "OK" };

            Content = new TableLayout {
                Padding = IxdeTo.EtoUtils.DialogPadding,
                Spacing = new Size(IxdeTo.EtoUtils.ControlSpacing, IxdeTo.EtoUtils.ControlSpacing),
                Rows = {
                    TableLayout.Horizontal(IxdeTo.EtoUtils.ControlSpacing, null, m_addBtn, m_deleteBtn),
                    new TableRow()
                    {
                        Cells = { TableLayout.AutoSized(m_fittingsGrid, centered: true) },
                        ScaleHeight = true
                    },
                    TableLayout.Horizontal(IxdeTo.EtoUtils.ControlSpacing, null, m_cancelBtn, m_okBtn)
                }
            };
        }

    }
}
