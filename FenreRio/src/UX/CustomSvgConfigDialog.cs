/*
 * Provides an Eto dialog for editing the SVG export configurations that ExportConfManager stores.
 * The constructor builds the controls, fills a name drop-down with the saved SvgConfig names,
 * localizes the texts, wires the events and sets the icons, then preselects the requested name.
 * Choosing a name loads that config into the checkboxes, steppers and color buttons. WriteToConfig
 * copies the controls back into a config. The add, duplicate and delete buttons change the stored
 * configs and keep the drop-down items in step. Each color button holds its color in its own
 * background, and that background is the value that gets saved.
 */
using IxdeTo.PostProcess;
using System;
using System.Collections.Generic;
using static IxdeTo.PostProcess.ExportConfManager;

using Eto.Drawing;
using Eto.Forms;
using Rhino.UI.Controls;
using IxdeTo;
using Rhino.UI;

namespace FenreRio.UX
{
    public class CustomSvgConfigDialog : CustomConfigBaseEto
    {
        #region Controls

        //general config
        DropDown m_nameDropDown;
        Button m_deleteBtn;
        Button m_duplicateBtn;
        Button m_addBtn;
        GroupBox m_generalBox;
        CheckBox m_exportLinesChk;
        CheckBox m_exportMarkersChk;
        CheckBox m_useEntityColorChk;
        CustomEtoNumericStepper m_lineThicknessStepper;
        Label m_lineThicknessLbl;

        //free text
        GroupBox m_freeTextBox;
        CheckBox m_exportFreeTxtAsLinesChk;
        CustomEtoNumericStepper m_freeTxtLineThicknessStepper;
        Label m_freeTxtLineThicknessLbl;

        //color
        GroupBox m_colorsBox;
        Button m_linesColorBtn;
        Label m_linesColorLbl;
        Button m_stabsColorBtn;
        Label m_stabsColorLbl;
        Button m_markersColorBtn;
        Label m_markersColorLbl;


        Button m_saveBtn;

        /// <summary>
        /// One color dialog is shared by all three color buttons, and the constructor enables alpha
        /// on it so transparency can be chosen and kept.
        /// </summary>
        ColorDialog m_colorDialog = new ColorDialog();

        public CustomSvgConfigDialog(string selectedConfigName)
        {
            // InitializeComponent must run first because every later step uses its fields.
            // MapEvents comes after FillForm, so filling the drop-down does not trigger
            // ReadConfig.
            InitializeComponent();
            FillForm();
            LocalizeForm();
            MapEvents();
            SetUpIcons();

            m_colorDialog.AllowAlpha = true;

            // A name is selected only if it matches an existing item; otherwise the selection
            // FillForm left stays. Since events are already mapped, a real selection change loads
            // that config.
            if (!string.IsNullOrEmpty(selectedConfigName))
            {
                for (int i = 0; i < m_nameDropDown.Items.Count; i++)
                {
                    if (m_nameDropDown.Items[i].Key == selectedConfigName)
                    {
                        m_nameDropDown.SelectedKey = m_nameDropDown.Items[i].Key;
                        break;
                    }
                }
            }

            // With nothing selected, the default new name is checked instead, so the delete
            // button's state is still decided.
            DeleteButtonEnabled<SvgConfig>(m_deleteBtn, (m_nameDropDown.SelectedKey ?? ExportConfig.DefaultNewName).Trim());
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_saveBtn;
        }

        protected override void FillForm()
        {
            m_nameDropDown.FormatItem += DrawConfigItem<SvgConfig>;
            // This key is set before any items exist, and the controls are then filled from a
            // fresh SvgConfig, so they start with default values rather than a stored config.
            m_nameDropDown.SelectedKey = ExportConfig.DefaultNewName;

            foreach (var item in ExportConfManager.GetConfigs<SvgConfig>())
            {
                m_nameDropDown.Items.Add(new ListItem() { Key = item.Name, Text = item.Name });

            }

            PopulateComponentsFromConfig(new SvgConfig());
        }

        #endregion

        #region Utility

        private void SetUpIcons()
        {
            m_deleteBtn.Image = Icons.ic_delete_24.ToEto();
            m_duplicateBtn.Image = Icons.ic_panel_clone.ToEto();
            m_addBtn.Image = Icons.ic_add_24.ToEto();
        }

        protected void LocalizeForm()
        {
            Title = I18n.Tr("SVG export configuration");

            m_exportLinesChk.Text = I18n.Tr("Export lines");
            m_exportMarkersChk.Text = I18n.Tr("Export marker");
            m_useEntityColorChk.Text = I18n.Tr("Use entity color");

            // The unit suffix is added outside the translated text, so it reads the same in every
            // language.
            m_lineThicknessLbl.Text = I18n.Tr("Lines thickness") + " (mm)";

            m_linesColorLbl.Text = I18n.Tr("Lines color");
            m_markersColorLbl.Text = I18n.Tr("Marker color");
            m_stabsColorLbl.Text = I18n.Tr("Stab color");


            m_saveBtn.Text = I18n.Tr("Save");

        }

        private void ChooseColor(object sender, EventArgs e)
        {
            var b = (sender as Button);
            // The dialog starts from the button's current color, and on cancel the button keeps
            // it. Only the three color buttons are wired here, so the sender is always a Button.
            m_colorDialog.Color = b.BackgroundColor;
            if (m_colorDialog.ShowDialog(this) == DialogResult.Ok)
            {
                b.BackgroundColor = m_colorDialog.Color;
            }
        }

        #endregion

        #region Events behaviors

        /// <summary>
        /// Read the selected config and populate the components accordingly
        /// </summary>
        private void ReadConfig(object sender, EventArgs e)
        {
            // With no selection the controls are left as they are.
            if(m_nameDropDown.SelectedKey == null) 
                return;

            string configName = m_nameDropDown.SelectedKey.Trim();

            // Names are compared after trimming, exactly and case-sensitively, to match the
            // trimmed keys used elsewhere.
            SvgConfig config = GetConfigs<SvgConfig>().Find(x => x.Name == configName) as SvgConfig;

            PopulateComponentsFromConfig(config);

            DeleteButtonEnabled<SvgConfig>(m_deleteBtn, configName);
        }

        private void PopulateComponentsFromConfig(SvgConfig config)
        {
            m_exportLinesChk.Checked = config.ExportLines;
            m_exportMarkersChk.Checked = config.ExportMarkers;
            m_useEntityColorChk.Checked = config.UseEntityColors;
            m_exportFreeTxtAsLinesChk.Checked = config.FreeTextsAsLines;

            m_lineThicknessStepper.Value = config.LineWidth;

            m_linesColorBtn.BackgroundColor = config.LineColor.ToEto();
            m_markersColorBtn.BackgroundColor = config.MarkerColor.ToEto();
            m_stabsColorBtn.BackgroundColor = config.StabColor.ToEto();

            m_freeTxtLineThicknessStepper.Value = config.FreeTextLineWidth;
            // This sets the enabled state directly because assigning an unchanged Checked value
            // raises no CheckedChanged event.
            m_freeTxtLineThicknessStepper.Enabled = m_exportFreeTxtAsLinesChk.Checked.GetValueOrDefault();
        }

        /// <summary>
        /// Every value is copied, including the free text thickness even when its stepper is
        /// disabled. Stepper doubles are narrowed to float, and an indeterminate (null) checkbox
        /// state becomes false.
        /// </summary>
        protected override void WriteToConfig(ExportConfig c)
        {
            (c as SvgConfig).LineWidth = (float)m_lineThicknessStepper.Value;
            (c as SvgConfig).LineColor = m_linesColorBtn.BackgroundColor.ToSystemDrawing();
            (c as SvgConfig).MarkerColor = m_markersColorBtn.BackgroundColor.ToSystemDrawing();
            (c as SvgConfig).StabColor = m_stabsColorBtn.BackgroundColor.ToSystemDrawing();

            (c as SvgConfig).FreeTextLineWidth = (float)m_freeTxtLineThicknessStepper.Value;

            //booleans
            (c as SvgConfig).ExportLines = m_exportLinesChk.Checked.GetValueOrDefault();
            (c as SvgConfig).ExportMarkers = m_exportMarkersChk.Checked.GetValueOrDefault();
            (c as SvgConfig).UseEntityColors = m_useEntityColorChk.Checked.GetValueOrDefault();
            (c as SvgConfig).FreeTextsAsLines = m_exportFreeTxtAsLinesChk.Checked.GetValueOrDefault();

        }

        protected override void MapEvents()
        {
            //config panel
            m_nameDropDown.SelectedIndexChanged += new EventHandler<EventArgs>(ReadConfig);
            m_deleteBtn.Click += OnDeleteConfigClick;
            // Duplicate and add share one handler, which tells them apart by the sender.
            m_duplicateBtn.Click += OnAddConfigClick;
            m_addBtn.Click += OnAddConfigClick;

            // Saves under the currently selected name; with none selected, a new name is asked for.
            m_saveBtn.Click += (s, e) => SaveAndClose<SvgConfig>(m_nameDropDown.SelectedKey?.Trim());

            m_linesColorBtn.Click += ChooseColor;
            m_markersColorBtn.Click += ChooseColor;
            m_stabsColorBtn.Click += ChooseColor;


            // Keeps the free text thickness editable only while free text is exported as lines.
            m_exportFreeTxtAsLinesChk.CheckedChanged += (snd, e) =>
            {
                m_freeTxtLineThicknessStepper.Enabled = m_exportFreeTxtAsLinesChk.Checked.GetValueOrDefault(); 
            };
        }

        /// <summary>
        /// Create or clone the config
        /// </summary>
        private void OnAddConfigClick(object sender, EventArgs e)
        {
            ExportConfig newConfig = null;
            // Duplicate passes the selected name, while add passes an empty string. A null result
            // leaves the drop-down unchanged.
            if (sender == m_duplicateBtn)
            {
                newConfig = AddOrCloneConfig<SvgConfig>(m_nameDropDown.SelectedKey?.Trim());
            }
            else
            {
                newConfig = AddOrCloneConfig<SvgConfig>("");
            }

            if (newConfig == null)
                return;

            // The new config is added by its name and then selected, and the selection change
            // loads it through ReadConfig.
            m_nameDropDown.Items.Add(newConfig.Name);
            m_nameDropDown.SelectedKey = newConfig.Name;

        }

        private void OnDeleteConfigClick(object sender, EventArgs e)
        {
            string selectedConfigName = m_nameDropDown.SelectedKey?.Trim();

            bool deleted = DeleteConfig<SvgConfig>(selectedConfigName);

            if (deleted)
            {
                // Removes only the first item whose key matches the deleted name.
                for (int i = 0; i < m_nameDropDown.Items.Count; i++)
                {
                    if (m_nameDropDown.Items[i].Key == selectedConfigName)
                    {
                        m_nameDropDown.Items.Remove(m_nameDropDown.Items[i]);
                        break;
                    }
                }

                // Moves the selection to the first remaining item, which reloads the controls.
                m_nameDropDown.SelectedIndex = 0;
            }
        }

        #endregion

        #region Rhino.UI Component generation

            #region Boilerplate code generated by Visual Studio-like designer in Rhino
            /// <summary>
            /// Builds the controls and nests the layouts: a name row with three 26-pixel square
            /// buttons, then the general, free text and colors groups, and finally Save, pushed
            /// right by a null cell. Both steppers allow two decimals with a minimum of 0.01,
            /// stepping by 0.25 for lines and by 0.1 for free text. Label texts set here are later
            /// replaced by LocalizeForm where it covers them.
            /// </summary>
            private void InitializeComponent()
            {
                m_nameDropDown = new DropDown
                {
                    ID = nameof(m_nameDropDown),
                };

                m_deleteBtn = EtoUtils.CreateSquareButton(26, nameof(m_deleteBtn));
                m_duplicateBtn = EtoUtils.CreateSquareButton(26, nameof(m_duplicateBtn));
                m_addBtn = EtoUtils.CreateSquareButton(26, nameof(m_addBtn));

                m_generalBox = new GroupBox
                {
                    ID = nameof(m_generalBox),
                    Text = "General",
                };

                m_exportLinesChk = new CheckBox
                {
                    ID = nameof(m_exportLinesChk), Text = "Export lines"
                };

                m_exportMarkersChk = new CheckBox
                {
                    ID = nameof(m_exportMarkersChk),
                    Text = "Export markers",
                };

                m_useEntityColorChk = new CheckBox
                {
                    ID = nameof(m_useEntityColorChk),
                    Text = "Use entity color",
                };

                m_lineThicknessStepper = new CustomEtoNumericStepper
                {
                    ID = nameof(m_lineThicknessStepper),
                    DecimalPlaces = 2, 
                    Increment = 0.25,
                    MinValue = 0.01,
                };

                m_lineThicknessLbl = new Label
                {
                    ID = nameof(m_lineThicknessLbl), Text = "Line thickness (mm)"
                };

                m_freeTextBox = new GroupBox
                {
                    ID = nameof(m_freeTextBox), Text = "Free Text", 
                };

                m_exportFreeTxtAsLinesChk = new CheckBox
                {
                    ID = nameof(m_exportFreeTxtAsLinesChk),
                    Text = "Export free text as lines",
                };

                m_freeTxtLineThicknessStepper = new CustomEtoNumericStepper
                {
                    ID = nameof(m_freeTxtLineThicknessStepper),
                    DecimalPlaces = 2,
                    Increment = 0.1,
                    MinValue = 0.01,
                };

                m_freeTxtLineThicknessLbl = new Label
                {
                    ID = nameof(m_freeTxtLineThicknessLbl),
                    Text = "Free text thickness",
                };


                m_colorsBox = new GroupBox
                {
                    ID = nameof(m_colorsBox),
                    Text = "Colors",
                };

                m_linesColorBtn = new Button { ID = nameof(m_linesColorBtn) };
                m_linesColorLbl = new Label { ID = nameof(m_linesColorLbl), Text = "Lines color" };
                m_stabsColorBtn = new Button { ID = "m_stabColorBtn" };
                m_stabsColorLbl = new Label { ID = "m_stabColorLbl", Text = "Stabs color" };
                m_markersColorBtn = new Button { ID = "m_markerColorBtn" };
                m_markersColorLbl = new Label { ID = "m_markerColorLbl", Text = "Markers color" };

                m_saveBtn = new Button
                {
                    ID = nameof(m_saveBtn), Text = "Save"
                };


                m_generalBox.Content =
                new TableLayout
                {
                    Padding = EtoUtils.LayoutPadding,
                    Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),                   
                    Rows =
                    {
                        new TableLayout
                        {
                            Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                            Rows =
                            {
                                new TableRow
                                {
                                    Cells = { m_exportLinesChk, m_useEntityColorChk}
                                },
                                new TableRow
                                {
                                    Cells = { m_exportMarkersChk, null }
                                }
                            }
                        },
                        TableLayout.Horizontal(EtoUtils.ControlSpacing,
                                                    new TableCell(m_lineThicknessLbl, true),
                                                    m_lineThicknessStepper
                                                    ),
                    }
                };

                m_freeTextBox.Content =
                new TableLayout
                {
                    Padding = EtoUtils.LayoutPadding,
                    Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                    Rows =
                    {
                        new TableRow
                        {
                            Cells = { m_exportFreeTxtAsLinesChk}
                        },
                        TableLayout.Horizontal(EtoUtils.ControlSpacing,
                                                    new TableCell(m_freeTxtLineThicknessLbl, true),
                                                    m_freeTxtLineThicknessStepper
                                                    ),
                    }
                };

                m_colorsBox.Content =
                new TableLayout
                {
                    Padding = EtoUtils.LayoutPadding,
                    Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                    Rows =
                    {
                        new TableRow
                        {   Cells = { m_linesColorLbl, m_linesColorBtn }
                        },
                        new TableRow
                        {   Cells = { m_stabsColorLbl, m_stabsColorBtn }
                        },
                        new TableRow
                        {   Cells = { m_markersColorLbl, m_markersColorBtn }
                        }
                    }
                };


                Content =
                    new TableLayout
                    {
                        Padding = EtoUtils.DialogPadding,
                        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                        Rows =
                        {
                            TableLayout.Horizontal(EtoUtils.ControlSpacing,
                                                    new TableCell(m_nameDropDown, true),
                                                    m_deleteBtn,
                                                    m_duplicateBtn,
                                                    m_addBtn
                                                    ),
                            m_generalBox,
                            m_freeTextBox,
                            m_colorsBox,
                            TableLayout.Horizontal(EtoUtils.ControlSpacing,
                                                    null,
                                                    m_saveBtn
                                                    ),

                        }
                    };


            }

            #endregion
        #endregion
    }
}
