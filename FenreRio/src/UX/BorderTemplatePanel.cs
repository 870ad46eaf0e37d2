/*
 * Shows the stored border templates as a grid of preview images with names, and turns the user's
 * actions into Rhino commands. Add, apply, edit and delete each run a command script by its
 * English name instead of changing templates directly. The grid is rebuilt from the template
 * manager's names by RefreshList, which DeleteSelected calls again after a successful delete. The
 * last panel built is kept in the static Instance.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.UI.Controls;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rhino.UI;

namespace FenreRio.UX
{
	[Guid("EF2A83EC-478B-4F7E-A370-3AEB33FA1EBD")]
	public class BorderTemplatePanel : Panel
	{
		private readonly int DefaultImageSize = Utility.ScalePixels(32);

		private const string ListIsDetailKey = "ux-bordertemplatepanel-isdetail";

		private Button m_addBtn;

		private Button m_deleteBtn;

		private ContextMenu m_contextMenu;

		private CustomGridCollection<GridImageListItem> m_gridCollection;

		internal static BorderTemplatePanel Instance { get; private set; }

		public BorderTemplatePanel()
		{
			// Builds the controls first, because RefreshList and the event wiring below use
			// m_gridCollection and both buttons.
			InitializeComponent();
			RefreshList();
			InitContextMenu();
			m_addBtn.Click += delegate
			{
				RhinoApp.RunScript("_" + BorderTemplateCreateCmd.Instance.EnglishName + " _Enter", echo: false);
			};
			m_deleteBtn.Click += DeleteSelected;
			m_gridCollection.MouseDoubleClick += ApplyTemplate;
			m_gridCollection.MouseUp += ItemClick;
			m_gridCollection.SelectedItemsChanged += OnListSelectionChanged;
			Utility.ForwardRhinoShortcuts(this);
			// Set last, so Instance only ever points to a panel whose setup has finished.
			Instance = this;
		}

		/// <summary>
		/// Replaces every grid item with a fresh 80x80 preview of each template, taken from a copy
		/// fetched by name.
		/// </summary>
		public void RefreshList()
		{
			SuspendLayout();
			m_gridCollection.ClearDataStore();
			foreach (string allName in BorderTemplateManager.Instance.GetAllNames())
			{
				global::System.Drawing.Bitmap bitmap2 = BorderTemplateManager.Instance.GetCopy(allName).GetPreviewImage(new global::System.Drawing.Size(80, 80)) as global::System.Drawing.Bitmap;
				GridImageListItem t = new GridImageListItem(allName, bitmap2.ToEto());
				m_gridCollection.AddItem(t);
			}
			ResumeLayout();
			// Clearing the grid drops the selection, so Delete is disabled until something is
			// selected again.
			m_deleteBtn.Enabled = false;
		}

		private void InitContextMenu()
		{
			m_contextMenu = new ContextMenu();
			ButtonMenuItem buttonMenuItem = new ButtonMenuItem();
			buttonMenuItem.Text = I18n.Tr("Apply this template");
			ButtonMenuItem buttonMenuItem2 = buttonMenuItem;
			buttonMenuItem2.Click += delegate
			{
				ApplyTemplate();
			};
			ButtonMenuItem menuItem = buttonMenuItem2;
			m_contextMenu.Items.Add(menuItem);
			ButtonMenuItem buttonMenuItem3 = new ButtonMenuItem();
			buttonMenuItem3.Text = I18n.Tr("Edit this template");
			ButtonMenuItem buttonMenuItem4 = buttonMenuItem3;
			buttonMenuItem4.Click += delegate
			{
				EditTemplate();
			};
			ButtonMenuItem menuItem2 = buttonMenuItem4;
			m_contextMenu.Items.Add(menuItem2);
			ButtonMenuItem buttonMenuItem5 = new ButtonMenuItem();
			buttonMenuItem5.Text = I18n.Tr("Delete selected templates");
			ButtonMenuItem buttonMenuItem6 = buttonMenuItem5;
			m_contextMenu.Items.Add(buttonMenuItem6);
			buttonMenuItem6.Click += DeleteSelected;
		}

		private void ItemClick(object s = null, MouseEventArgs e = null)
		{
			// Only the alternate (usually right) button opens the menu, at the click point turned
			// into screen coordinates.
			if (e == null || e.Buttons == MouseButtons.Alternate)
			{
				m_contextMenu.Show(m_gridCollection.PointToScreen(e.Location));
			}
		}

		private void DeleteSelected(object s, EventArgs e)
		{
			List<int> list = new List<int>(m_gridCollection.SelectedIndices);
			if (list == null || list.Count == 0)
			{
				return;
			}
			string text = "";
			// Walks the selection backwards, so selected indices [0,1] holding "A" and "B" give
			// "B,A," and then "B,A" once the trailing comma is removed.
			for (int num = list.Count - 1; num >= 0; num--)
			{
				int index = list[num];
				text = text + m_gridCollection.Items[index].Text + ",";
			}
			text = text.Remove(text.Length - 1);
			// All names go to the delete command as one quoted argument, and the list is reloaded
			// only when the script reports success.
			if (RhinoApp.RunScript($"_{BorderTemplateDeleteCmd.Instance.EnglishName} \"{text}\"", echo: false))
			{
				RefreshList();
			}
		}

		/// <summary>
		/// Acts only on a single selection; a multi-selection or a name the manager no longer
		/// returns does nothing.
		/// </summary>
		private void ApplyTemplate(object s = null, MouseEventArgs e = null)
		{
			if (m_gridCollection.SelectedItems != null && m_gridCollection.SelectedItems.Count == 1)
			{
				GridImageListItem gridImageListItem = m_gridCollection.SelectedItems[0];
				BorderTemplate copy = BorderTemplateManager.Instance.GetCopy(gridImageListItem.Text);
				if (copy != null)
				{
					RhinoApp.RunScript($"_{BorderTemplateApplyCmd.Instance.EnglishName} \"{copy.Name}\"", echo: false);
				}
			}
		}

		private void EditTemplate()
		{
			if (m_gridCollection.SelectedItems != null && m_gridCollection.SelectedItems.Count == 1)
			{
				GridImageListItem gridImageListItem = m_gridCollection.SelectedItems[0];
				BorderTemplate copy = BorderTemplateManager.Instance.GetCopy(gridImageListItem.Text);
				if (copy != null)
				{
					// Editing reuses the create command, passing the existing template's name.
					RhinoApp.RunScript($"_{BorderTemplateCreateCmd.Instance.EnglishName} \"{copy.Name}\"", echo: false);
				}
			}
		}

		private void OnListSelectionChanged(object sender, EventArgs e)
		{
			m_deleteBtn.Enabled = m_gridCollection.SelectedIndices.Count != 0;
		}

		/// <summary>
		/// Each grid cell is a padded table, so its size is 2×5 padding plus the image, and one
		/// spacing pixel plus the label in height; for example, an 80x80 preview with a 28-high
		/// label gives 90x119.
		/// </summary>
		private void InitializeComponent()
		{
			m_addBtn = EtoUtils.CreateSquareButton(24);
			m_addBtn.Image = Icons.ic_add_24.ToEto();
			m_deleteBtn = EtoUtils.CreateSquareButton(24);
			m_deleteBtn.Image = Icons.ic_delete_24.ToEto();
			m_deleteBtn.ID = "m_deleteBtn";
			Func<global::System.Collections.ObjectModel.ObservableCollection<GridImageListItem>, int, Control> functionGenerateControl = (global::System.Collections.ObjectModel.ObservableCollection<GridImageListItem> collection, int index) =>
			{
				Label label = new Label
				{
					ID = $"m_label_{index}",
					Text = collection[index].Text,
					Height = 28,
					TextAlignment = TextAlignment.Center
				};
				label.Bind<string>("Text", collection[index], "Text", DualBindingMode.OneWay);
				ImageView imageView = new ImageView
				{
					ID = $"m_image_{index}",
					Image = collection[index].Image,
					Width = collection[index].Image.Width,
					Height = collection[index].Image.Height
				};
				return new Panel
				{
					Content = new TableLayout
					{
						Padding = 5,
						Spacing = new Size(1, 1),
						Rows = 
						{
							imageView,
							label
						}
					},
					Size = new Size((5 << 1) + imageView.Size.Width, (5 << 1) + 1 + imageView.Size.Height + label.Size.Height)
				};
			};
			Action<Control, global::System.Collections.ObjectModel.ObservableCollection<GridImageListItem>, int> actionUpdateControl = delegate(Control control, global::System.Collections.ObjectModel.ObservableCollection<GridImageListItem> collection, int index)
			{
				if (control is Panel panel)
				{
					panel.FindChild<ImageView>($"m_image_{index}").Image = collection[index].Image;
					panel.FindChild<Label>($"m_label_{index}").Text = collection[index].Text;
				}
			};
			m_gridCollection = new CustomGridCollection<GridImageListItem>(new List<GridImageListItem>(), functionGenerateControl, actionUpdateControl);
			m_gridCollection.AllowMultiSelection = true;
			m_gridCollection.ID = "m_gridCollection";
			base.Content = new TableLayout
			{
				Padding = EtoUtils.DialogPadding,
				Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
				Rows = 
				{
					TableLayout.Horizontal(EtoUtils.ControlSpacing, m_addBtn, m_deleteBtn, null),
					m_gridCollection
				}
			};
		}
	}
}
