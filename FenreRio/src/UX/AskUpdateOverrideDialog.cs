/*
 * Shows a Yes/No/Cancel dialog that lists centers whose group carries an override and asks whether
 * to update those overrides when the sample size changes. The caller builds one
 * CenterWithGroupOverrideItem per center and passes in the list. The grid binds to that same list,
 * so ticking a checkbox changes the caller's own items, and Checked can be read together with
 * DialogResult after the dialog closes. Each item's two override columns are computed on every
 * read from the document's GradeProcessor. The constructor's call order matters because the table,
 * texts and events all attach to controls created first.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Geometry;
using System.Collections.Generic;
using System.ComponentModel;

namespace FenreRio.UX
{
    public class AskUpdateOverrideDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// Grid row model; each setter raises PropertyChanged with its own property name, so a
        /// bound cell refreshes when code assigns a value.
        /// </summary>
        public class CenterWithGroupOverrideItem : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Taken from the document once at construction; both override getters look centers up
            /// in it.
            /// </summary>
            private GradeProcessor m_processor;

            private bool m_isChecked;
            public bool Checked { get { return m_isChecked; } set { m_isChecked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Checked))); } }

            private string m_centerName;
            public string CenterName { get { return m_centerName; } set { m_centerName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CenterName))); } }

            private string m_groupName;
            public string GroupName { get { return m_groupName; } set { m_groupName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GroupName))); } }

            private string m_mappedSizeName;
            public string MappedSizeName { get { return m_mappedSizeName; } set { m_mappedSizeName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MappedSizeName))); } }

            /// <summary>
            /// Looks the center up by CenterName on every read and shows the X of its sample size
            /// dimension with two decimals, so 12.3 becomes "12.30". It returns empty when there is
            /// no processor, no center of that name, or a center that is not an override. No
            /// PropertyChanged is raised for it, so the cell only reflects a later change when the
            /// row is redrawn.
            /// </summary>
            public string CurrentWidthOverride
            {
                get
                {
                    if (m_processor == null)
                        return string.Empty;
                    var center = m_processor.Centers.Find(c => c.Name == CenterName);
                    if (center != null && center.IsOverride)
                    {
                        return center.SampleSizeDimension.X.ToString("F2");
                    }
                    return string.Empty;
                }
            }

            /// <summary>
            /// Same lookup as CurrentWidthOverride, but it reads the Y component.
            /// </summary>
            public string CurrentLengthOverride
            {
                get
                {
                    if (m_processor == null)
                        return string.Empty;
                    var center = m_processor.Centers.Find(c => c.Name == CenterName);
                    if (center != null && center.IsOverride)
                    {
                        return center.SampleSizeDimension.Y.ToString("F2");
                    }
                    return string.Empty;
                }
            }

            /// <summary>
            /// isChecked defaults to true, so rows start ticked unless the caller passes false;
            /// fields are set directly, so no PropertyChanged fires here.
            /// </summary>
            public CenterWithGroupOverrideItem(RhinoDoc doc, string centerName, string groupName, string mappedSizeName, bool isChecked = true)
            {
                m_processor = GradeProcessor.FromDoc(doc);
                m_centerName = centerName;
                m_groupName = groupName;
                m_mappedSizeName = mappedSizeName;
                m_isChecked = isChecked;
            }

        }

        private string m_currentSampleSizeName;
        private string m_newSampleSizeName;
        private List<CenterWithGroupOverrideItem> m_centersWithGroupOverride;

        private Label m_headerLbl;
        private GridView<CenterWithGroupOverrideItem> m_tableView;
        private Label m_questionLbl;
        private Button m_yesBtn;
        private Button m_noBtn;
        private Button m_cancelBtn;

        /// <summary>
        /// The list is not copied; it becomes the grid's DataStore. InitializeComponent must run
        /// first because SetupTable, LocalizeStrings and MapEvents all dereference the controls it
        /// creates.
        /// </summary>
        public AskUpdateOverrideDialog(string currentSampleSizeName, string newSampleSizeName, List<CenterWithGroupOverrideItem> centersWithGroupOverride)
        {
            m_currentSampleSizeName = currentSampleSizeName;
            m_newSampleSizeName = newSampleSizeName;
            m_centersWithGroupOverride = centersWithGroupOverride;

            InitializeComponent();
            SetupTable();
            LocalizeStrings();
            FillForm();
            MapEvents();
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_yesBtn;
        }

        /// <summary>
        /// Each button only stores its DialogResult and closes; nothing in this class changes any
        /// override.
        /// </summary>
        protected override void MapEvents()
        {
            m_cancelBtn.Click += (sender, args) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            m_noBtn.Click += (sender, args) =>
            {
                DialogResult = DialogResult.No;
                Close();
            };

            m_yesBtn.Click += (sender, args) =>
            {
                DialogResult = DialogResult.Yes;
                Close();
            };
        }

        protected override void FillForm()
        {
        }

        /// <summary>
        /// Runs after InitializeComponent and replaces its untranslated default texts with I18n.Tr
        /// versions; the header keeps the two size names untranslated, joined by an arrow.
        /// </summary>
        void LocalizeStrings()
        {
            Title = I18n.Tr("Centers override update");
            m_headerLbl.Text = I18n.Tr("Changing sample size") + ": " + m_currentSampleSizeName + " → " + m_newSampleSizeName;
            m_headerLbl.TextAlignment = TextAlignment.Left;
            m_questionLbl.Text = I18n.Tr("Do you want to update overrides for the checked groups and centers?");
            m_questionLbl.TextAlignment = TextAlignment.Left;
            m_yesBtn.Text = I18n.Tr("Yes");
            m_noBtn.Text = I18n.Tr("No");
            m_cancelBtn.Text = I18n.Tr("Cancel");
        }

        /// <summary>
        /// Columns bind by property-name strings, so these names must match
        /// CenterWithGroupOverrideItem's properties exactly; a mismatch leaves the column blank
        /// rather than failing to compile. Only the first, untitled checkbox column is editable.
        /// </summary>
        void SetupTable()
        {
            m_tableView.Columns.Add(new GridColumn
            {
                AutoSize = true,
                Editable = true,
                DataCell = new CheckBoxCell("Checked")
            });

            m_tableView.Columns.Add(new GridColumn
            {
                HeaderText = I18n.Tr("Center name"),
                AutoSize = true,
                Editable = false,
                DataCell = new TextBoxCell("CenterName")
            });

            m_tableView.Columns.Add(new GridColumn
            {
                HeaderText = I18n.Tr("Group Name"),
                AutoSize = true,
                Editable = false,
                DataCell = new TextBoxCell("GroupName")
            });

            m_tableView.Columns.Add(new GridColumn
            {
                HeaderText = I18n.Tr("Mapped size"),
                AutoSize = true,
                Editable = false,
                DataCell = new TextBoxCell("MappedSizeName")
            });

            m_tableView.Columns.Add(new GridColumn
            {
                HeaderText = I18n.Tr("Current width override"),
                AutoSize = true,
                Editable = false,
                DataCell = new TextBoxCell("CurrentWidthOverride")
            });

            m_tableView.Columns.Add(new GridColumn
            {
                HeaderText = I18n.Tr("Current length override"),
                AutoSize = true,
                Editable = false,
                DataCell = new TextBoxCell("CurrentLengthOverride")
            });

            // Set after the columns exist; the grid then works directly on the caller's list.
            m_tableView.DataStore = m_centersWithGroupOverride;
        }

        /// <summary>
        /// Builds the controls with English placeholder texts and stacks header, grid, question and
        /// button row. The null in the button row is a stretching spacer that pushes the three
        /// buttons to the right.
        /// </summary>
        void InitializeComponent()
        {
            m_headerLbl = new Label { ID = nameof(m_headerLbl), Text = $"Changing sample size: {m_currentSampleSizeName} → {m_newSampleSizeName}" };
            m_tableView = new GridView<CenterWithGroupOverrideItem> { ID = nameof(m_tableView) };
            m_questionLbl = new Label { ID = nameof(m_questionLbl), Text = "Do you want to update overrides for the listed groups and centers?" };
            m_yesBtn = new Button { ID = nameof(m_yesBtn), Text = "Yes" };
            m_noBtn = new Button { ID = nameof(m_noBtn), Text = "No" };
            m_cancelBtn = new Button { ID = nameof(m_cancelBtn), Text = "Cancel" };

            var layout = new TableLayout
            {
                Padding = EtoUtils.DialogPadding,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                    {
                        m_headerLbl,
                        m_tableView,
                        m_questionLbl,
                        TableLayout.Horizontal(
                            EtoUtils.ControlSpacing,
                            null,
                            m_yesBtn,
                            m_noBtn,
                            m_cancelBtn
                        ),
                    }
            };

            Content = layout;
        }
    }
}
