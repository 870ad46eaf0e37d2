/*
 * Shows a modal Rhino dialog for configuring PDF report settings and writes the user's choices
 * into a PDFUtils.Config when OK is pressed. The constructor builds the controls, translates their
 * labels, fills the parts list from the document's PartManager, and copies the incoming config
 * into the controls. Event handlers are wired only after that. In multi-page mode, changes to the
 * scale or the checked parts re-run a size test that shows or hides a warning when a part is too
 * big for a landscape A3 page.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Parts;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Rhino;
using Rhino.UI;
using System;
using System.Linq;
using System.Collections.Generic;

namespace FenreRio.UX
{
	/// <summary>
	/// The one-page flag decides which config fields are read and written, and whether the
	/// table-size, scale and warning controls take part.
	/// </summary>
	public class PdfReportConfigDialog : PatternNodeEtoDialog
	{
		/// <summary>
		/// Its keys fill the page-size drop-down and come back as SelectedKey in OnOkClicked, so
		/// every key must be unique and match its drop-down entry exactly.
		/// </summary>
		private static readonly Dictionary<string, PageSize> PageSizes = new Dictionary<string, PageSize>
		{
			{ "A3", PageSize.A3 },
			{ "A4", PageSize.A4 },
			{ "A2", PageSize.A2 },
			{ "US letter", PageSize.Letter },
			{ "US Legal", PageSize.Legal },
			{ "US Tabloid", PageSize.Tabloid },
		};

		/// <summary>
		/// Maps a part name to a stored fit result. Changing the scale clears it, because every
		/// stored result depends on the scale factor.
		/// </summary>
		Dictionary<string, bool> m_doesFitCache = new Dictionary<string, bool>();

		/// <summary>
		/// Holds the current choice between font-dialog runs. CheckPartSize also reads its Size, so
		/// it must be set before that check runs.
		/// </summary>
		Font m_selectedFont;
		PartManager m_pMan;
		RhinoDoc m_doc;

		public PDFUtils.Config Config = new PDFUtils.Config();

		bool m_isOnePage = false;
		bool m_inhibitEvents = false;

		//Controls
		private Eto.Forms.GroupBox m_txtBox;
		private CustomEtoNumericStepper m_pageMarginUpDown;
		private Eto.Forms.Label m_pageMarginLbl;

		private CustomEtoNumericStepper m_tableSizeUpDown;
		private Eto.Forms.Label m_tableSizeLbl;

		private CustomEtoNumericStepper m_partNameUpDown;
		private Eto.Forms.Label m_partNameLbl;

		private CustomEtoNumericStepper m_scaleUpDown;
		private Eto.Forms.Label m_scaleLbl;

		private Eto.Forms.Button m_fontBtn;
		private Eto.Forms.Label m_fontLbl;

		private Eto.Forms.GroupBox m_lineBox;
		private CustomEtoNumericStepper m_lineWidthUpDown;
		private Eto.Forms.Label m_lineWidthLbl;

		private Eto.Forms.Button m_lineColorBtn;
		private Eto.Forms.Label m_lineColorLbl;

		private Eto.Forms.GroupBox m_pageSizeBox;
		private Eto.Forms.DropDown m_pageSizeDropDown;

		private Eto.Forms.GroupBox m_partsBox;

		private Eto.Forms.CheckBox m_selectAllCheckBox;
		private ZalmedexCheckBoxGrid<ICheckable> m_partsListBox;


		private Eto.Forms.ImageView m_warningImage;
		private Eto.Forms.Label m_warningLbl;

		private Eto.Forms.Button m_cancelBtn;
		private Eto.Forms.Button m_okBtn;
		public PdfReportConfigDialog(RhinoDoc doc, List<string> partsNames, PDFUtils.Config config, bool isOnePage = false)
		{
			// Creates every control. It must run before LocalizeForm and before the parts list is
			// filled, or both would touch null fields.
			InitializeComponent();

			m_doc = doc;
			m_pMan = PartManager.AcquireFromDoc(doc);

			Config = config;

			LocalizeForm();

			for (int i = 0; i < partsNames.Count; i++)
			{
				// Each grid item is created with its loop index, its part name and the part's
				// visibility as the initial checked state.
				PatternPart part = m_pMan.Get(partsNames[i]) as PatternPart;
				m_partsListBox.AddItem(new ZalmedexCheckBoxGridItem(m_partsListBox, i, part.Name, part.IsVisible));
			}

			m_partsListBox.UpdateCheckedAll();

			// Set before FillForm, because FillForm branches on this flag.
			m_isOnePage = isOnePage;
			if (isOnePage)
			{
				m_tableSizeUpDown.Enabled = false;
				m_tableSizeLbl.Enabled = false;
				m_scaleUpDown.Enabled = false;
				m_scaleLbl.Enabled = false;
			}
			else
			{
				m_tableSizeUpDown.Enabled = true;
				m_tableSizeLbl.Enabled = true;
				m_scaleUpDown.Enabled = true;
				m_scaleLbl.Enabled = true;
			}

			// MapEvents comes last, so the values FillForm writes into the steppers do not fire
			// the scale handler.
			FillForm();
			MapEvents();
		}

		private void OnFontChangeClicked(object sender, EventArgs e)
		{
			using (var sd = new CustomFontDialog(m_selectedFont))
			{
				EtoUtils.ShowModalEto(sd);
				if (sd.DialogResult == DialogResult.Ok)
				{
					m_selectedFont = sd.SelectedFont;
					m_fontBtn.Text = m_selectedFont.FamilyName;
				}
			}
		}

		private void OnOkClicked(object sender, EventArgs args)
		{
			List<string> partsToExport = new List<string>();
			foreach (ICheckable item in m_partsListBox.CheckedItems)
			{
				if (item is ZalmedexCheckBoxGridItem zalmedexItem)
				{
					partsToExport.Add(zalmedexItem.Text);
				}
			}

			// In one-page mode the table font size, scale and properties font size are not
			// written, so whatever values the config already held stay unchanged.
			if (m_isOnePage)
			{
				Config.PageMargin = (int)m_pageMarginUpDown.Value;
				Config.LineWidth = (int)m_lineWidthUpDown.Value;
				Config.PartNameFontSize = (int)m_partNameUpDown.Value;
				Config.LineColor = m_lineColorBtn.BackgroundColor.ToSystemDrawing();
				Config.PageFont = EtoUtils.ToSystemDrawing(m_selectedFont);
				Config.PartsToExport = partsToExport;
			}
			else
			{
				Config.LineWidth = (int)m_lineWidthUpDown.Value;
				Config.TableFontSize = (int)m_tableSizeUpDown.Value;
				Config.PageMargin = (int)m_pageMarginUpDown.Value;
				Config.PartNameFontSize = (int)m_partNameUpDown.Value;
				// Integer division, for example a name size of 11 gives a properties size of 5.
				Config.PartPropertiesFontSize = (int)(Config.PartNameFontSize / 2);
				Config.LineColor = m_lineColorBtn.BackgroundColor.ToSystemDrawing();
				Config.PageFont = EtoUtils.ToSystemDrawing(m_selectedFont);
				Config.Scale = m_scaleUpDown.Value;
				Config.PartsToExport = partsToExport;
			}
			// Only OnOkClicked writes Config. Cancelling leaves it untouched.
			Config.SelectedPageSize = PageSizes[m_pageSizeDropDown.SelectedKey];
			DialogResult = DialogResult.Ok;
			Close();
		}

		public override void SetDefaultButton()
		{
			DefaultButton = m_okBtn;
		}

		protected override void FillForm()
		{
			if (m_isOnePage)
			{
				m_lineWidthUpDown.Value = Config.LineWidth;
				m_pageMarginUpDown.Value = Config.PageMargin;
				m_partNameUpDown.Value = Config.PartNameFontSize;
				m_lineColorBtn.BackgroundColor = EtoUtils.ToEto(Config.LineColor);
				m_fontBtn.Text = Config.PageFont.Name;
				m_selectedFont = EtoUtils.ToEto(Config.PageFont);
				m_warningImage.Visible = false;
				m_warningLbl.Visible = false;
			}
			else
			{
				m_lineWidthUpDown.Value = Config.LineWidth;
				m_tableSizeUpDown.Value = Config.TableFontSize;
				m_pageMarginUpDown.Value = Config.PageMargin;
				m_partNameUpDown.Value = Config.PartNameFontSize;
				m_lineColorBtn.BackgroundColor = EtoUtils.ToEto(Config.LineColor);
				m_fontBtn.Text = Config.PageFont.Name;
				m_selectedFont = EtoUtils.ToEto(Config.PageFont);
				// The scale always starts at 1 rather than at Config.Scale.
				m_scaleUpDown.Value = 1;
				// Called after m_selectedFont has been assigned, because the height test subtracts
				// a margin based on the font size.
				m_warningLbl.Visible = !CheckPartSize();
				m_warningImage.Image = UXUtils.GetEtoBitmap("ic_warning");
				m_warningImage.Visible = m_warningLbl.Visible;
			}

			m_pageSizeDropDown.Items.Clear();
			int index = 0;
			int selecteIndex = 0;
			foreach (var pageSize in PageSizes)
			{
				m_pageSizeDropDown.Items.Add(pageSize.Key, pageSize.Key);
				// If no entry matches Config.SelectedPageSize, selecteIndex stays 0 and the first
				// entry is selected.
				if (pageSize.Value == Config.SelectedPageSize)
				{
					selecteIndex = index;
				}
				index++;
			}
			m_pageSizeDropDown.SelectedIndex = selecteIndex;
		}

		private void LocalizeForm()
		{
			Title = I18n.Tr("PDF report configuration");

			m_pageMarginLbl.Text = I18n.Tr("Page margin");

			m_lineWidthLbl.Text = I18n.Tr("Lines thickness");
			m_lineColorLbl.Text = I18n.Tr("Lines color");

			m_tableSizeLbl.Text = I18n.Tr("Table font size");

			m_partNameLbl.Text = I18n.Tr("Part name size");

			m_scaleLbl.Text = I18n.Tr("Scale factor");

			m_fontLbl.Text = I18n.Tr("Change font");

			m_warningLbl.Text = I18n.Tr("WARNING: some parts won't fit in the page");

			m_txtBox.Text = I18n.Tr("Text settings");
			m_lineBox.Text = I18n.Tr("Part border settings");

			m_partsBox.Text = I18n.Tr("Parts to export");
			m_selectAllCheckBox.Text = I18n.Tr("Select All");

			m_cancelBtn.Text = I18n.Tr("Cancel");
			m_okBtn.Text = I18n.Tr("OK");
		}

		protected override void MapEvents()
		{
			m_cancelBtn.Click += (s, e) =>
			{
				DialogResult = DialogResult.Cancel;
				Close();
			};

			m_okBtn.Click += OnOkClicked;

			m_fontBtn.Click += OnFontChangeClicked;

			// The button's background colour itself stores the chosen line colour, and OnOkClicked
			// reads it from there.
			m_lineColorBtn.Click += (snd, e) =>
			{
				using var dialog = new ColorDialog();
				dialog.AllowAlpha = false;
				dialog.Color = m_lineColorBtn.BackgroundColor;

				if (dialog.ShowDialog(this) == DialogResult.Ok)
				{
					m_lineColorBtn.BackgroundColor = dialog.Color;
				}

			};

			m_scaleUpDown.ValueChanged += (snd, e) =>
			{
				m_doesFitCache.Clear();
				m_warningLbl.Visible = !CheckPartSize();
				m_warningImage.Visible = m_warningLbl.Visible;
			};

			m_partsListBox.ItemChecked += (snd, e) =>
			{
				// The checked set has just changed, so the size test is run again over all
				// currently checked parts.
				m_warningLbl.Visible = !CheckPartSize(e);
				m_warningImage.Visible = m_warningLbl.Visible;
			};
		}

		/// <summary>
		/// Returns false as soon as one checked part is too wide or too tall for a landscape A3
		/// page. The width is compared with the page width, and the height with the page height
		/// minus fifteen times the font size.
		/// </summary>
		private bool CheckPartSize(ZalmedexGridItemCheckedChangedEventArgs e = null)
		{
			// Millimetres per model unit, multiplied by the user's scale. For example, in a
			// centimetre model at scale 1 the factor is 10, so a part 30 units wide becomes 300
			// mm, about 850 points.
			double unitScale = Rhino.RhinoMath.UnitScale(m_doc.ModelUnitSystem, Rhino.UnitSystem.Millimeters);
			unitScale *= m_scaleUpDown.Value;

			PdfPage page = new PdfPage();
			page.Size = PageSize.A3;
			page.Orientation = PdfSharp.PageOrientation.Landscape;

			bool fit = true;
			foreach (var item in m_partsListBox.CheckedItems)
			{
				if (item is ZalmedexCheckBoxGridItem zalmedexItem)
				{
					var text = zalmedexItem.Text;
					if (m_doesFitCache.ContainsKey(text))
					{
						//get the result from cache
						fit = fit && m_doesFitCache[text];
						if (!fit)
						{
							break;
						}
					}
					else
					{
						//calculate the result and store it in the cache
						var part = m_pMan.Get(text) as PatternPart;

						// Names that no longer resolve to a PatternPart are skipped and do not
						// change the result.
						if (part != null)
						{
							var boundingBox = part.GetBoundingBox();

							fit = (XUnit.FromMillimeter(((boundingBox.Max.X - boundingBox.Min.X)) * unitScale).Point < page.Width.Point);

							if (!fit)
							{
								m_doesFitCache[text] = false;
								break;
							}

							fit = (XUnit.FromMillimeter(((boundingBox.Max.Y - boundingBox.Min.Y)) * unitScale).Point < (page.Height.Point - m_selectedFont.Size * 15));

							if (!fit)
							{
								m_doesFitCache[text] = false;
								break;
							}
						}
					}

				}

			}

			return fit;
		}

		/// <summary>
		/// The literal texts set here are replaced by the translated strings from LocalizeForm. The
		/// null rows in the group layouts take up the extra vertical space.
		/// </summary>
		void InitializeComponent()
		{
			Title = "PDF Report configuration";
			MinimumSize = new Size(500, 300);
			Padding = EtoUtils.DialogPadding;
			m_txtBox = new Eto.Forms.GroupBox { Padding = EtoUtils.LayoutPadding, Text = "Text settings" };

			m_pageMarginUpDown = new CustomEtoNumericStepper { MinValue = 0, MaxValue = 100, Increment = 1 };
			m_pageMarginLbl = new Eto.Forms.Label { Text = "Page margin", VerticalAlignment = Eto.Forms.VerticalAlignment.Center };

			m_tableSizeUpDown = new CustomEtoNumericStepper { MinValue = 0, MaxValue = 100, Increment = 1 };
			m_tableSizeLbl = new Eto.Forms.Label { Text = "Text size", VerticalAlignment = Eto.Forms.VerticalAlignment.Center };

			m_partNameUpDown = new CustomEtoNumericStepper { MinValue = 0, MaxValue = 100, Increment = 1 };
			m_partNameLbl = new Eto.Forms.Label { Text = "Name size", VerticalAlignment = Eto.Forms.VerticalAlignment.Center };

			m_scaleUpDown = new CustomEtoNumericStepper { MinValue = 0.1, MaxValue = 100, Increment = 0.1 };
			m_scaleLbl = new Eto.Forms.Label { Text = "Scale", VerticalAlignment = Eto.Forms.VerticalAlignment.Center };

			m_fontBtn = new Eto.Forms.Button { Text = "Font" };
			m_fontLbl = new Eto.Forms.Label { Text = "font", VerticalAlignment = Eto.Forms.VerticalAlignment.Center };

			m_txtBox.Content = new TableLayout
			{
				Padding = EtoUtils.LayoutPadding,
				Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
				Rows =
				{
					new TableRow { Cells = { m_pageMarginUpDown, m_pageMarginLbl} },
					new TableRow { Cells = { m_tableSizeUpDown, m_tableSizeLbl} },
					new TableRow { Cells = { m_partNameUpDown, m_partNameLbl} },
					new TableRow { Cells = { m_fontBtn, m_fontLbl} },
					null //scalable row
				}
			};

			m_lineBox = new Eto.Forms.GroupBox { Padding = EtoUtils.LayoutPadding, Text = "Part border settings" };
			m_lineWidthUpDown = new CustomEtoNumericStepper { MinValue = 0, MaxValue = 100, Increment = 1 };
			m_lineWidthLbl = new Eto.Forms.Label { Text = "Line thickness", VerticalAlignment = Eto.Forms.VerticalAlignment.Center };

			m_lineColorBtn = new Eto.Forms.Button();
			m_lineColorLbl = new Eto.Forms.Label { Text = "Line color", VerticalAlignment = Eto.Forms.VerticalAlignment.Center };

			m_lineBox.Content = new TableLayout
			{
				Padding = EtoUtils.LayoutPadding,
				Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
				Rows =
				{
					new TableRow { Cells = { m_lineWidthUpDown, m_lineWidthLbl} },
					new TableRow { Cells = { m_lineColorBtn, m_lineColorLbl} },
					null //scalable row
				}
			};

			m_pageSizeBox = new Eto.Forms.GroupBox { Padding = EtoUtils.LayoutPadding, Text = "Page size" };
			m_pageSizeDropDown = new DropDown();

			m_pageSizeBox.Content = m_pageSizeDropDown;

			m_partsBox = new Eto.Forms.GroupBox { Padding = EtoUtils.LayoutPadding, Text = "Parts to export", MinimumSize = new Size(150, 200) };

			m_selectAllCheckBox = new Eto.Forms.CheckBox { Text = "Select all" };

			m_partsListBox = new ZalmedexCheckBoxGrid<ICheckable>("Text", m_selectAllCheckBox)
			{
				ID = "m_partsListBox",
				Height = 275,
				ShowHeader = false
			};

			m_partsBox.Content = new TableLayout
			{
				Padding = EtoUtils.LayoutPadding,
				Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
				Rows =
				{
					m_selectAllCheckBox,
					m_partsListBox
				}
			};


			m_warningImage = new Eto.Forms.ImageView { Size = new Size(22, 22) };
			m_warningLbl = new Eto.Forms.Label { Text = "ATTENZIONE", VerticalAlignment = Eto.Forms.VerticalAlignment.Center };

			m_cancelBtn = new Eto.Forms.Button { Text = "Cancel" };
			m_okBtn = new Eto.Forms.Button { Text = "OK" };

			Content = new TableLayout
			{
				Padding = EtoUtils.LayoutPadding,
				Rows =
				{
					new TableRow
					{
						ScaleHeight = true,
						Cells = {

							new TableLayout
							{
								Rows =
								{
									m_txtBox,
									m_pageSizeBox,
									m_lineBox
								}

							},
							m_partsBox,

						}
					},
					new TableRow
					{
						ScaleHeight = false,
						Cells = {
							new TableLayout
							{
								Padding = EtoUtils.LayoutPadding,
								Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
								Rows =
								{
									new TableRow
									{
										Cells = {
											m_warningImage,
											m_warningLbl,
											null
										}
									}
								}
							},
							new TableLayout
							{
								Padding = EtoUtils.LayoutPadding,
								Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
								Rows =
								{
									new TableRow
									{
										Cells = {
											null,
											m_cancelBtn,
											m_okBtn
										}
									}
								}
							}
						}
					}
				}
			};
		}

	}
}
