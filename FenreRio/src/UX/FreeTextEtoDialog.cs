/*
 * Builds a modal dialog that collects a free text and its height, and keeps a list of recent texts
 * the user can reuse. The constructor reads the height and recent texts from the given persistent
 * settings, then builds the controls, sets the translated labels, loads values into the controls
 * and wires events, in that order, because each later step uses the controls InitializeComponent
 * creates. Selecting a recent entry enables copying it into the text area or deleting it. OK
 * rejects empty text, adds a new text to the recent list, and leaves the text and height in public
 * fields for the caller to read once the dialog has closed.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using System.Collections.Generic;
using IxdeTo;

namespace FenreRio.UX {

    public partial class FreeTextEtoDialog : PatternNodeEtoDialog {
        public string TextString = "";
        public double TextHeight = 1.0;

        /// <summary>
        /// This same list object becomes the list box's DataStore, so deletes and clears made here
        /// are what the list box shows after DataStore is reassigned.
        /// </summary>
        public List<string> RecentTexts;

        public const string HeightKey = "height";
        public const string RecentTextsKey = "rectexts";
        public const string DialogLocation = "loc";

        private TextArea m_textArea;
        private GroupBox m_recTextsGbx;
        private Button m_delBtn;
        private Button m_clearBtn;
        private Button m_addBtn;
        private ListBox m_recList;
        private Label m_heightLbl;
        private CustomEtoNumericStepper m_heightUpDown;
        private GroupBox m_newTextGbx;
        private Button m_cancelBtn;
        private Button m_okBtn;

        public FreeTextEtoDialog(Rhino.PersistentSettings settings) {
            // The settings calls fall back to a height of 1.0 and an empty array when the keys are
            // missing, and the array is copied into a new mutable List.
            TextHeight = settings.GetDouble(HeightKey, 1.0);
            RecentTexts = new List<string>(settings.GetStringList(RecentTextsKey, new List<string>().ToArray()));
            InitializeComponent();
            LocalizeForm();
            FillForm();
            MapEvents();
        }

        /// <summary>
        /// The height and width are used to size the recent-texts list box in InitializeComponent.
        /// </summary>
        private readonly int m_textBoxHeight = 100;
        private readonly int m_textBoxWidth = 150;
        private readonly int m_listWidth = 70;

        public override void SetDefaultButton() { DefaultButton = m_okBtn; }

        protected override void MapEvents() {
            m_okBtn.Click += OnOkClick;
            m_cancelBtn.Click += OnCancelClick;
            m_addBtn.Click += OnAddClick;
            m_delBtn.Click += OnDelClick;
            m_clearBtn.Click += OnClearClick;
            m_recList.SelectedIndexChanged += OnSelectionChanged;
        }

        /// <summary>
        /// Calling OnSelectionChanged with null arguments runs EnableDisableControls once, so the
        /// buttons start out matching an empty selection and the loaded list.
        /// </summary>
        protected override void FillForm() {
            m_textArea.Text = "";
            m_heightUpDown.Value = TextHeight;
            m_recList.DataStore = RecentTexts;
            OnSelectionChanged(null, null);
        }

        protected override void SafeOnShown() {
            BringToFront();
        }

        private void LocalizeForm() {
            Title = I18n.Tr("Create free text");
            m_heightLbl.Text = I18n.Tr("Height");
            m_cancelBtn.Text = I18n.Tr("Cancel");
            m_okBtn.Text = I18n.Tr("OK");
            m_delBtn.ToolTip = I18n.Tr("Delete selected text");
            m_clearBtn.ToolTip = I18n.Tr("Delete all texts");
            m_addBtn.ToolTip = I18n.Tr("Copy selected text");
        }

        private void OnAddClick(object sender, EventArgs e) {
            if(m_recList.SelectedValue != null) {
                m_textArea.Text = m_recList.SelectedValue.ToString();
            }
        }

        private void OnDelClick(object sender, EventArgs e) {
            if(m_recList.SelectedValue != null) {
                // A non-null SelectedValue means SelectedIndex points at a real entry, because
                // RecentTexts is the DataStore that index refers to.
                RecentTexts.RemoveAt(m_recList.SelectedIndex);
                m_recList.DataStore = RecentTexts;
            }
            EnableDisableControls();
        }

        private void OnClearClick(object sender, EventArgs e) {
            RecentTexts.Clear();
            m_recList.DataStore = RecentTexts;
            EnableDisableControls();
        }

        private void OnSelectionChanged(object sender, EventArgs e) {
            EnableDisableControls();
        }

        /// <summary>
        /// Add and delete need a selected row, since SelectedIndex is -1 when nothing is selected.
        /// Clear needs at least one entry, which is counted by copying the DataStore into a new
        /// list. For example, right after OnClearClick the count is 0, so clear turns off.
        /// </summary>
        private void EnableDisableControls() {
            if(m_recList.SelectedIndex < 0) {
                m_addBtn.Enabled = false;
                m_delBtn.Enabled = false;
            } else {
                m_addBtn.Enabled = true;
                m_delBtn.Enabled = true;
            }
            if(m_recList.DataStore == null) {
                m_clearBtn.Enabled = false;
            } else {
                int count = new List<object>((IEnumerable<object>)m_recList.DataStore).Count;
                m_clearBtn.Enabled = (count > 0);
            }
        }
        /// <summary>
        /// Only an exactly empty string is rejected, so text made only of whitespace is accepted. A
        /// text already in RecentTexts is not added a second time.
        /// </summary>
        private void OnOkClick(object sender, EventArgs e) {
            if(m_textArea.Text == "") {
                MessageBox.Show(I18n.Tr("Empty text"), I18n.Tr("The text cannot be empty: please provide a valid text."), MessageBoxType.Information);
                return;
            }

            TextString = m_textArea.Text;
            if (!RecentTexts.Contains(m_textArea.Text)) {
                RecentTexts.Add(m_textArea.Text);
            }
            TextHeight = m_heightUpDown.Value.ToDouble(double.NaN);
            DialogResult = DialogResult.Ok;
            Close();
        }
        /// <summary>
        /// The left group puts delete, clear, a stretching null cell and add above the list. The
        /// right group right-aligns the height label and stepper with a leading null cell, above
        /// the text area. Both groups sit in scaled cells so they share the width. The main row
        /// grows in height, and a null cell pushes Cancel and OK to the right.
        /// </summary>
        private void InitializeComponent() {
            MinimumSize = new Size(400, 300);
            Padding = EtoUtils.DialogPadding;

            // Create buttons and show them
            var blankBmp = UXUtils.GetEtoBitmap("ic_delete_24");
            m_delBtn = EtoUtils.CreateSquareButton(22);
            m_delBtn.Image = blankBmp;
            m_delBtn.ImagePosition = ButtonImagePosition.Overlay;

            blankBmp = UXUtils.GetEtoBitmap("ic_nodes-move-all-right_24");
            m_addBtn = EtoUtils.CreateSquareButton(22);
            m_addBtn.Image = blankBmp;
            m_addBtn.ImagePosition = ButtonImagePosition.Overlay;

            blankBmp = UXUtils.GetEtoBitmap("ic_processing_delete");
            m_clearBtn = EtoUtils.CreateSquareButton(22);
            m_clearBtn.Image = blankBmp;
            m_clearBtn.ImagePosition = ButtonImagePosition.Overlay;

            m_recList = new ListBox { Height = m_textBoxHeight, Width = m_textBoxWidth };

            var recTextGbLayout = new TableLayout {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = {
                    new TableLayout {
                        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                        Rows = { new TableRow{ Cells = {m_delBtn, m_clearBtn, null, m_addBtn } }, new TableRow()}
                    },
                    m_recList
                }
            };

            m_recTextsGbx = EtoUtils.CreateGroupBox(recTextGbLayout, I18n.Tr("Recent texts"));

            m_heightUpDown = EtoUtils.CreateNumericUpDown(2, 0.1);
            m_heightLbl = EtoUtils.CreateLabel();
            m_heightLbl.Text = "Height";
            m_textArea = new TextArea();

            var newTextLayout = new TableLayout {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = {
                    new TableRow{Cells = { null, m_heightLbl, m_heightUpDown } },
                    new TableRow(m_textArea)
                }
            };
            m_newTextGbx = EtoUtils.CreateGroupBox(newTextLayout, I18n.Tr("New free text"));

            var mainLayout = new TableLayout {
                Padding = EtoUtils.LayoutPadding,
                Rows = {
                    new TableRow {
                        Cells = { { new TableCell(m_recTextsGbx, true) }, { new TableCell(m_newTextGbx, true) } }
                    }
                }
            };

            m_okBtn = EtoUtils.CreateButton();
            m_cancelBtn = EtoUtils.CreateButton();
            var buttonLayout = new TableLayout {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = { new TableRow { Cells = { null, new TableCell(m_cancelBtn), new TableCell(m_okBtn) } } }
            };
            var content = new TableLayout {
                Rows = {
                    new TableRow { Cells = { mainLayout }, ScaleHeight = true },
                    buttonLayout
                }
            };

            Content = content;

        }

        /// <summary>
        /// TextString and TextHeight keep their earlier values, but any deletions already made to
        /// RecentTexts stay in place.
        /// </summary>
        private void OnCancelClick(object s, EventArgs e) {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

}
