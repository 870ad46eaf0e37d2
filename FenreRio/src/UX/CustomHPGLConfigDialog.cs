/*
 * Edits named HPGL export configurations in an Eto dialog. A drop-down lists the saved names, and
 * choosing one copies that config's fields into checkboxes, a line-thickness stepper and three
 * color buttons. Add, duplicate, delete and save go through generic base-class helpers; the local
 * handlers only keep the drop-down items and selection in step with them. Each color button stores
 * its chosen color in BackgroundColor, which WriteToConfig later reads back into the config.
 */
using Eto.Forms;
using IxdeTo;
using IxdeTo.PostProcess;
using static IxdeTo.PostProcess.ExportConfManager;
using Rhino;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace FenreRio.UX
{
    public class CustomHPGLConfigDialog : CustomConfigBaseEto
    {
        private DropDown m_nameDropDown;

        private Button m_deleteBtn;
        private Button m_duplicateBtn;
        private Button m_addBtn;
        private GroupBox m_optionsBox;

        private CheckBox m_exportLinesChk;
        private CheckBox m_exportMarkersChk;
        private CheckBox m_oneFilePerSizeChk;
        private CheckBox m_useEntityColorChk;

        private CustomEtoNumericStepper m_lineThicknessStepper;
        private Label m_lineThicknessLbl;


        private Button m_lineColorBtn;
        private Label m_lineColorLbl;

        private Button m_markerColorBtn;
        private Label m_markerColorLbl;

        private Button m_stabColorBtn;
        private Label m_stabColorLbl;

        private Button m_saveBtn;

        /// <summary>
        /// One dialog instance is shared by all three color buttons and reseeded on each click;
        /// alpha is enabled in the constructor.
        /// </summary>
        private ColorDialog m_colorDialog = new ColorDialog();

        public CustomHPGLConfigDialog(string selectedConfigName)
        {
            // InitializeComponent must run first because every later step uses the controls it
            // creates. MapEvents runs after FillForm, so filling the list and setting the default
            // key do not reach ReadConfig.
            InitializeComponent();
            FillForm();
            LocalizeForm();
            MapEvents();
            SetupIcons();
            m_colorDialog.AllowAlpha = true;

            if (!string.IsNullOrEmpty(selectedConfigName))
            {
                for (int i = 0; i < m_nameDropDown.Items.Count; i++)
                {
                    if (m_nameDropDown.Items[i].Key == selectedConfigName)
                    {
                        // MapEvents has already run, so changing SelectedKey here loads the
                        // matching config through ReadConfig.
                        m_nameDropDown.SelectedKey = m_nameDropDown.Items[i].Key;
                        break;
                    }
                }
            }

            // Runs after the preselection loop so the delete button reflects the config actually
            // shown. If no name matched, the key stays at ExportConfig.DefaultNewName set in
            // FillForm, or is null when that key is not in the list.
            DeleteButtonEnabled<HPGLConfig>(m_deleteBtn, m_nameDropDown.SelectedKey?.Trim());
        }


        protected override void FillForm()
        {
            m_nameDropDown.FormatItem += DrawConfigItem<HPGLConfig>;
            m_nameDropDown.SelectedKey = ExportConfig.DefaultNewName;

            foreach (ExportConfig item in ExportConfManager.GetConfigs<HPGLConfig>())
            {
                m_nameDropDown.Items.Add(item.Name);
            }
            // No saved config is loaded yet, so the controls start from a fresh HPGLConfig's
            // default values.
            PopulateComponentsFromConfig(new HPGLConfig());
        }

        private void SetupIcons()
        {
            m_deleteBtn.Image = Icons.ic_delete_24.ToEto();
            m_duplicateBtn.Image = Icons.ic_panel_clone.ToEto();
            m_addBtn.Image = Icons.ic_add_24.ToEto();
        }

        protected void LocalizeForm()
        {
            Title = I18n.Tr("HPGL export configuration");
            m_exportLinesChk.Text = I18n.Tr("Export lines");
            m_exportMarkersChk.Text = I18n.Tr("Export marker");
            m_useEntityColorChk.Text = I18n.Tr("Use entity color");
            m_oneFilePerSizeChk.Text = I18n.Tr("Use one file per size");

            m_lineThicknessLbl.Text = I18n.Tr("Lines thickness") + " (mm)";
            m_lineColorLbl.Text = I18n.Tr("Lines color");
            m_markerColorLbl.Text = I18n.Tr("Marker color");
            m_stabColorLbl.Text = I18n.Tr("Stab color");

            m_saveBtn.Text = I18n.Tr("Save");
        }

        void ChooseColor(object sender, EventArgs e)
        {
            // Shared handler for the three color buttons; the sender is the clicked button, and
            // its background is both the dialog's starting color and where the result goes. Cancel
            // leaves the color unchanged.
            Button button = sender as Button;

            m_colorDialog.Color = button.BackgroundColor;
            if (m_colorDialog.ShowDialog(this) == DialogResult.Ok)
            {
                button.BackgroundColor = m_colorDialog.Color;
            }
        }

        void ReadConfig(object sender, EventArgs e)
        {
            // SelectedKey is null when nothing is selected; the controls keep their current values
            // then.
            if (m_nameDropDown.SelectedKey == null)
            {
                return;
            }

            // Stored names are compared with the trimmed selected key.
            HPGLConfig conf = ExportConfManager.GetConfigs<HPGLConfig>().Find(x => x.Name == m_nameDropDown.SelectedKey.Trim()) as HPGLConfig;
            PopulateComponentsFromConfig(conf);
            DeleteButtonEnabled<HPGLConfig>(m_deleteBtn, m_nameDropDown.SelectedKey.Trim());
        }

        void PopulateComponentsFromConfig(HPGLConfig config)
        {

            // Sets every control from the config; WriteToConfig performs the reverse mapping.
            m_exportLinesChk.Checked = config.ExportLines;
            m_exportMarkersChk.Checked = config.ExportMarkers;
            m_useEntityColorChk.Checked = config.UseEntityColors;
            m_oneFilePerSizeChk.Checked = config.UseOneFilePerSize;
            m_lineThicknessStepper.Value = config.LineWidth;
            m_lineColorBtn.BackgroundColor = config.LineColor.ToEto();
            m_markerColorBtn.BackgroundColor = config.MarkerColor.ToEto();
            m_stabColorBtn.BackgroundColor = config.StabColor.ToEto();
        }

        protected override void WriteToConfig(ExportConfig c)
        {
            (c as HPGLConfig).LineWidth = (float)m_lineThicknessStepper.Value;
            (c as HPGLConfig).LineColor = m_lineColorBtn.BackgroundColor.ToSystemDrawing();
            (c as HPGLConfig).MarkerColor = m_markerColorBtn.BackgroundColor.ToSystemDrawing();
            (c as HPGLConfig).StabColor = m_stabColorBtn.BackgroundColor.ToSystemDrawing();
            (c as HPGLConfig).ExportLines = m_exportLinesChk.Checked.GetValueOrDefault();
            (c as HPGLConfig).ExportMarkers = m_exportMarkersChk.Checked.GetValueOrDefault();
            (c as HPGLConfig).UseEntityColors = m_useEntityColorChk.Checked.GetValueOrDefault();
            (c as HPGLConfig).UseOneFilePerSize = m_oneFilePerSizeChk.Checked.GetValueOrDefault();
        }

        protected override void MapEvents()
        {
            m_nameDropDown.SelectedIndexChanged += ReadConfig;
            m_deleteBtn.Click += OnDeleteConfigClick;
            // Duplicate and add share one handler, which tells them apart by the sender.
            m_duplicateBtn.Click += OnAddConfigClick;
            m_addBtn.Click += OnAddConfigClick;
            m_saveBtn.Click += (s, e) => SaveAndClose<HPGLConfig>(m_nameDropDown.SelectedKey?.Trim());

            m_lineColorBtn.Click += ChooseColor;
            m_markerColorBtn.Click += ChooseColor;
            m_stabColorBtn.Click += ChooseColor;
        }

        void OnAddConfigClick(object sender, EventArgs e)
        {
            ExportConfig conf = null;
            // Duplicate clones the currently selected config, while add passes an empty string to
            // the helper. A null result means nothing was created, so the drop-down is left
            // untouched.
            if (sender == m_duplicateBtn)
            {
                conf = AddOrCloneConfig<HPGLConfig>(m_nameDropDown.SelectedKey?.Trim());
            }
            else
            {
                conf = AddOrCloneConfig<HPGLConfig>("");
            }

            if (conf == null)
            {
                return;
            }

            // The new name is appended and then selected, which loads it into the controls through
            // ReadConfig.
            m_nameDropDown.Items.Add(conf.Name);
            m_nameDropDown.SelectedKey = conf.Name;

        }

        void OnDeleteConfigClick(object sender, EventArgs e)
        {
            string key = m_nameDropDown.SelectedKey;
            // The list changes only when the helper reports a successful delete. Only the first
            // item whose key matches is removed.
            if (DeleteConfig<HPGLConfig>(key))
            {

                for (int i = 0; i < m_nameDropDown.Items.Count; i++)
                {
                    if (m_nameDropDown.Items[i].Key == key)
                    {
                        m_nameDropDown.Items.Remove(m_nameDropDown.Items[i]);
                        break;
                    }
                }
                // Selecting the first remaining entry loads that config into the controls.
                m_nameDropDown.SelectedIndex = 0;
            }
        }

        public override void SetDefaultButton()
        {
        }

        #region Initialize component
        /// <summary>
        /// Texts set here are placeholders; LocalizeForm overwrites them with translated strings.
        /// </summary>
        public void InitializeComponent()
        {

            m_nameDropDown = new DropDown()
            {
                ID = "m_nameDropDown",
            };

            m_deleteBtn = EtoUtils.CreateSquareButton(26, "m_deleteBtn");
            m_duplicateBtn = EtoUtils.CreateSquareButton(26, "m_duplicateBtn");
            m_addBtn = EtoUtils.CreateSquareButton(26, "m_addBtn");

            m_optionsBox = new GroupBox() { ID = "m_optionsBox" };

            m_exportLinesChk = new CheckBox()
            {
                ID = "m_exportLinesChk",
                Text = "Export lines"
            };

            m_exportMarkersChk = new CheckBox()
            {
                ID = "m_exportMarkersChk",
                Text = "Export markers"
            };

            m_oneFilePerSizeChk = new CheckBox()
            {
                ID = "m_oneFilePerSizeChk",
                Text = "Use onne file per size"
            };

            m_useEntityColorChk = new CheckBox()
            {
                ID = "m_useEntityColorChk",
                Text = "Use entity color"
            };

            m_lineThicknessStepper = new CustomEtoNumericStepper()
            {
                ID = "m_lineThicknessStepper",
                Increment = 0.25,
                DecimalPlaces = 2,
                MinValue = 0.01
            };

            m_lineThicknessLbl = new Label()
            {
                ID = "m_lineThicknessLabel",
                Text = "Line thickness (mm)"
            };

            m_lineColorBtn = new Button() { ID = "m_lineColorBtn" };
            m_lineColorLbl = new Label()
            {
                ID = "m_lineColorLabel",
                Text = "Lines color"
            };

            m_markerColorBtn = new Button() { ID = "m_markerColorBtn" };
            m_markerColorLbl = new Label()
            {
                ID = "m_markerColorLabel",
                Text = "Markers color"
            };

            m_stabColorBtn = new Button() { ID = "m_stabColorBtn" };
            m_stabColorLbl = new Label()
            {
                ID = "m_stabColorLabel",
                Text = "Stab color"
            };

            m_saveBtn = new Button()
            {
                Text = "Save"
            };

            m_optionsBox.Content = new TableLayout()
            {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow( m_exportLinesChk, m_oneFilePerSizeChk),
                    new TableRow( m_exportMarkersChk ,m_useEntityColorChk),
                    new TableRow( m_lineThicknessStepper, m_lineThicknessLbl),

                    new TableRow( m_lineColorBtn, m_lineColorLbl),
                    new TableRow( m_markerColorBtn, m_markerColorLbl),
                    new TableRow( m_stabColorBtn, m_stabColorLbl),
                }
            };

            this.Content = new TableLayout()
            {
                Padding = EtoUtils.DialogPadding,
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    TableLayout.Horizontal(EtoUtils.ControlSpacing, new TableCell(m_nameDropDown, true), m_deleteBtn, m_duplicateBtn, m_addBtn),
                    m_optionsBox,
                    TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_saveBtn)
                }

            };
        }
        #endregion
    }
}
