/*
 * Shows a Rhino document's name, bounding-box size, grading sample size, notes and an editable
 * list of name/value properties, and writes the properties and notes back when confirmed. The
 * constructor loads the properties into an observable collection that becomes the grid's data
 * store, so adding, deleting, reordering, editing and importing rows all work on that collection.
 * The document is changed only in OnOk, after it finds no repeated property name; Cancel, import
 * and export leave it untouched. The setup calls must run in order: InitializeComponents,
 * LocalizeForm, FillForm, MapEvents.
 */
using IxdeTo;
using IxdeTo.Grade;
using Eto.Drawing;
using Eto.Forms;
using Icons = FenreRio.Icons;
using Rhino;
using Rhino.FileIO;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Rhino.UI;

namespace FenreRio.UX
{
	public class PatternPropertyEtoDialog : PatternNodeEtoDialog
	{
		#region Data Members
		RhinoDoc m_doc;
		const int DialogWidth = 500;
		/// <summary>
		/// Rows shown in the grid; the cell bindings write edits straight into these objects.
		/// </summary>
		ObservableCollection<PatternProp> m_keyVal = new ObservableCollection<PatternProp>();

		/// <summary>
		/// Raises PropertyChanged on every set, so the grid redraws a cell when SwapRows rewrites
		/// Name and Value in place.
		/// </summary>
		class PatternProp : System.ComponentModel.INotifyPropertyChanged
		{
			string m_name;
			string m_value;

			public string Name
			{
				get { return m_name; }
				set
				{
					m_name = value;
					PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Name)));
				}
			}

			public string Value
			{
				get { return m_value; }
				set
				{
					m_value = value;
					PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Value)));
				}
			}

			public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		}

	/// <summary>
	/// Set to true only while SwapRows exchanges two rows' contents.
	/// </summary>
	bool m_preventDuplicationCheck;
	/// <summary>
	/// Set to true only while an import refills the collection.
	/// </summary>
	bool m_preventNewLine;

	#endregion Data Members

	#region Controls

	TextBox m_nameTxt = new TextBox();
		TextBox m_widthTxt = new TextBox();
		TextBox m_heightTxt = new TextBox();
		TextBox m_sampleSizeTxt = new TextBox();
		Label m_sizeLbl = new Label();
		Label m_sampleSizeLbl = new Label();
		GroupBox m_propGroup;
		GroupBox m_notesBox;
		TextArea m_notesTxt = new TextArea();
        GridView m_props = new GridView() { Height = 200, AllowDrop = true };
        Button m_okButton = new Button();
        Button m_cancelBtn = new Button();
        Button m_moveUp = new Button() { Text = "↑", Width = 24 };
        Button m_moveDown = new Button() { Text = "↓" , Width = 24};
		Button m_deleteRowBtn = EtoUtils.CreateSquareButton(24);
		TextBox m_newPropNameTxt = new TextBox() { PlaceholderText = "Name" };
        TextBox m_newPropValueTxt = new TextBox() { PlaceholderText = "Value" };
        Button m_newPropAddBtn = new Button() { Text = "Add" };
		Button m_importBtn = new Button();
		Button m_exportBtn = new Button();
		#endregion Controls

		#region Construction
		public PatternPropertyEtoDialog(RhinoDoc doc)
		{
			m_doc = doc;

            Dictionary<string, string> dict;
			// Uses the properties stored in the document if there are any, otherwise the set from
			// Initialize; the dictionary's enumeration order becomes the initial row order.
			if(PatternProps.AreContained(doc))
			{
				dict = PatternProps.Read(doc);
			}
			else
			{
				dict = PatternProps.Initialize();
			}

			foreach(var obj in dict)
			{
				m_keyVal.Add(new PatternProp { Name = obj.Key, Value = obj.Value });
			}

			// InitializeComponents creates m_propGroup and m_notesBox, which LocalizeForm then
			// writes to, so swapping these two calls would fail on null group boxes.
			InitializeComponents();
			LocalizeForm();
			FillForm();
			MapEvents();

			m_okButton.Click += OnOk;
			m_cancelBtn.Click += OnCancel;
			m_newPropNameTxt.TextChanged += (s, e) => EnableDisableControls();
			m_newPropValueTxt.TextChanged += (s, e) => EnableDisableControls();
			m_newPropAddBtn.Click += OnAddNewProperty;
			m_importBtn.Click += OnImportClick;
			m_exportBtn.Click += OnExportClick;
			m_moveUp.Click += OnMoveUpClick;
			m_moveDown.Click += OnMoveDownClick;
			m_props.KeyDown += OnPropertyGridKeyDown;
			m_props.SelectionChanged += (s, e) => EnableDisableControls();

			m_deleteRowBtn.Click += OnDeleteRowClick;
		}

		public override void SetDefaultButton()
		{
			DefaultButton = m_okButton;
		}
		#endregion Construction

		#region Event Handers
		/// <summary>
		/// Add needs both text boxes to hold non-whitespace text, so a name of "Fabric" with a
		/// value of "  " keeps it disabled. The move and delete buttons only check that a row is
		/// selected; the handlers themselves check bounds.
		/// </summary>
		private void EnableDisableControls()
		{
			m_newPropAddBtn.Enabled = !string.IsNullOrWhiteSpace(m_newPropNameTxt.Text) && !string.IsNullOrWhiteSpace(m_newPropValueTxt.Text);
			m_deleteRowBtn.Enabled = m_props.SelectedRow != -1;
			m_moveDown.Enabled = m_props.SelectedRow != -1;
			m_moveUp.Enabled = m_props.SelectedRow != -1;
		}

		/// <summary>
		/// Nothing is written here, so grid edits and imports are dropped.
		/// </summary>
		void OnCancel(Object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		/// <summary>
		/// Copies the rows in order into a dictionary. The first repeated name shows a message and
		/// returns with the dialog still open and nothing written; rows A, B, A stop at the third
		/// row. Unlike export, rows with empty names are not skipped here.
		/// </summary>
		void OnOk(Object sender, System.EventArgs e)
		{
			var dict = new Dictionary<string,string>();
			for(int i = 0; i < m_keyVal.Count; ++i)
			{
				if(dict.ContainsKey(m_keyVal[i].Name))
				{
					MessageBox.Show(this, I18n.Tr("Cannot add two properties with the same name!"), I18n.Tr("Duplicated properties"), MessageBoxButtons.OK);
					return;
				}

				dict[m_keyVal[i].Name] = m_keyVal[i].Value;
			}

			DialogResult = DialogResult.Ok;
			// Properties are written before the notes; both happen only after every row has passed
			// the duplicate check.
			PatternProps.Write(m_doc, dict);
			m_doc.Notes = m_notesTxt.Text;
			Close();
		}
		#endregion Event Handlers

		#region Form Initialization
		/// <summary>
		/// Set all of the displayed text on these controls appropriately by using
		/// the I18N class to localize it.
		/// </summary>
		protected void LocalizeForm()
		{
			Title = I18n.Tr("Model properties");
			m_sampleSizeLbl.Text = I18n.Tr("Sample Size");
			m_propGroup.Text = I18n.Tr("Properties");
			m_notesBox.Text = I18n.Tr("Notes");
			m_okButton.Text = I18n.Tr("OK");
			m_cancelBtn.Text = I18n.Tr("Cancel");
			m_sizeLbl.Text = I18n.Tr("Size");
			m_newPropAddBtn.Text = I18n.Tr("Add");
			m_importBtn.Text = I18n.Tr("Import...");
			m_exportBtn.Text = I18n.Tr("Export...");
			m_moveUp.ToolTip = I18n.Tr("Move row up") + " (Alt + ↑)";
			m_moveDown.ToolTip = I18n.Tr("Mode row down") + " (Alt + ↓)";
		}

		/// <summary>
		/// Wire up action callbacks so the dialog does something.
		/// </summary>
		protected override void MapEvents()
		{
			// The alternate mouse button takes the same path as clicking OK, including the
			// duplicate check.
			MapMouseButton(MouseButtons.Alternate, ()=>m_okButton.PerformClick());
		}

		/// <summary>
		/// Initialize the displayed values (textboxes, options, etc) on the controls.
		/// </summary>
		protected override void FillForm()
		{
            // Width and height are the X and Y of the bounding-box diagonal of the document's
            // objects, with three decimals: a diagonal of (12.5, 3, 0) shows "12.500" and "3.000".
            string width = m_doc.Objects.BoundingBox.Diagonal.X.ToString("F3");
            string height = m_doc.Objects.BoundingBox.Diagonal.Y.ToString("F3");
            m_nameTxt.Text = m_doc.Name;
            m_widthTxt.Text = width;
            m_heightTxt.Text = height;

			// The sample size shows only when a grade processor exists and its table is valid;
			// otherwise the box is empty.
			if(GradeProcessor.ExistsForDoc(m_doc))
			{
				GradeProcessor processor = GradeProcessor.FromDoc(m_doc);
				m_sampleSizeTxt.Text = processor.IsTableValid() ? processor.Table.SampleSizeName : "";
			}

            m_deleteRowBtn.Image = Icons.ic_delete_24.ToEto();
            m_notesTxt.Text = m_doc.Notes;

			// Only the value column sets Editable.
			TextBoxCell nameDataCell = new TextBoxCell { Binding = Binding.Property<PatternProp, string>(r => r.Name) };
			m_props.Columns.Add(new GridColumn
			{
				ID = "col-propname",
				HeaderText = I18n.Tr("Property"),
				AutoSize = true,
				Resizable = false,
				DataCell = nameDataCell
			});
			TextBoxCell valueDataCell = new TextBoxCell { Binding = Binding.Property<PatternProp, string>(r => r.Value) };
			m_props.Columns.Add(new GridColumn
			{
				ID = "col-propvalue",
				HeaderText = I18n.Tr("Value"),
				Resizable = true,
				DataCell = valueDataCell,
				Editable = true
			});

			// With the observable collection as the data store, Add, RemoveAt and Clear on
			// m_keyVal show up in the grid.
			m_props.DataStore = m_keyVal;

			EnableDisableControls();
		}
		#endregion Form Initialization

		#region Event Handlers
		/// <summary>
		/// Swaps the contents of two rows rather than the objects. An index outside the list
		/// returns without change, so a move past either end does nothing.
		/// </summary>
		private void SwapRows(int row1index, int row2index)
		{
			if(row1index < 0 || row1index >= m_keyVal.Count) return;
			if(row2index < 0 || row2index >= m_keyVal.Count) return;

			var name = m_keyVal[row1index].Name;
			var value = m_keyVal[row1index].Value;

			m_preventDuplicationCheck = true;
			m_keyVal[row1index].Name = m_keyVal[row2index].Name;
			m_keyVal[row1index].Value = m_keyVal[row2index].Value;
			m_keyVal[row2index].Name = name;
			m_keyVal[row2index].Value = value;
			m_preventDuplicationCheck = false;
		}

		/// <summary>
		/// Sorted ascending for moving up and descending for moving down, so the row nearest the
		/// target edge moves first. Moving rows 1 and 2 of [a, b, c] up swaps 1↔0 to get [b, a, c],
		/// then 2↔1 to get [b, c, a].
		/// </summary>
		private List<int> GetSelectedRowsIndexes(bool reverse = false)
		{
			var list = new List<int>();
			foreach(var row in m_props.SelectedRows)
			{
				list.Add(row);
			}
			list.Sort();
			if(reverse)
				list.Reverse();
			return list;
		}

		/// <summary>
		/// Runs only when the topmost selected row is below row 0. Selection is reset on every
		/// pass, so at the end only the last moved row is selected: a selection of {1, 2} ends as
		/// row 1.
		/// </summary>
		private void OnMoveUpClick(object sender, EventArgs e)
		{
			var list = GetSelectedRowsIndexes();

			if(list.Count > 0 && list[0] > 0)
			{
				foreach(var row in list)
				{
					SwapRows(row, row - 1);
					m_props.SelectedRows = new List<int> { row - 1 };
				}

				m_props.Invalidate();
			}
		}

		/// <summary>
		/// The list is reversed, so list[0] is the lowest selected row, and it must sit above the
		/// last row.
		/// </summary>
		private void OnMoveDownClick(object sender, EventArgs e)
		{
			var list = GetSelectedRowsIndexes(true);

			if(list.Count > 0 && list[0] < m_keyVal.Count - 1)
			{
                foreach(var row in list)
				{
					SwapRows(row, row + 1);
					m_props.SelectedRows = new List<int> { row + 1 };
				}

				m_props.Invalidate();
			}
		}

		/// <summary>
		/// Removes only SelectedRow, even when several rows are selected.
		/// </summary>
		private void OnDeleteRowClick(object sender, System.EventArgs evt)
		{
			if(m_props.SelectedRow != -1)
				m_keyVal.RemoveAt(m_props.SelectedRow);

			m_props.Invalidate();

			EnableDisableControls();
		}

		/// <summary>
		/// Alt must be the only modifier for the arrow shortcuts. Alt with any other key falls
		/// through the switch to the Delete check.
		/// </summary>
		private void OnPropertyGridKeyDown(object sender, KeyEventArgs evt)
		{
			if(evt.Modifiers == Keys.Alt)
			{
				switch(evt.Key)
				{
					case Keys.Up:
						{
							OnMoveUpClick(sender, evt);
							evt.Handled = true;
							return;
						}
					case Keys.Down:
						{
							OnMoveDownClick(sender, evt);
							evt.Handled = true;
							return;
						}
				}
			}
			if(evt.Key == Keys.Delete)
			{
				OnDeleteRowClick(sender, evt);
				evt.Handled = true;
				return;
			}
		}

		/// <summary>
		/// The handler does not check the text itself; the Add button's enabled state guards it.
		/// Clearing both boxes fires TextChanged, which disables Add again.
		/// </summary>
		private void OnAddNewProperty(object sender, System.EventArgs evt)
		{
			m_keyVal.Add(new PatternProp()
			{
				Name = m_newPropNameTxt.Text,
				Value = m_newPropValueTxt.Text
			});

			m_props.Invalidate();

			m_newPropNameTxt.Text = "";
			m_newPropValueTxt.Text = "";
		}

		/// <summary>
		/// Picking a file replaces every row with the parsed config; closing the file dialog
		/// without a choice leaves the rows as they are. The document still changes only on OK.
		/// </summary>
		private void OnImportClick(object sender, EventArgs e)
		{
			var openDialog = new Rhino.UI.OpenFileDialog();
			openDialog.Filter = "Configuaration files (*.cfg)|*.cfg";
			if(openDialog.ShowOpenDialog())
			{
				var dict = PatternProps.ParseConfig(openDialog.FileName);
				m_keyVal.Clear();
				m_preventNewLine = true;
				foreach(var obj in dict)
				{
					m_keyVal.Add(new PatternProp { Name = obj.Key, Value = obj.Value });
				}
				// The collection is assigned again as the data store after being refilled, then
				// the grid is redrawn.
				m_props.DataStore = m_keyVal;
				m_props.Invalidate();
				m_preventNewLine = false;
			}
		}

		/// <summary>
		/// Writes the current rows to the chosen file right away, whether or not the dialog is
		/// later confirmed with OK.
		/// </summary>
		private void OnExportClick(object sender, EventArgs e)
		{
			var saveDialog = new Rhino.UI.SaveFileDialog();
			saveDialog.Filter = "Configuaration files (*.cfg)|*.cfg";
            if(saveDialog.ShowSaveDialog())
            {
                string path = saveDialog.FileName;
                var dict = new Dictionary<string, string>();
                // Rows with an empty name are left out of the exported file. A repeated name stops
                // the export before anything is written.
                for(int i = 0; i < m_keyVal.Count; ++i)
                {
                    // Unlike OnOk, rows whose name is empty or null are skipped here.
                    if(!string.IsNullOrEmpty(m_keyVal[i].Name))
                    {
                        if(dict.ContainsKey(m_keyVal[i].Name))
                        {
                            MessageBox.Show(this, I18n.Tr("Cannot add two properties with the same name!"), I18n.Tr("Duplicated properties"), MessageBoxButtons.OK);
                            return;
                        }
                        dict.Add(m_keyVal[i].Name, m_keyVal[i].Value);
                    }
                }

                PatternProps.WriteConfig(path, dict);
            }
		}
		#endregion Event Handlers

		#region Custom Control Creation
		/// <summary>
		/// This simple method just creates and lays out all the controls.
		/// It doesn't hook up any events nor does it set the display data.
		/// </summary>
		private void InitializeComponents()
		{
			// Name, size and sample size are display-only.
			Width = DialogWidth;
			m_nameTxt.ReadOnly = true;
			m_widthTxt.ReadOnly = true;
			m_heightTxt.ReadOnly = true;
			m_sampleSizeTxt.ReadOnly = true;

			m_props.Border = BorderType.None;
			m_props.GridLines = GridLines.Horizontal;
			m_deleteRowBtn.Style = "dflt-dlg-center-img-btn";


			// Create a table layout and add all the controls.
			m_propGroup = new GroupBox
			{
				Content = new TableLayout
				{
					Padding = EtoUtils.LayoutPadding,
					Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
					Rows =
					{
						m_props,
						TableLayout.Horizontal(EtoUtils.ControlSpacing,
							new TableCell(m_newPropNameTxt) { ScaleWidth = true },
							new TableCell(m_newPropValueTxt) { ScaleWidth = true },
							new TableCell(m_newPropAddBtn)  { ScaleWidth = false }),
						TableLayout.Horizontal(EtoUtils.ControlSpacing,
							null,
							m_importBtn,
							m_exportBtn)
					}
				}
			};

			m_notesBox = new GroupBox { Content = m_notesTxt };

			Padding = 4;

			// The move and delete buttons sit in the sample-size row. The null cells in the
			// horizontal layouts act as stretching spacers that push the buttons to the right.
			var table = new TableLayout
			{
				Padding = EtoUtils.LayoutPadding,
				Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
				Rows =
				{
					m_nameTxt,
					new TableLayout
					{
						Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
						Rows =
						{
						   new TableRow(new TableCell[]
						   {
							 m_sizeLbl,
							 TableLayout.Horizontal(EtoUtils.ControlSpacing,
							   new TableCell(m_widthTxt, false) { ScaleWidth = true },
							   new Label { Text = " x"},
							   new TableCell(m_heightTxt, false) { ScaleWidth = true })
						   }),
						   new TableRow(new TableCell[]
						   {
							 m_sampleSizeLbl,
							 TableLayout.Horizontal(EtoUtils.ControlSpacing,
							   m_sampleSizeTxt,
							   null,
							   m_moveUp,
							   m_moveDown,
							   m_deleteRowBtn)
						   })
						}
					},
					new TableRow(new TableCell[] { m_propGroup }){ ScaleHeight = false },
					m_notesBox,
					TableLayout.Horizontal
					(
						EtoUtils.ControlSpacing,
						null,
						m_cancelBtn,
						m_okButton
					)
				}
            };

            Content = table;
        }
        #endregion Custom Control Creation
    }
}
