/*
 * Collects the options for a layering report: export all material ways or only the current one,
 * portrait or landscape pages, and one way per page. The constructor builds the controls, seeds
 * defaults from the material way count, wires the handlers, then pushes that state into the
 * controls. Each handler updates one field and calls RefreshFormState, which writes to the
 * controls with m_inhibitEvents raised so the CheckedChanged events it triggers are ignored. The
 * public getters expose the choices, and OK or Cancel set DialogResult before closing.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;

namespace FenreRio.UX
{
    public class LayeringReportOptionsDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// When this is 1 or less, "Export all" is disabled and the default is to export the
        /// current way.
        /// </summary>
        int m_materialWaysCount;

        bool m_exportAll;
        public bool ExportAll { get { return m_exportAll; } }

        bool m_portrait;
        public bool Portrait { get { return m_portrait; } }

        bool m_oneWayPerPage;
        public bool OneWayPerPage { get { return m_oneWayPerPage; } }

        /// <summary>
        /// True only while RefreshFormState writes to the controls, so handlers don't re-enter it.
        /// </summary>
        bool m_inhibitEvents;

        GroupBox m_materialWaysGroupBox;
        GroupBox m_pagingGroupBox;
        RadioButton m_exportCurrentRadioBtn;
        RadioButton m_exportAllRadioBtn;
        CheckBox m_oneMaterialPerPageChk;
        RadioButton m_portraitRadioBtn;
        RadioButton m_landscapeRadioBtn;

        Button m_cancelBtn = new Button();
        Button m_okBtn = new Button();

        public LayeringReportOptionsDialog(int materialWaysCount)
        {
            // Controls must exist before MapEvents and RefreshFormState touch them, and the count
            // must be set before FillForm reads it.
            InitializeComponent();
            m_materialWaysCount = materialWaysCount;
            FillForm();   
            MapEvents();
            RefreshFormState();
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        protected override void FillForm()
        {
            // For example, a count of 3 gives true and a count of 1 gives false.
            m_exportAll = m_materialWaysCount > 1;
            m_portrait = true;
            m_oneWayPerPage = false;
        }

        protected void RefreshFormState()
        {
            m_inhibitEvents = true;

            m_exportAllRadioBtn.Enabled = m_materialWaysCount > 1;
            m_exportAllRadioBtn.Checked = m_exportAll;
            m_exportCurrentRadioBtn.Checked = !m_exportAll;

            // Only the enabled state changes here, so m_oneWayPerPage keeps its last value even
            // when the checkbox is disabled.
            m_oneMaterialPerPageChk.Enabled = m_exportAll;

            m_portraitRadioBtn.Checked = m_portrait;
            m_landscapeRadioBtn.Checked = !m_portrait;

            m_inhibitEvents = false;
        }

        /// <summary>
        /// Replaces the control texts with the strings returned by I18n.Tr.
        /// </summary>
        void LocalizeForm()
        {
            m_materialWaysGroupBox.Text = IxdeTo.I18n.Tr("Material ways");
            m_exportCurrentRadioBtn.Text = IxdeTo.I18n.Tr("Export current");
            m_exportAllRadioBtn.Text = IxdeTo.I18n.Tr("Export all");

            m_pagingGroupBox.Text = IxdeTo.I18n.Tr("Paging");
            m_oneMaterialPerPageChk.Text = IxdeTo.I18n.Tr("One material way per page");
            m_portraitRadioBtn.Text = IxdeTo.I18n.Tr("Portrait");
            m_landscapeRadioBtn.Text = IxdeTo.I18n.Tr("Landscape");

            m_cancelBtn.Text = IxdeTo.I18n.Tr("Cancel");
            m_okBtn.Text = IxdeTo.I18n.Tr("OK");
        }

        protected override void MapEvents()
        {
            m_exportCurrentRadioBtn.CheckedChanged += OnMaterialWaysOptionCheckedChange;
            m_exportAllRadioBtn.CheckedChanged += OnMaterialWaysOptionCheckedChange;

            m_oneMaterialPerPageChk.CheckedChanged += OnOnePerPageCheckedChange;

            m_portraitRadioBtn.CheckedChanged += OnOrientationCheckedChange;
            m_landscapeRadioBtn.CheckedChanged += OnOrientationCheckedChange;

            m_okBtn.Click += (s, e) => { DialogResult = DialogResult.Ok; Close(); };
            m_cancelBtn.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        }

        private void OnMaterialWaysOptionCheckedChange(object sender, EventArgs e)
        {
            if (m_inhibitEvents) return;
            // The result is true when "Export all" became checked or "Export current" became
            // unchecked. Either event from one click gives the same answer.
            bool exportAll = (sender == m_exportAllRadioBtn && m_exportAllRadioBtn.Checked);
            bool exportCurrent = (sender == m_exportCurrentRadioBtn && !m_exportCurrentRadioBtn.Checked);
            m_exportAll = exportAll || exportCurrent;
            RefreshFormState();
        }

        private void OnOnePerPageCheckedChange(object sender, EventArgs e)
        {
            if (m_inhibitEvents) return;
            // Checked is a nullable bool, and null counts as false.
            m_oneWayPerPage = m_oneMaterialPerPageChk.Checked.GetValueOrDefault();
            RefreshFormState();
        }

        private void OnOrientationCheckedChange(object sender, EventArgs e)
        {
            if (m_inhibitEvents) return;
            // Same pairing as the material ways handler: true when portrait became checked or
            // landscape became unchecked.
            bool portrait = (sender == m_portraitRadioBtn && m_portraitRadioBtn.Checked);
            bool landscape = (sender == m_landscapeRadioBtn && !m_landscapeRadioBtn.Checked);
            m_portrait = portrait || landscape;
            RefreshFormState();
        }  
        
        /// <summary>
        /// Each second radio button is built with the first as its peer, so each pair acts as one
        /// exclusive group. The leading null cell in the button row pushes Cancel and OK to the
        /// right.
        /// </summary>
        private void InitializeComponent()
        {
            Title = "Layering Report Options";
            MinimumSize = new Size(200, 100);
            Padding = EtoUtils.DialogPadding;

            m_materialWaysGroupBox = new GroupBox 
            { 
                Text = "Material ways", 
                Padding = EtoUtils.DialogPadding
            };      
            m_exportCurrentRadioBtn = new RadioButton { Text = "Export current" };
            m_exportAllRadioBtn = new RadioButton(m_exportCurrentRadioBtn) 
            {
                Text = "Export all" 
            };           
            m_materialWaysGroupBox.Content = new StackLayout
            {
                Spacing = EtoUtils.ControlSpacing,
                Orientation = Orientation.Horizontal,
                Items = { m_exportCurrentRadioBtn, m_exportAllRadioBtn }
            };

            m_pagingGroupBox = new GroupBox
            {
                Text = "Paging",
                Padding = EtoUtils.LayoutPadding
            };
            m_oneMaterialPerPageChk = new CheckBox { Text = "One material way per page" };
            m_portraitRadioBtn = new RadioButton { Text = "Portrait" };
            m_landscapeRadioBtn = new RadioButton(m_portraitRadioBtn) { Text = "Landscape" };             
            m_pagingGroupBox.Content = new StackLayout
            {
                Spacing = EtoUtils.ControlSpacing,
                Orientation = Orientation.Vertical,
                Items =
                {
                    m_oneMaterialPerPageChk,
                    new StackLayout
                    {
                        Spacing = EtoUtils.ControlSpacing,
                        Orientation = Orientation.Horizontal,
                        Items =
                        {
                            m_portraitRadioBtn,
                            m_landscapeRadioBtn
                        }
                    }
                }
            };

            m_cancelBtn = new Button { Text = "Cancel" };
            m_okBtn = new Button { Text = "OK" };
            Content = new TableLayout
            {
                Padding = EtoUtils.LayoutPadding,
                Rows =
                {
                    m_materialWaysGroupBox,
                    m_pagingGroupBox,
                    new TableLayout
                    {
                        Padding = EtoUtils.LayoutPadding,
                        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                        Rows =
                        {
                            new TableRow(null, m_cancelBtn, m_okBtn)
                        }
                    }
                }
            };
        }
    }
}
