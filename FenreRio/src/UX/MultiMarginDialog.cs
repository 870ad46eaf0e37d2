/*
 * Builds the layout for a multiple-margins dialog: a whole-number count stepper starting at 1, a
 * flip button, an offset stepper from 0.1 with two decimals, and OK. No handlers or key mappings
 * are wired here.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;

namespace FenreRio.UX
{
    internal class MultiMarginDialog : PatternNodeEtoDialog
    {
        GroupBox m_propertiesBox;
        ImageView m_countImage; CustomEtoNumericStepper m_countStepper; Button m_flipBtn;
        ImageView m_offsetImage; CustomEtoNumericStepper m_offsetStepper;
        Button m_okBtn;

        void InitializeComponent()
        {
            Title = "Multiple margins";
            MinimumSize = new Size(200, 150);
            Padding = 4;

            m_propertiesBox = new GroupBox()
            {
                Text = "Properties",
                ID = nameof(m_propertiesBox),
                BackgroundColor = Colors.Blue,
            };
            m_countImage = new ImageView()
            {
                Style = "dflt-dlg-icon",
                ID = nameof(m_countImage)
            };
            m_countStepper = new CustomEtoNumericStepper()
            {
                MinValue = 1,
                Increment = 1,
                DecimalPlaces = 0,
                ID = nameof(m_countStepper)
            };
            m_flipBtn = new Button()
            {
                Style = "dflt-dlg-sq-btn",
                ID = nameof(m_flipBtn)
            };

            m_offsetImage = new ImageView()
            {
                Style = "dflt-dlg-icon",
                ID = nameof(m_offsetImage)
            };
            m_offsetStepper = new CustomEtoNumericStepper()
            {
                MinValue = 0.1,
                Increment = 0.1,
                DecimalPlaces = 2,
                ID = nameof(m_offsetStepper)
            };

            m_okBtn = new Button() { Text = "OK", ID = nameof(m_okBtn) };

            m_propertiesBox.Content = new TableLayout()
            {
                Padding = 4,
                Spacing = new Size(4, 4),
                Rows =
                {
                    new TableRow()
                    {
                        Cells = { m_countImage, new TableCell(m_countStepper,true), m_flipBtn},
                    },
                    new TableRow()
                    {
                        Cells = {m_offsetImage,new TableCell(m_offsetStepper,true),new TableCell(null,false) }
                    }
                }
            };

            Content = new TableLayout()
            {
                Spacing = new Size(4, 4),
                Padding = 4,
                Rows =
                {
                    m_propertiesBox,
                    new TableLayout()
                    {
                        Rows=
                        {
                            new TableRow()
                            {
                                Cells={ null,m_okBtn}
                            }
                        }
                    }
                }
            };
        }

        protected override void MapEvents()
        {

        }

        protected override void FillForm()
        {

        }
        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }
    }
}
