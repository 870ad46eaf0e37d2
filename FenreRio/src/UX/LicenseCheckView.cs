/*
 * Shows a topmost modal dialog telling the user that no valid license was found and asking what to
 * do, then reports the choice through SelectedAction. Three buttons each set SelectedAction to
 * Disable, Evaluate or Select and close the dialog. The purchase button opens a web page with the
 * system's default handler and leaves the dialog open. The constructor creates the button
 * instances before InitialiseComponents so the layout can place them, then loads the splash image.
 */
using System;
using System.Diagnostics;
using Eto.Forms;
using Eto.Drawing;
using IxdeTo;
using Rhino.UI;
using static IxdeTo.I18n;

namespace FenreRio.UX
{
    public class LicenseCheckView : Dialog
    {
        public enum LicenseAction
        {
            Disable,
            Select,
            Evaluate
        }

        /// <summary>
        /// If the dialog closes without any of the three choice buttons, for example through the
        /// window's close box, this keeps its default of Disable, the enum's first value.
        /// </summary>
        public LicenseAction SelectedAction { get; private set; }

        ImageView m_imageView;
        Button m_selectBtn;
        Button m_purchaseBtn;
        Button m_evalBtn;
        Button m_disable;

        public LicenseCheckView()
        {
            m_imageView = new ImageView();
            m_selectBtn = new Button { Text = I18n.Tr("Select a new license") };
            m_purchaseBtn = new Button { Text = I18n.Tr("Purchase a license") };
            m_evalBtn = new Button { Text = I18n.Tr("Evaluate") };
            m_disable = new Button { Text = I18n.Tr("Disable plug-in") };

            InitialiseComponents();
            // The null-conditional leaves the image view empty when BitmapFromResource returns
            // null.
            m_imageView.Image = UXUtils.BitmapFromResource("ResourcesHighRes.zalmedex_splash.png")?.ToEto();
            // Pressing Enter triggers Select.
            DefaultButton = m_selectBtn;

            // Connect button actions
            m_selectBtn.Click += OnSelectNewLicenseClicked;
            m_purchaseBtn.Click += OnPurchaseClickced;
            m_evalBtn.Click += OnEvaluateLicenseClicked;
            m_disable.Click += OnDisablePluginClicked;
        }


        void OnDisablePluginClicked(object sender, EventArgs e)
        {
            SelectedAction = LicenseAction.Disable;
            Close();
        }

        void OnEvaluateLicenseClicked(object sender, EventArgs e)
        {
            SelectedAction = LicenseAction.Evaluate;
            Close();
        }

        void OnSelectNewLicenseClicked(object sender, EventArgs e)
        {
            SelectedAction = LicenseAction.Select;
            Close();
        }

        void OnPurchaseClickced(object sender, EventArgs e)
        {
            string url = "https://shop.pattern-store.example/license";

            try
            {
                // UseShellExecute must be true to open a URL through the default browser, because
                // on .NET Core and later it defaults to false.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception noBrowser)
            {
                // A message is shown only for this ErrorCode; any other Win32Exception is caught
                // without any feedback.
                if (noBrowser.ErrorCode == -2147467259)
                    MessageBox.Show(noBrowser.Message);
            }
            catch (Exception other)
            {
                // Every other failure is shown as a message instead of escaping the click handler.
                MessageBox.Show(other.Message);
            }
        }

        /// <summary>
        /// The rows are the message, the image, a divider, then a null row that acts as a spacer.
        /// The last row is a horizontal stack with Disable on the left and, past a stretching null
        /// item, Evaluate, Purchase and Select on the right.
        /// </summary>
        public void InitialiseComponents()
        {
            Title = "Zalmedex Pattern";
            MinimumSize = new Size(200, 80);
            Topmost = true;
            var layout = new TableLayout()
            {
                Spacing = new Size(5, 5),
                Padding = new Padding(10)
            };

            // Title for the dialog
            var rows = layout.Rows;
            var titleCells = new TableRow();
            titleCells.Cells.Add(new Label
            {
                Text = I18n.Tr("Zalmedex Pattern did not found a valid license for your machine, what do you want to do?")
            });
            rows.Add(titleCells);
            layout.Rows.Add(m_imageView);

            layout.Rows.Add(new Rhino.UI.Controls.Divider());
            layout.Rows.Add(null); // spacer

            // Buttons Layout
            layout.Rows.Add(
                new TableRow
                {
                    Cells = {
                        new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 5,
                            Items = {m_disable, null, m_evalBtn, m_purchaseBtn, m_selectBtn}
                        }
                    }
                }
            );

            // Set content
            Content = layout;
        }
    }

}
