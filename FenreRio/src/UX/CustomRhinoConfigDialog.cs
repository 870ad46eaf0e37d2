/*
 * Edits saved Rhino export configurations in an Eto dialog. A drop-down lists the configurations
 * by name, and choosing one loads its options into two radio buttons and three check boxes. The
 * constructor builds the controls, sets their text, wires events, fills the list and sets icons,
 * in that order, so each later step finds the controls already created. Add, duplicate and delete
 * call generic base-class helpers typed to RhinoConfig and then update the drop-down items to
 * match. Save passes the trimmed selected name to the base class, and WriteToConfig copies the
 * control state into a configuration object.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.PostProcess;
using Rhino.UI;
using static IxdeTo.PostProcess.ExportConfManager;

namespace FenreRio.UX
{
	public class CustomRhinoConfigDialog : CustomConfigBaseEto
	{
		#region Controls

		/// <summary>
		/// Set while OnRadioCheckedChanged changes the other radio, so the CheckedChanged event
		/// that this change raises returns at once instead of changing the first radio again.
		/// </summary>
		bool m_inhibitEvents;
		DropDown m_nameDropDown;

		Button m_deleteBtn;
		Button m_duplicateBtn;
		Button m_addBtn;

		GroupBox m_optionsBox;
		RadioButton m_divideByPartRadio;
		RadioButton m_divideBySizeRadio;
		CheckBox m_includeLinesChk;
		CheckBox m_includeNotchesChk;
		CheckBox m_includeAllEntitiesChk;

		Button m_saveBtn;

		#endregion

		public CustomRhinoConfigDialog(string selectedConfigName)
		{
			InitializeComponent();

			LocalizeForm();
			MapEvents();
			FillForm();
			SetUpIcons();

			// If no item has the requested key, the selection is left as FillForm set it.
			if (!string.IsNullOrEmpty(selectedConfigName))
			{
				foreach (Eto.Forms.ListItem listItem in m_nameDropDown.Items)
				{
					if (listItem.Key == selectedConfigName)
					{
						m_nameDropDown.SelectedKey = listItem.Key;
						break;
					}
				}
			}
		}

		protected override void FillForm()
		{
			m_nameDropDown.FormatItem += DrawConfigItem<RhinoConfig>;
			m_nameDropDown.SelectedKey = ExportConfig.DefaultNewName;

			foreach (ExportConfig c in GetConfigs<RhinoConfig>())
			{
				m_nameDropDown.Items.Add(new ListItem { Key = c.Name, Text = c.Name });
			}
		}

		private void SetUpIcons()
		{
			m_deleteBtn.Image = Icons.ic_delete_24.ToEto();
			m_duplicateBtn.Image = Icons.ic_panel_clone.ToEto();
			m_addBtn.Image = Icons.ic_add_24.ToEto();
		}

		public override void SetDefaultButton()
		{
			this.DefaultButton = m_saveBtn;
		}

		protected void LocalizeForm()
		{
			Title = I18n.Tr("Rhino export configuration");
			m_divideByPartRadio.Text = I18n.Tr("Divide by part");
			m_divideBySizeRadio.Text = I18n.Tr("Divide by size");
			m_includeLinesChk.Text = I18n.Tr("Include lines");
			m_includeNotchesChk.Text = I18n.Tr("Include notches");
			m_includeAllEntitiesChk.Text = I18n.Tr("Include all entities");
			m_saveBtn.Text = I18n.Tr("Save");
		}

		protected override void MapEvents()
		{
			// ReadConfig runs on every selection change, including those made by the constructor
			// and by the add and delete handlers.
			m_nameDropDown.SelectedIndexChanged += ReadConfig;
			m_deleteBtn.Click += OnDeleteConfigClick;
			// Duplicate and add share one handler, which tells them apart by sender.
			m_duplicateBtn.Click += OnAddConfigClick;
			m_addBtn.Click += OnAddConfigClick;
			m_divideByPartRadio.CheckedChanged += OnRadioCheckedChanged;
			m_divideBySizeRadio.CheckedChanged += OnRadioCheckedChanged;
			// The name is trimmed here, as it is in ReadConfig and the delete handler, so all of
			// them look up the same name.
			m_saveBtn.Click += (s, e) => SaveAndClose<RhinoConfig>(m_nameDropDown.SelectedKey?.Trim());
			MapKey(Keys.B, () => m_saveBtn.PerformClick());
		}

		private void ReadConfig(object sender, EventArgs e)
		{
			// Seems like I'm getting Reads while Items have been cleared.
			if (m_nameDropDown.SelectedKey == null)
			{
				return;
			}

			string configName = m_nameDropDown.SelectedKey.Trim();
			RhinoConfig config = GetConfigs<RhinoConfig>().Find(x => x.Name == configName) as RhinoConfig;

			m_includeLinesChk.Checked = config.ExportGeneratingLines;
			m_includeNotchesChk.Checked = config.ExportNotches;
			m_includeAllEntitiesChk.Checked = config.ExportAllEntities;

			// Both radios are set explicitly, so the loaded state does not depend on the handler
			// that keeps them opposite.
			if (config.DividePerParts)
			{
				m_divideByPartRadio.Checked = true;
				m_divideBySizeRadio.Checked = false;
			}
			else
			{
				m_divideByPartRadio.Checked = false;
				m_divideBySizeRadio.Checked = true;
			}

			// The base class decides, for this name, whether deleting is allowed.
			DeleteButtonEnabled<RhinoConfig>(m_deleteBtn, configName);
		}

		/// <summary>
		/// CheckBox.Checked is a nullable bool, so GetValueOrDefault turns the indeterminate (null)
		/// state into false.
		/// </summary>
		protected override void WriteToConfig(ExportConfig c)
		{
			(c as RhinoConfig).DividePerParts = m_divideByPartRadio.Checked;
			(c as RhinoConfig).ExportGeneratingLines = m_includeLinesChk.Checked.GetValueOrDefault();
			(c as RhinoConfig).ExportNotches = m_includeNotchesChk.Checked.GetValueOrDefault();
			(c as RhinoConfig).ExportAllEntities = m_includeAllEntitiesChk.Checked.GetValueOrDefault();
		}

		private void OnAddConfigClick(object sender, EventArgs e)
		{
			ExportConfig newConfig = null;
			if (sender == m_duplicateBtn)
			{
				// Clone a given config
				newConfig = AddOrCloneConfig<RhinoConfig>(m_nameDropDown.SelectedKey?.Trim());
			}
			else
			{
				// Add new config
				newConfig = AddOrCloneConfig<RhinoConfig>(string.Empty);
			}

			// A null result means nothing was created, so the list is left as it was.
			if (newConfig == null)
			{
				return;
			}
			// The new item is added by name and then selected, which makes ReadConfig load its
			// values into the controls.
			m_nameDropDown.Items.Add(newConfig.Name);
			m_nameDropDown.SelectedKey = newConfig.Name;
		}

		private void OnDeleteConfigClick(object sender, EventArgs e)
		{
			string configToDelete = m_nameDropDown.SelectedKey?.Trim();

			// Try deleting. If successfull, remove it from the controls and select next one
			if (DeleteConfig<RhinoConfig>(configToDelete))
			{
				// Only the first item with a matching key is removed; selecting index 0 afterwards
				// loads that entry through ReadConfig.
				for (var i = 0; i < m_nameDropDown.Items.Count; i++)
				{
					if (m_nameDropDown.Items[i].Key == configToDelete)
					{
						m_nameDropDown.Items.Remove(m_nameDropDown.Items[i]);
						break;
					}
				}
				m_nameDropDown.SelectedIndex = 0;
			}
		}

		private void OnRadioCheckedChanged(object sender, EventArgs e)
		{
			if (m_inhibitEvents)
			{
				return;
			}
			m_inhibitEvents = true;

			// For example, checking the size radio raises this event for it, which sets the part
			// radio to the opposite value; the event that raises is skipped by the guard.
			if (sender == m_divideByPartRadio)
			{
				m_divideBySizeRadio.Checked = !m_divideByPartRadio.Checked;
			}
			else if (sender == m_divideBySizeRadio)
			{
				m_divideByPartRadio.Checked = !m_divideBySizeRadio.Checked;
			}

			m_inhibitEvents = false;
		}

		#region Auto generated

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		public void InitializeComponent()
		{
			m_nameDropDown = new Eto.Forms.DropDown { ID = "m_nameDropDown" };
			m_deleteBtn = IxdeTo.EtoUtils.CreateSquareButton(26);
			m_deleteBtn.ID = "m_deleteBtn";
			m_duplicateBtn = IxdeTo.EtoUtils.CreateSquareButton(26);
			m_duplicateBtn.ID = "m_duplicateBtn";
			m_addBtn = IxdeTo.EtoUtils.CreateSquareButton(26);
			m_addBtn.ID = "m_addBtn";
			this.m_optionsBox = new Eto.Forms.GroupBox();
			this.m_optionsBox.ID = "m_optionsBox";
			this.m_divideByPartRadio = new Eto.Forms.RadioButton { ID = "m_divideByPartRadio" };
			this.m_divideBySizeRadio = new Eto.Forms.RadioButton { ID = "m_divideBySizeRadio" };
			this.m_includeLinesChk = new Eto.Forms.CheckBox { ID = "m_includeLinesChk", Text = "Include lines" };
			this.m_includeNotchesChk = new Eto.Forms.CheckBox { ID = "m_includeNotchesChk", Text = "Include notches" };
			this.m_includeAllEntitiesChk = new Eto.Forms.CheckBox { ID = "m_includeAllEntitiesChk", Text = "Include all entities" };
			this.m_saveBtn = new Eto.Forms.Button { ID = "m_saveBtn", Text = "Save" };
			this.m_optionsBox.Content = new Eto.Forms.TableLayout
			{
				Padding = IxdeTo.EtoUtils.LayoutPadding,
				Spacing = new Eto.Drawing.Size(IxdeTo.EtoUtils.ControlSpacing, IxdeTo.EtoUtils.ControlSpacing),
				Rows =
				{
					m_divideByPartRadio,
					m_divideBySizeRadio,
					m_includeLinesChk,
					m_includeNotchesChk,
					m_includeAllEntitiesChk,
				}
			};
			Content = new Eto.Forms.TableLayout
			{
				Padding = IxdeTo.EtoUtils.DialogPadding,
				Spacing = new Eto.Drawing.Size(IxdeTo.EtoUtils.ControlSpacing, IxdeTo.EtoUtils.ControlSpacing),
				Rows =
				{
					new Eto.Forms.TableLayout
					{
						Spacing = new Eto.Drawing.Size(IxdeTo.EtoUtils.ControlSpacing, IxdeTo.EtoUtils.ControlSpacing),
						Rows =
						{
							Eto.Forms.TableLayout.Horizontal(IxdeTo.EtoUtils.ControlSpacing,
								new Eto.Forms.TableCell(m_nameDropDown, true),
								m_deleteBtn,
								m_duplicateBtn,
								m_addBtn
							),
						}
					},
					m_optionsBox,
					Eto.Forms.TableLayout.Horizontal(IxdeTo.EtoUtils.ControlSpacing,
						null,
						m_saveBtn
					),
				}
			};
		}

		#endregion
	}
}
