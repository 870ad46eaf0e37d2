/*
 * Provides a Rhino/Eto dialog for editing saved PDF export configurations. A dropdown lists the
 * PdfConfig names held by ExportConfManager. Selecting a name loads that config into the steppers,
 * checkboxes, font field and color pickers, and Save writes the controls back through
 * WriteToConfig via the base class's SaveAndClose. The constructor builds, fills and localizes the
 * controls before MapEvents wires the handlers, so setting values during FillForm does not trigger
 * ReadConfig. The add, clone and delete buttons change both the stored configs and the dropdown
 * items.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.PostProcess;
using Rhino;
using System;
using Rhino.UI;
using static IxdeTo.PostProcess.ExportConfManager;

namespace FenreRio.UX
{
    public class CustomPdfConfigDialog : CustomConfigBaseEto
    {
        /// <summary>
        /// Holds the chosen page font between PopulateComponentsFromConfig or the font dialog and
        /// WriteToConfig; the text area only displays it.
        /// </summary>
        private Font m_selectedFont;
        private DropDown m_nameComboBox;
        private Button m_deleteBtn;
        private Button m_cloneBtn;
        private Button m_addBtn;

        private GroupBox m_txtBox;
        private CustomEtoNumericStepper m_pageMarginStepper;
        private Label m_pageMarginLbl;
        private CustomEtoNumericStepper m_tableSizeStepper;
        private Label m_tableSizeLbl;
        private CustomEtoNumericStepper m_partNameStepper;
        private Label m_partNameLbl;
        private CustomEtoNumericStepper m_scaleStepper;
        private Label m_scaleLbl;
        private CheckBox m_freeTxtAsLinesChk;
        private CustomEtoNumericStepper m_freeTxtWidthStepper;
        private Label m_freeTxtWidthLbl;
        private TextArea m_fontTxtArea;
        private Button m_fontBtn;

        private GroupBox m_pagingBox;
        private DropDown m_pagingComboBox;

        private GroupBox m_linesBox;
        private CheckBox m_useEntityColorsChk;
        private Label m_cutLinesLbl;
        private CustomEtoNumericStepper m_cutLinesStepper;
        private Label m_linesThicknessLbl;
        private ColorPicker m_cutLinesColorPicker;
        private Label m_linesColorLbl;
        private Label m_drawnLinesLbl;
        private CustomEtoNumericStepper m_drawnLinesStepper;
        private ColorPicker m_drawnLinesColorPicker;

        private Button m_saveBtn;

        public CustomPdfConfigDialog(string selectedConfigName)
        {
            // Handlers are mapped last, so the values that FillForm sets on the controls raise
            // none of the events below.
            InitializeComponent();
            FillForm();
            LocalizeForm();
            MapEvents();

            // Select the provided configuration if it exists
            if (!string.IsNullOrEmpty(selectedConfigName))
            {
                // Name matching is exact and untrimmed; setting SelectedIndex raises
                // SelectedIndexChanged, which is now mapped, so ReadConfig loads the matched
                // config.
                for (int i = 0; i < m_nameComboBox.Items.Count; i++)
                {
                    if (((ListItem)m_nameComboBox.Items[i]).Key == selectedConfigName)
                    {
                        m_nameComboBox.SelectedIndex = i;
                        break;
                    }
                }
            }

            // The delete button's state is only evaluated when some name is selected; otherwise it
            // keeps its initial state.
            if (m_nameComboBox.SelectedKey != null)
            {
                DeleteButtonEnabled<PdfConfig>(m_deleteBtn, m_nameComboBox.SelectedKey.Trim());
            }
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_saveBtn;
        }


        protected override void FillForm()
        {
            // The key is set before the saved names are added to the list.
            m_nameComboBox.SelectedKey = ExportConfig.DefaultNewName;
            foreach (var config in ExportConfManager.GetConfigs<PdfConfig>())
            {
                m_nameComboBox.Items.Add(config.Name);
            }

            m_pagingComboBox.Items.Add(I18n.Tr("Single page"));
            m_pagingComboBox.Items.Add(I18n.Tr("One page per part"));
            m_pagingComboBox.Items.Add(I18n.Tr("One page per size"));
            m_pagingComboBox.Items.Add(I18n.Tr("One page per material"));

            m_deleteBtn.Image = Icons.ic_delete_24.ToEto();
            m_cloneBtn.Image = Icons.ic_panel_clone.ToEto();
            m_addBtn.Image = Icons.ic_add_24.ToEto();
            // A fresh PdfConfig supplies default values to every control until a saved config is
            // loaded.
            PopulateComponentsFromConfig(new PdfConfig());

            // This is called directly because SelectedIndexChanged is not yet mapped at this
            // point.
            UpdatePagingTooltip(this, EventArgs.Empty);
        }

        protected void LocalizeForm()
        {
            Title = I18n.Tr("PDF report configuration");
            m_pagingBox.Text = I18n.Tr("Pagination settings");
            m_txtBox.Text = I18n.Tr("Text settings");
            m_pageMarginLbl.Text = I18n.Tr("Page margin");
            m_tableSizeLbl.Text = I18n.Tr("Table font size");
            m_partNameLbl.Text = I18n.Tr("Part name size");
            m_scaleLbl.Text = I18n.Tr("Scale factor");
            m_fontBtn.Text = I18n.Tr("Change font");
            m_linesThicknessLbl.Text = I18n.Tr("Thickness");
            m_linesColorLbl.Text = I18n.Tr("Color");
            m_linesBox.Text = I18n.Tr("Lines settings");
            m_saveBtn.Text = I18n.Tr("Save");

        }

        private void OnFontChangeClicked(object sender, EventArgs e)
        {
            // The current font seeds the dialog, and the result is applied only when the user
            // confirms with Ok.
            using (CustomFontDialog selectFontDialog = new(m_selectedFont))
            {
                selectFontDialog.ShowModal(this);
                if (selectFontDialog.DialogResult == DialogResult.Ok)
                {
                    m_selectedFont = selectFontDialog.SelectedFont;
                    // The size is rounded with Math.Round's default banker's rounding, so 11.5
                    // shows as 12 and 10.5 shows as 10.
                    m_fontTxtArea.Text = m_selectedFont.FamilyName + ", " + Math.Round(m_selectedFont.Size);
                    // The preview uses the chosen family at a fixed size of 10, so large fonts do
                    // not distort the text area.
                    m_fontTxtArea.Font = new Font(m_selectedFont.FamilyName, 10f, FontStyle.None, FontDecoration.None);
                }
            }
        }

        private void UpdatePagingTooltip(object sender, EventArgs e)
        {
            // The indices follow the order in which FillForm adds the four paging items; -1,
            // meaning nothing is selected, falls to the default case.
            switch (m_pagingComboBox.SelectedIndex)
            {
                case 0:
                    m_pagingComboBox.ToolTip = I18n.Tr("Parts and sizes on a single page separated on different layers");
                    break;
                case 1:
                    m_pagingComboBox.ToolTip = I18n.Tr("One page for each part and all its sizes");
                    break;
                case 2:
                    m_pagingComboBox.ToolTip = I18n.Tr("One page for each part and each size");
                    break;
                case 3:
                    m_pagingComboBox.ToolTip = I18n.Tr("One page for each material");
                    break;
                default:
                    m_pagingComboBox.ToolTip = I18n.Tr("Please select a paging option");
                    break;
            }
        }

        private void ReadConfig(object sender, EventArgs e)
        {
            if (m_nameComboBox.SelectedKey == null)
            {
                return;
            }
            // The lookup uses the trimmed selected name against the stored config names.
            PdfConfig selectedConfig = GetConfigs<PdfConfig>().Find(x => x.Name == m_nameComboBox.SelectedKey.Trim()) as PdfConfig;
            PopulateComponentsFromConfig(selectedConfig);
            DeleteButtonEnabled<PdfConfig>(m_deleteBtn, m_nameComboBox.SelectedKey.Trim());
        }

        private void PopulateComponentsFromConfig(PdfConfig config)
        {
            // The enum value is used directly as a dropdown index, so PagingOptions order must
            // match the item order in FillForm.
            m_pagingComboBox.SelectedIndex = (int)config.Paging;
            m_pageMarginStepper.Value = config.PageMargin;
            m_tableSizeStepper.Value = config.TableFontSize;
            m_partNameStepper.Value = config.PartNameSize;
            m_scaleStepper.Value = config.ScaleFactor;
            m_selectedFont = config.PageFont.ToEto();
            m_fontTxtArea.Text = config.PageFont.Name + ", " + Math.Round(config.PageFont.Size);
            m_fontTxtArea.Font = new Font(config.PageFont.Name, 10f, FontStyle.None, FontDecoration.None);
            m_freeTxtAsLinesChk.Checked = config.FreeTextsAsLines;
            m_freeTxtWidthStepper.Value = config.FreeTextWidth;
            // The width stepper is usable only when the checkbox is checked; a null checked state
            // counts as unchecked.
            m_freeTxtWidthStepper.Enabled = m_freeTxtAsLinesChk.Checked ?? false;
            m_useEntityColorsChk.Checked = config.UseEntityColors;
            m_cutLinesStepper.Value = config.CutLineWidth;
            m_cutLinesColorPicker.Value = config.CutLineColor.ToEto();
            m_drawnLinesStepper.Value = config.DrawLineWidth;
            m_drawnLinesColorPicker.Value = config.DrawLineColor.ToEto();
            m_freeTxtWidthStepper.Enabled = m_freeTxtAsLinesChk.Checked ?? false;
        }

        protected override void WriteToConfig(ExportConfig c)
        {
            // When no paging item is selected, the index -1 is stored as option 0, which is the
            // first paging option.
            PdfConfig conf = c as PdfConfig;
            (c as PdfConfig).Paging = (PdfConfig.PagingOptions)(m_pagingComboBox.SelectedIndex == -1 ? 0 : m_pagingComboBox.SelectedIndex);
            // These casts truncate the stepper's double to an int; the steppers are set to 0
            // decimal places, so the values are already whole.
            conf.PageMargin = (int)m_pageMarginStepper.Value;
            conf.TableFontSize = (int)m_tableSizeStepper.Value;
            conf.PartNameSize = (int)m_partNameStepper.Value;
            conf.ScaleFactor = m_scaleStepper.Value;
            // The Eto font is converted back to a System.Drawing font for storage.
            conf.PageFont = IxdeTo.EtoUtils.ToSystemDrawing(m_selectedFont);
            conf.FreeTextsAsLines = m_freeTxtAsLinesChk.Checked ?? false;
            conf.FreeTextWidth = (float)m_freeTxtWidthStepper.Value;
            conf.UseEntityColors = m_useEntityColorsChk.Checked ?? false;
            conf.CutLineWidth = (float)m_cutLinesStepper.Value;
            conf.CutLineColor = Rhino.UI.EtoExtensions.ToSystemDrawing(m_cutLinesColorPicker.Value);
            conf.DrawLineWidth = (float)m_drawnLinesStepper.Value;
            conf.DrawLineColor = Rhino.UI.EtoExtensions.ToSystemDrawing(m_drawnLinesColorPicker.Value);
        }

        protected override void MapEvents()
        {
            m_nameComboBox.SelectedIndexChanged += ReadConfig;
            // Item rendering is delegated to the base class's DrawConfigItem.
            m_nameComboBox.FormatItem += DrawConfigItem<PdfConfig>;
            m_pagingComboBox.SelectedIndexChanged += UpdatePagingTooltip;
            m_deleteBtn.Click += OnDeleteConfigClick;
            // Clone and add share one handler, which uses the sender to tell them apart.
            m_cloneBtn.Click += OnAddConfigClick;
            m_addBtn.Click += OnAddConfigClick;
            m_useEntityColorsChk.CheckedChanged += (snd, e) =>
            {
                // The color pickers are disabled while entity colors are used; a null checked
                // state leaves them enabled.
                m_cutLinesColorPicker.Enabled = !m_useEntityColorsChk.Checked ?? true;
                m_drawnLinesColorPicker.Enabled = !m_useEntityColorsChk.Checked ?? true;
            };
            m_saveBtn.Click += (s, e) =>
            {
                if (m_nameComboBox.SelectedKey != null)
                {
                    // Saving needs a selected name, which is passed trimmed to the base class.
                    SaveAndClose<PdfConfig>(m_nameComboBox.SelectedKey.Trim());
                }
            };
            m_fontBtn.Click += OnFontChangeClicked;
            m_freeTxtAsLinesChk.CheckedChanged += (snd, e) => m_freeTxtWidthStepper.Enabled = m_freeTxtAsLinesChk.Checked ?? false;

        }

        private void OnDeleteConfigClick(object? sender, EventArgs e)
        {
            if (m_nameComboBox.SelectedKey == null)
            {
                return;
            }
            string nameToRemove = m_nameComboBox.SelectedKey.Trim();
            // The item leaves the dropdown only if DeleteConfig reports success; selecting index 0
            // afterwards loads the first remaining config through ReadConfig.
            if (DeleteConfig<PdfConfig>(nameToRemove))
            {
                for (int i = 0; i < m_nameComboBox.Items.Count; i++)
                {
                    if (((ListItem)m_nameComboBox.Items[i]).Key == nameToRemove)
                    {
                        m_nameComboBox.Items.RemoveAt(i);
                        break;
                    }
                }
                m_nameComboBox.SelectedIndex = 0;
            }
        }

        private void OnAddConfigClick(object? sender, EventArgs e)
        {
            ExportConfig item = null;
            // Cloning uses the selected config as its source and does nothing if none is selected;
            // add passes an empty name instead.
            if (sender == m_cloneBtn)
            {
                if (m_nameComboBox.SelectedKey == null)
                {
                    return;
                }
                item = AddOrCloneConfig<PdfConfig>(m_nameComboBox.SelectedKey.Trim());
            }
            else
            {
                item = AddOrCloneConfig<PdfConfig>("");
            }

            // A null result adds nothing; otherwise the new name is appended and selected, which
            // fires ReadConfig to load it.
            if (item == null) return;
            m_nameComboBox.Items.Add(item.Name);
            m_nameComboBox.SelectedKey = item.Name;
        }

        /// <summary>
        /// Builds every control with English default texts, which LocalizeForm later replaces. The
        /// stepper limits set here bound the values that WriteToConfig can store; for example,
        /// thickness ranges from 0.01 to 20 in steps of 0.1.
        /// </summary>
        private void InitializeComponent()
        {
            ID = "CustomPdfConfigDialog";
            Title = "PDF report configuration";
            MinimumSize = new Size(350, 200);
            Padding = 8;

            m_nameComboBox = new DropDown { ID = "m_nameComboBox" };
            m_deleteBtn = EtoUtils.CreateSquareButton(24, null);
            m_deleteBtn.ID = "m_deleteBtn";
            m_cloneBtn = EtoUtils.CreateSquareButton(24, null);
            m_cloneBtn.ID = "m_cloneBtn";
            m_addBtn = EtoUtils.CreateSquareButton(24, null);
            m_addBtn.ID = "m_addBtn";

            m_txtBox = new GroupBox { ID = "m_txtBox", Text = "Text settings", Padding = 4 };
            m_pageMarginStepper = new CustomEtoNumericStepper { ID = "m_pageMarginStepper", DecimalPlaces = 0, Increment = 1, MinValue = 0, MaxValue = 100 };
            m_pageMarginLbl = new Label { ID = "m_pageMarginLbl", Text = "Page margin", VerticalAlignment = VerticalAlignment.Center };
            m_tableSizeStepper = new CustomEtoNumericStepper { ID = "m_tableSizeStepper", DecimalPlaces = 0, Increment = 1, MinValue = 5, MaxValue = 100 };
            m_tableSizeLbl = new Label { ID = "m_tableSizeLbl", Text = "Table font size", VerticalAlignment = VerticalAlignment.Center };
            m_partNameStepper = new CustomEtoNumericStepper { ID = "m_partNameStepper", DecimalPlaces = 0, Increment = 1, MinValue = 5, MaxValue = 100 };
            m_partNameLbl = new Label { ID = "m_partNameLbl", Text = "Part name size", VerticalAlignment = VerticalAlignment.Center };
            m_scaleStepper = new CustomEtoNumericStepper { ID = "m_scaleStepper", DecimalPlaces = 1, Increment = 0.1, MinValue = 0.1, MaxValue = 190 };
            m_scaleLbl = new Label { ID = "m_scaleLbl", Text = "Scale factor", VerticalAlignment = VerticalAlignment.Center };
            m_freeTxtAsLinesChk = new CheckBox { ID = "m_freeTxtAsLinesChk", Text = "Export free texts as lines" };
            m_freeTxtWidthStepper = new CustomEtoNumericStepper { ID = "m_freeTxtWidthStepper", DecimalPlaces = 0, Increment = 1, MinValue = 0, MaxValue = 100 };
            m_freeTxtWidthLbl = new Label { ID = "m_freeTxtWidthLbl", Text = "Free text width", VerticalAlignment = VerticalAlignment.Center };
            m_fontTxtArea = new TextArea { ID = "m_fontTxtArea", ReadOnly = true };
            m_fontBtn = new Button { ID = "m_fontBtn", Text = "Change font" };

            m_pagingBox = new GroupBox { ID = "m_pagingBox", Text = "Pagination settings", Padding = 4 };
            m_pagingComboBox = new DropDown { ID = "m_pagingComboBox" };

            m_linesBox = new GroupBox { ID = "m_linesBox", Text = "Lines settings" };
            m_useEntityColorsChk = new CheckBox { ID = "Use entity color", Text = "Use entity color" };
            m_cutLinesLbl = new Label { ID = "m_cutLinesLbl", Text = "Cut lines", VerticalAlignment = VerticalAlignment.Center };
            m_cutLinesStepper = new CustomEtoNumericStepper { ID = "m_cutLinesStepper", DecimalPlaces = 2, Increment = 0.1, MinValue = 0.01, MaxValue = 20 };
            m_linesThicknessLbl = new Label { ID = "m_cutLinesThicknessLbl", Text = "Thickness", VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
            m_cutLinesColorPicker = new ColorPicker { ID = "m_cutLinesColorPicker" };
            m_linesColorLbl = new Label { ID = "m_cutLinesColorLbl", Text = "Color", VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
            m_drawnLinesLbl = new Label { ID = "m_drawnLinesLbl", Text = "Drawn lines", VerticalAlignment = VerticalAlignment.Center };
            m_drawnLinesStepper = new CustomEtoNumericStepper { ID = "m_drawnLinesStepper", DecimalPlaces = 2, Increment = 0.1, MinValue = 0.01, MaxValue = 20 };
            m_drawnLinesColorPicker = new ColorPicker { ID = "m_drawnLinesColorPicker" };

            m_saveBtn = new Button { ID = "m_saveBtn", Text = "Save" };

            m_txtBox.Content = new TableLayout
            {
                Spacing = new Size(4, 4),
                Rows =
                {
                    new TableLayout
                    {
                        Spacing = new Size(4, 4),
                        Rows =
                        {
                            new TableRow(m_tableSizeStepper, m_tableSizeLbl),
                            new TableRow(m_partNameStepper, m_partNameLbl),
                            new TableRow(m_scaleStepper, m_scaleLbl),
                            new TableRow(m_freeTxtWidthStepper, m_freeTxtWidthLbl)
                        }
                    },
                    new TableLayout
                    {
                        Spacing = new Size(4, 4),
                        Rows =
                        {
                            m_freeTxtAsLinesChk,
                            m_fontTxtArea,
                            TableLayout.Horizontal(null, m_fontBtn)
                        }
                    }
                }
            };

            m_pagingBox.Content = new TableLayout
            {
                Spacing = new Size(4, 4),
                Rows =
                {
                    TableLayout.Horizontal(4, m_pageMarginStepper, m_pageMarginLbl),
                    m_pagingComboBox
                }
            };

            m_linesBox.Content = new TableLayout
            {
                Spacing = new Size(4, 4),
                Padding = 4,
                Rows =
                {
                    m_useEntityColorsChk,
                    new TableLayout
                    {
                        Spacing = new Size(4, 4),
                        Rows =
                        {
                            new TableRow(null, m_linesThicknessLbl, m_linesColorLbl),
                            new TableRow(m_cutLinesLbl, m_cutLinesStepper, m_cutLinesColorPicker),
                            new TableRow(m_drawnLinesLbl, m_drawnLinesStepper, m_drawnLinesColorPicker)
                        }
                    },
                    null
                }
            };

            TableLayout rightColumn = new TableLayout
            {
                Spacing = new Size(4, 4),
                Rows = { m_pagingBox, m_linesBox }
            };

            Content = new TableLayout
            {
                Padding = 4,
                Spacing = new Size(4, 4),
                Rows =
                {
                    new TableLayout
                    {
                        Spacing = new Size(4, 4),
                        Rows =
                        {
                            new TableRow
                            {
                                Cells = { new TableCell(m_nameComboBox, true), m_deleteBtn, m_cloneBtn, m_addBtn }
                            }
                        }
                    },
                    new TableLayout
                    {
                        Spacing = new Size(4, 4),
                        Rows = { new TableRow(m_txtBox, rightColumn) }
                    },
                    TableLayout.Horizontal(4, null, m_saveBtn)
                }
            };
        }
    }
}
