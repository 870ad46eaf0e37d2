/*
 * Edits a list of variable margin templates, each a set of stop points with a label, a percentage
 * and an offset, while a preview conduit draws the selected template in the Rhino views. The
 * drop-down selects templates by Name. CurrentTemplate lazily resolves and caches the template
 * matching SelectedTemplateName, and every selection change clears that cache before reloading the
 * table and the conduit. Point rows are rebuilt from the template, and their controls carry the
 * point's GUID in their IDs, so shared handlers can write edits straight back into the template.
 * OK validates the labels and saves the whole list to file; Cancel validates too but saves
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Display;
using Rhino.UI;

namespace FenreRio.UX
{
	public class MarginTemplateDialog : PatternNodeEtoDialog
	{
		#region private members

		//Template data
		private ObservableCollection<VariableMarginTemplate> m_templates;

		//Preview
		private VariableMarginTemplate.PreviewConduit m_preview;

		//Current Rhino document
		private RhinoDoc m_doc;

		//Current selected template
		private VariableMarginTemplate m_currentTemplate;

		//Form controls
		private Label m_templateNameLbl;

		private DropDown m_templateDropDown;

		private GroupBox m_mainBox;
		private DynamicLayout m_mainDynamicLayout;

		private CheckBox m_flipChk, m_smoothChk, m_bakeCageCheck;

		private Button m_addBtn, m_cloneBtn, m_deleteTemplateBtn, m_cancelButton, m_okBtn;

		private const int ToolButtonSize = 26;

		#endregion private members

		#region public members

		//Name of the selected template
		public string? SelectedTemplateName { get; set; }

		/// <summary>
		/// An unchecked box and an indeterminate box both read as false.
		/// </summary>
		public bool BakeCage
		{
			get { return m_bakeCageCheck.Checked.GetValueOrDefault(); }
		}

		/// <summary>
		/// Resolves lazily: when the cache is empty it scans for a template whose Name equals
		/// SelectedTemplateName, keeps the last match if names repeat, and stays null when nothing
		/// matches.
		/// </summary>
		public VariableMarginTemplate CurrentTemplate
		{
			get
			{
				if (m_currentTemplate == null)
				{
					foreach (var temp in m_templates)
					{
						if (temp.Name == SelectedTemplateName)
						{
							m_currentTemplate = temp;
						}
					}
				}
				return m_currentTemplate;
			}
		}

		#endregion public members

		//Constructor
		public MarginTemplateDialog(
			RhinoDoc doc,
			List<VariableMarginTemplate> templates,
			List<PatternNode> referenceNodes,
			List<PatternNode> parentNodes )
		{
			m_doc = doc;
			// This observable copy is the drop-down's data store, so adding or removing templates
			// updates the list shown without changing the caller's list.
			m_templates = new ObservableCollection<VariableMarginTemplate>( templates );
			AutoSize = true;

			InitializeComponent();

			FillForm();

			Resizable = true;

			// FillForm has just set SelectedTemplateName to the first template, so this lookup
			// selects it. It runs before MapEvents, so no selection handler fires yet, and the
			// conduit that handler touches is created only afterwards.
			m_templateDropDown.SelectedIndex = -1;
			for (int i = 0; i < m_templates.Count; i++)
			{
				if (m_templates[i].Name == SelectedTemplateName)
				{
					m_templateDropDown.SelectedIndex = i;
					break;
				}
			}

			MapEvents();
			LoadTemplate();

			// Later selections swap the template through UpdateTemplate instead of creating a new
			// conduit.
			m_preview = new VariableMarginTemplate.PreviewConduit( doc, CurrentTemplate!, referenceNodes, parentNodes );
			m_preview.Enabled = true;
			doc.Views.Redraw();
		}

		public override void SetDefaultButton()
		{
			DefaultButton = m_okBtn;
		}

		//Map the events between the UI and actions (buttons and others)
		protected override void MapEvents()
		{
			m_templateDropDown.SelectedIndexChanged += ( sender, e ) =>
			{
				SelectedTemplateName = m_templateDropDown.SelectedKey;
				m_currentTemplate = null; //To reload
				LoadTemplate();
				m_preview.UpdateTemplate( CurrentTemplate! );
				m_doc.Views.Redraw();
			};

			m_addBtn.Click += OnAddClick;
			m_cloneBtn.Click += OnCloneClick;
			m_deleteTemplateBtn.Click += OnDeleteTemplate;

			m_flipChk.CheckedChanged += OnFlipCheckedChanged;
			m_smoothChk.CheckedChanged += OnSmoothCheckedChanged;

			m_okBtn.Click += ( sender, e ) =>
			{
				string reason;
				//Check if the data provided in the UI is valid
				if (!CheckData( out reason ))
				{
					MessageBox.Show( I18n.Tr( "Some of the values provided are not valid" ) + ":\n" + reason,
						I18n.Tr( "Invalid data" ),
						MessageBoxButtons.OK,
						MessageBoxType.Warning,
						MessageBoxDefaultButton.Default
					);
					return;
				}
				// Only OK persists anything, and it writes the whole collection, including clones
				// and deletions made in this session.
				VariableMarginTemplate.WriteToFile( m_templates );
				DialogResult = DialogResult.Ok;
				Close();
			};

			m_cancelButton.Click += ( sender, e ) =>
			{
				string reason;
				//Check if the data provided in the UI is valid
				if (!CheckData( out reason ))
				{
					MessageBox.Show( I18n.Tr( "Some of the values provided are not valid" ) + ":\n" + reason,
						I18n.Tr( "Invalid data" ),
						MessageBoxButtons.OK,
						MessageBoxType.Warning,
						MessageBoxDefaultButton.Default
					);
					return;
				}
				DialogResult = DialogResult.Cancel;
				Close();
			};

			Closed += ( sender, e ) =>
			{
				// This runs on every close, whether from OK, Cancel or the window itself, so the
				// conduit is disposed once per dialog.
				m_preview.Dispose();
			};
		}

		private void OnAddClick(object? sender, EventArgs e)
		{
			if (CurrentTemplate != null)
			{
				// An empty template starts at 10 percent. Otherwise the new point sits 10 above
				// the last one, capped at 100: a last point at 40 gives 50, and one at 95 gives
				// 100. Every new point is labelled NewLabel, so adding two without renaming them
				// fails the unique-label check.
				int nextP = 10;
				if (CurrentTemplate.PointCount > 0)
				{
					nextP = Math.Min( CurrentTemplate.PointAt( CurrentTemplate.PointCount - 1 ).Percentage + 10, 100 );
				}
				CurrentTemplate.AddPoint( "NewLabel", nextP, 2 );
				FillMainTable( CurrentTemplate );
			}
		}

		private void OnCloneClick(object? sender, EventArgs e)
		{
			string? newName;
			if (Dialogs.ShowEditBox( I18n.Tr( "New template" ),
				I18n.Tr( "Provide the name for the new template" ),
				I18n.Tr( "NewTemplate" ),
				false,
				out newName ))
			{
				var template = CurrentTemplate!.CloneWithName( newName );
				m_templates.Add( template );
				// Selecting by key works because FillForm binds both the item text and the key to
				// Name.
				m_templateDropDown.SelectedKey = template.Name;
				FillMainTable( template );
			}
		}

		private void OnDeleteTemplate(object? sender, EventArgs e)
		{
			if (CurrentTemplate == null) return;

			// The template named Default is protected, and a successful deletion falls back to
			// selecting it.
			if (CurrentTemplate.Name == "Default")
			{
				MessageBox.Show( I18n.Tr( "The 'Default' template cannot be deleted" ),
									I18n.Tr( "Operation not allowed" ),
									MessageBoxButtons.OK,
									MessageBoxType.Information,
									MessageBoxDefaultButton.Default
								);
				return;
			}

			if (MessageBox.Show( I18n.Tr( "Are you sure you want to delete this template?" ),
									I18n.Tr( "Confirmation required" ),
									MessageBoxButtons.YesNo,
									MessageBoxType.Information,
									MessageBoxDefaultButton.Default
								) == DialogResult.Yes
			)
			{
				if (m_templates.Remove( CurrentTemplate ))
				{
					m_templateDropDown.SelectedKey = "Default";
				}
			}
		}

		private void OnLabelTextChanged(object? sender, EventArgs e)
		{
			// Shared by every label box; the box's ID, lbl_ plus the point GUID, tells which point
			// to update.
			var tb = sender as TextBox;
			if (tb == null) return;

			// A blank label is flagged in coral and not written, so the template keeps its
			// previous label.
			if (string.IsNullOrWhiteSpace( tb.Text ))
			{
				tb.BackgroundColor = Colors.Coral;
				return;
			}
			else
			{
				tb.BackgroundColor = Colors.White;
			}

			Guid stopID;
			// Substring(4) strips the lbl_ prefix; the percentage and offset handlers strip perc_
			// (5 characters) and offset_ (7) in the same way.
			if (Guid.TryParse( tb.ID.Substring( 4 ), out stopID ))
			{
				//location ok, set value in template
				CurrentTemplate.SetPointLabel( stopID, tb.Text );
			}

			m_doc.Views.Redraw();
		}

		private void OnPercentageValueChanged(object? sender, EventArgs e)
		{
			var ns = sender as CustomEtoNumericStepper;
			if (ns == null) return;

			Guid stopID;
			if (Guid.TryParse( ns.ID.Substring( 5 ), out stopID ))
			{
				//location ok, set value in template
				CurrentTemplate.SetPointPercent( stopID, (int)ns.Value );
				m_doc.Views.Redraw();
			}
		}

		private void OnOffsetValueChanged(object? sender, EventArgs e)
		{
			var ns = sender as CustomEtoNumericStepper;
			if (ns == null) return;

			Guid stopID;
			if (Guid.TryParse( ns.ID.Substring( 7 ), out stopID ))
			{
				//location ok, set value in template
				CurrentTemplate.SetPointOffset( stopID, ns.Value );
				m_doc.Views.Redraw();
			}
		}

		private void OnFlipCheckedChanged(object? sender, EventArgs e)
		{
			CurrentTemplate.Flip = m_flipChk.Checked.GetValueOrDefault();
			m_doc.Views.Redraw();
		}

		private void OnSmoothCheckedChanged(object? sender, EventArgs e)
		{
			CurrentTemplate.Smooth = m_smoothChk.Checked.GetValueOrDefault();
			m_doc.Views.Redraw();
		}

		private void OnDeleteButtonClick(object? sender, EventArgs e)
		{
			var btn = sender as Button;
			if (btn == null) return;

			Guid stopID;
			// The rows are rebuilt only after a successful removal, which also drops this button's
			// own row.
			if (Guid.TryParse( btn.ID.Substring( 4 ), out stopID ))
			{
				//location ok, remove point from template
				if (CurrentTemplate.RemovePoint( stopID ))
				{
					FillMainTable( CurrentTemplate );
					m_doc.Views.Redraw();
				}
			}
		}

		//UI filling

		//Fill the dialog fields with provided data
		protected override void FillForm()
		{
			m_templateDropDown.ItemTextBinding = Binding.Property<string>( "Name" );
			m_templateDropDown.ItemKeyBinding = Binding.Property<string>( "Name" );
			m_templateDropDown.DataStore = m_templates;

			// This header shows when there are no templates; otherwise FillMainTable clears it and
			// adds its own.
			m_mainDynamicLayout.Rows.Add(
				BuildHeader()
			);

			if (m_templates.Count > 0)
			{
				var first = m_templates[0];
				SelectedTemplateName = first.Name;
				FillMainTable( first );
			}
		}

		private void FillMainTable(VariableMarginTemplate template)
		{
			// Rebuilding from scratch keeps the rows and their IDs in step with the template after
			// adds and removals, and layout is suspended while the controls are replaced.
			this.SuspendLayout();

			m_mainDynamicLayout.Clear();
			// m_addBtn sits in the header, so each rebuild places the same button again.
			m_mainDynamicLayout.Rows.Add(
				BuildHeader()
			);

			for (int i = 0; i < template.PointCount; i++)
			{
				var point = template.PointAt( i );
				if (point != null)
				{
					var row = BuildMainRow( point );
					m_mainDynamicLayout.Rows.Add( row );
				}
			}

			m_mainDynamicLayout.Create();

			this.ResumeLayout();
			this.Invalidate();
		}

		private void LoadTemplate()
		{
			if (CurrentTemplate != null)
			{
				FillMainTable( CurrentTemplate );
				m_flipChk.Checked = CurrentTemplate.Flip;
				m_smoothChk.Checked = CurrentTemplate.Smooth;
			}
		}

		//Validation
		private bool CheckData(out string reason)
		{
			reason = "";
			var values = new List<string>();

			// Scans the label boxes on screen rather than the template, so blank text that was
			// never written is still caught; for example, labels A and A fail at the second box.
			foreach (var item in m_mainDynamicLayout.Children)
			{
				if (item is TextBox txB && item.ID.StartsWith( "lbl_" ))
				{
					if (string.IsNullOrWhiteSpace( txB.Text ) || values.Contains( txB.Text ))
					{
						reason = I18n.Tr( "All labels must be unique and not empty." );
						return false;
					}
					values.Add( txB.Text );
				}
			}

			return true;
		}

		#region Create UI

		private DynamicRow BuildHeader()
		{
			var row = new DynamicRow(
				new DynamicControl()
				{
					Control = new Label() { Text = I18n.Tr( "Label" ) },
					XScale = true
				},
				new Label() { Text = "%" },
				new Label() { Text = I18n.Tr( "Offset" ) },
				m_addBtn );
			return row;
		}

		private DynamicRow BuildMainRow(VariableMarginTemplate.StopPoint point)
		{
			string id = point.ID.ToString();

			var descBox = new TextBox()
			{
				ID = "lbl_" + id,
				Text = point.Label
			};
			descBox.TextChanged += OnLabelTextChanged;

			// Percentages are whole numbers from 0 to 100, the same cap used when adding points.
			var percBox = new CustomEtoNumericStepper()
			{
				ID = "perc_" + id,
				DecimalPlaces = 0,
				Increment = 1,
				Value = point.Percentage,
				MinValue = 0,
				MaxValue = 100
			};
			percBox.ValueChanged += OnPercentageValueChanged;

			// Offsets range from -50 to 50 in steps of 0.5, shown with one decimal.
			var offsetBox = new CustomEtoNumericStepper()
			{
				ID = "offset_" + id,
				DecimalPlaces = 1,
				Increment = 0.5,
				Value = point.Offset,
				MinValue = -50,
				MaxValue = 50
			};
			offsetBox.ValueChanged += OnOffsetValueChanged;

			var removeBtn = new Button()
			{
				ID = "btn_" + id,
				Width = ToolButtonSize,
				Height = ToolButtonSize,
				Image = EtoUtils.ToEto( Icons.ic_delete_24 )
			};
			removeBtn.Click += OnDeleteButtonClick;

			var row = new DynamicRow();
			row.Add(
				new DynamicControl { Control = descBox.NonStretchableInRow(), XScale = true },
				percBox.NonStretchableInRow(),
				offsetBox.NonStretchableInRow(),
				removeBtn
			);

			return row;
		}

		#endregion Create UI

		//Initialize the Form
		private void InitializeComponent()
		{
			m_templateNameLbl = new Label { ID = "m_templateNameLbl", Text = I18n.Tr( "Template name" ) };

			m_templateDropDown = new DropDown { ID = "m_templateDropDown" };

			m_addBtn = new Button
			{
				ID = "m_addBtn",
				Width = ToolButtonSize,
				Height = ToolButtonSize,
				Image = EtoUtils.ToEto( Icons.ic_add_24 )
			};

			m_cloneBtn = new Button { ID = "m_cloneBtn", Text = I18n.Tr( "Clone..." ) };

			m_deleteTemplateBtn = new Button
			{
				ID = "m_deleteTemplateBtn",
				Width = ToolButtonSize,
				Height = ToolButtonSize,
				Image = EtoUtils.ToEto( Icons.ic_processing_delete )
			};

			m_cancelButton = new Button { Text = I18n.Tr( "Cancel" ) };
			m_okBtn = new Button { Text = I18n.Tr( "OK" ) };

			m_mainBox = new GroupBox();

			m_mainDynamicLayout = new DynamicLayout()
			{
				Spacing = new Size( EtoUtils.ControlSpacing, EtoUtils.ControlSpacing ),
				Padding = EtoUtils.LayoutPadding.EtoPadding()
			};

			m_mainBox.Content = m_mainDynamicLayout;

			m_flipChk = new CheckBox { ID = "m_flipChk", Text = I18n.Tr( "Flip" ) };

			m_smoothChk = new CheckBox { ID = "m_smoothChk", Text = I18n.Tr( "Smooth" ) };

			m_bakeCageCheck = new CheckBox { ID = "m_bakeCageCheck", Text = I18n.Tr( "Add cage" ) };

			TableLayout mainLayout = new TableLayout();
			mainLayout.Padding = EtoUtils.DialogPadding;
			mainLayout.Spacing = new Size( EtoUtils.ControlSpacing, EtoUtils.ControlSpacing );
			mainLayout.Rows.Add( ( TableLayout.Horizontal(
				EtoUtils.ControlSpacing,
				m_templateNameLbl,
				new TableCell( m_templateDropDown, true ),
				m_cloneBtn,
				m_deleteTemplateBtn ) ) );
			mainLayout.Rows.Add( ( m_mainBox ) );
			mainLayout.Rows.Add( ( TableLayout.Horizontal(
				EtoUtils.ControlSpacing,
				m_flipChk,
				m_smoothChk,
				m_bakeCageCheck,
				null ) ) );

			mainLayout.Rows.Add( null );
			mainLayout.Rows.Add( ( TableLayout.Horizontal(
				EtoUtils.ControlSpacing,
				null,
				m_cancelButton,
				m_okBtn ) ) );

			Content = mainLayout;
		}
	}
}
