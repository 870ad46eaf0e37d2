/*
 * Modal dialog that lets the user pick a font family, size, bold and italic, with a live preview
 * in a text area. The constructor copies the given font into SelectedFont, then fills the controls
 * from it and only afterwards attaches the change handlers. Each handler rebuilds SelectedFont
 * from the old font plus the changed control and refreshes the preview. The caller reads
 * SelectedFont after the dialog closes; DialogResult tells whether OK or Cancel was pressed. The
 * family list draws each row in its own typeface through FontStyledCell.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.UI;
using System.Collections.Generic;
using System.ComponentModel;

namespace FenreRio.UX
{
    public class CustomFontDialog : PatternNodeEtoDialog
    {
        private GroupBox m_fontFamilyBox;
        private GridView m_fontFamilyList;
        private GroupBox m_styleBox;
        private CheckBox m_boldChk;
        private CheckBox m_italicChk;
        private Label m_sizeLbl;
        private CustomEtoNumericStepper m_sizeStepper;
        private TextArea m_textArea;
        private Button m_cancelBtn;
        private Button m_okBtn;

        public Font SelectedFont { get; set; }

        public CustomFontDialog(Font originalFont)
        {
            // Controls must exist before the copy is shown; MapEvents runs last so that FillForm's
            // assignments to the list, checkboxes and stepper do not trigger handlers that rebuild
            // SelectedFont.
            InitializeComponent();
            SelectedFont = new Font(originalFont.Family, originalFont.Size, originalFont.FontStyle, originalFont.FontDecoration);
            LocalizeForm();
            FillForm();
            MapEvents();
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        /// <summary>
        /// Lists every installed family and selects the one whose name matches SelectedFont. If
        /// several match, the last one wins; if none match, no row is selected.
        /// </summary>
        protected override void FillForm()
        {
            List<FontStyleGridItem> list = new List<FontStyleGridItem>();
            int selectedFontIndex = -1;
            int i = 0;
            foreach(FontFamily fam in Fonts.AvailableFontFamilies)
            {
                if(fam.Name == SelectedFont.FamilyName)
                {
                    selectedFontIndex = i;
                }
                list.Add(new FontStyleGridItem(fam.Name));
                i++;
            }
            m_fontFamilyList.DataStore = list;
            if (selectedFontIndex >= 0)
                m_fontFamilyList.SelectedRow = selectedFontIndex;
            m_boldChk.Checked = SelectedFont.Bold;
            m_italicChk.Checked = SelectedFont.Italic;
            m_sizeStepper.Value = SelectedFont.Size;

            UpdatePreview();
        }

        /// <summary>
        /// Replaces the English defaults set in InitializeComponent with translated text.
        /// </summary>
        private void LocalizeForm()
        {
            m_fontFamilyBox.Text = I18n.Tr("Font family");
            m_styleBox.Text = I18n.Tr("Style");
            m_boldChk.Text = I18n.Tr("bold");
            m_italicChk.Text = I18n.Tr("italic");
            m_sizeLbl.Text = I18n.Tr("Size");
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

            m_okBtn.Click += (s, e) =>
            {
                DialogResult = DialogResult.Ok;
                Close();
            };

            m_boldChk.CheckedChanged += (s, e) =>
            {
                // Toggles only the bold bit and keeps the other style flags. For example, with
                // Bold|Italic, unchecking bold gives Italic.
                FontStyle style = SelectedFont.FontStyle;
                if (m_boldChk.Checked == true)
                {
                    style |= FontStyle.Bold;
                }
                else
                {
                    style &= ~FontStyle.Bold;
                }
                SelectedFont = new Font(SelectedFont.Family, (float)SelectedFont.Size, style, SelectedFont.FontDecoration);
                UpdatePreview();
            };

            m_italicChk.CheckedChanged += (s, e) =>
            {
                FontStyle style = SelectedFont.FontStyle;
                if (m_italicChk.Checked == true)
                {
                    style |= FontStyle.Italic;
                }
                else
                {
                    style &= ~FontStyle.Italic;
                }
                SelectedFont = new Font(SelectedFont.Family, (float)SelectedFont.Size, style, SelectedFont.FontDecoration);
                UpdatePreview();
            };

            m_sizeStepper.ValueChanged += (s, e) =>
            {
                SelectedFont = new Font(SelectedFont.Family, (float)m_sizeStepper.Value, SelectedFont.FontStyle, SelectedFont.FontDecoration);
                UpdatePreview();
            };

            m_fontFamilyList.SelectedItemsChanged += (s, e) => 
            {
                // Picking a family builds the style from the checkboxes and the size from the
                // stepper. Any decoration on the previous font is reset to None.
                FontStyleGridItem item = m_fontFamilyList.SelectedItem as FontStyleGridItem;
                if (item == null)
                    return;
                FontStyle style = FontStyle.None;
                if (m_boldChk.Checked == true)
                {
                    style |= FontStyle.Bold;
                }
                if(m_italicChk.Checked == true)
                {
                    style |= FontStyle.Italic;
                }
                SelectedFont = new Font(item.FontFamilyName, (float)m_sizeStepper.Value, style, FontDecoration.None);
                UpdatePreview();
            };
        }

        private void UpdatePreview()
        {
            m_textArea.Font = SelectedFont;
            m_textArea.Invalidate();
        }

        /// <summary>
        /// Builds the layout: the family list on the left, and on the right the style row, the
        /// preview (the only row that grows in height) and the buttons. The stepper allows sizes
        /// from 1 to 100 in steps of 0.5, shown with one decimal place.
        /// </summary>
        private void InitializeComponent()
        {
            Title = "Choose font";
            MinimumSize = new Size(600, 300);
            Resizable = true;

            m_fontFamilyBox = new GroupBox { Text = "Font family" };
            m_fontFamilyList = new GridView { Height = 200, AllowMultipleSelection = false, ShowHeader = false };
            m_fontFamilyList.Columns.Add(new GridColumn() 
            { 
                DataCell = new FontStyledCell(), 
                Editable = false,
                AutoSize = true,
            });

            m_styleBox = new GroupBox { Text = "Style" };
            m_boldChk = new CheckBox { Text = "bold" };
            m_italicChk = new CheckBox { Text = "italic" };
            m_sizeLbl = new Label { Text = "Size", VerticalAlignment = VerticalAlignment.Center };
            m_sizeStepper = new CustomEtoNumericStepper { MinValue = 1, MaxValue = 100, Increment = 0.5, DecimalPlaces = 1 };
            m_textArea = new TextArea { Text = "The quick brown fox jumps over a lazy dog", TextAlignment = TextAlignment.Center};

            m_cancelBtn = new Button { Text = "Cancel" };
            m_okBtn = new Button { Text = "OK" };

            m_fontFamilyBox.Content = new TableLayout
            {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = 
                {
                    m_fontFamilyList,
                }    
            };

            m_styleBox.Content = new TableLayout
            {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow
                    {
                        Cells =
                        { 
                            m_sizeLbl,
                            m_sizeStepper,
                            m_boldChk,
                            m_italicChk,
                            null,
                        }
                    },
                    null,
                }
            };

            Content = new TableLayout
            {
                Rows =
                {
                    new TableLayout
                    {
                        Padding = EtoUtils.LayoutPadding,
                        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                        Rows =
                        {
                            new TableRow
                            {
                                Cells =
                                {
                                    m_fontFamilyBox,
                                    new TableLayout
                                    {
                                        Padding = EtoUtils.LayoutPadding,
                                        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                                        Rows =
                                        {
                                            m_styleBox,
                                            new TableRow
                                            {
                                                Cells =
                                                {
                                                    m_textArea,
                                                },
                                                ScaleHeight = true,
                                            },
                                            new TableLayout
                                            {
                                                Padding = EtoUtils.LayoutPadding,
                                                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                                                Rows =
                                                {
                                                    new TableRow
                                                    {
                                                        Cells =
                                                        {
                                                            null,
                                                            m_cancelBtn,
                                                            m_okBtn,
                                                        }
                                                    },
                                                }
                                            }
                                        }
                                    }
                                }
                            },
                         }
                    },
                }
            };
        }
    }

    public class FontStyleGridItem : GridItem, INotifyPropertyChanged
    {
        private string m_familyName = "Arial";

        public event PropertyChangedEventHandler PropertyChanged;

        public string FontFamilyName 
        {
            get
            {
                return m_familyName;
            }
            set
            {
                // Raises PropertyChanged only on a real change, so setting the same name again
                // notifies nothing.
                if(value != m_familyName)
                {
                    m_familyName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FontFamilyName)));
                }
            }
        }

        public FontStyleGridItem(string name)
        {
            FontFamilyName = name;
        }
    }

    public class FontStyledCell : CustomCell
    {
        /// <summary>
        /// Binds a label's text to the family name and its font to that family at 12 pt, so each
        /// row previews its own typeface.
        /// </summary>
        protected override Control OnCreateCell(CellEventArgs args)
        {
            Label label = new Label();
            label.BindDataContext(c => c.Text, (FontStyleGridItem i) => i.FontFamilyName);
            label.BindDataContext(c => c.Font, (FontStyleGridItem i) => new Font(i.FontFamilyName, 12, FontStyle.None, FontDecoration.None));
            label.UpdateBindings();
            
            return label;
        }

        protected override void OnConfigureCell(CellEventArgs args, Control control)
        {
            base.OnConfigureCell(args, control);
        }

        /// <summary>
        /// The family name is the cell identifier. An item that is not a FontStyleGridItem gets an
        /// empty string.
        /// </summary>
        protected override string OnGetIdentifier(CellEventArgs args)
        {
            FontStyleGridItem dc = args.Item as FontStyleGridItem;
            if (dc == null)
                return "";
            return dc.FontFamilyName;
        }
    }
}
