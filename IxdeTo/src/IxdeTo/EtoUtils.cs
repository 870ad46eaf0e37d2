using Eto;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo.Grade;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SD = System.Drawing;

namespace IxdeTo
{
    public static class EtoUtils
    {
        #region Constants

        public const string DEFAULT_DIALOG_ICON = "dflt-dlg-icon";
        public const string DEFAULT_DIALOG_SQUARE_BTN = "dflt-dlg-sq-btn";
        public const string DEFAULT_DIALOG_CENTERED_IMAGE_BUTTON = "dflt-dlg-center-img-btn";
        public const string DEFAULT_DIALOG_LEFT_IMAGE_BUTTON = "dflt-dlg-left-img-btn";
        /// <summary>
        /// SquareBtnSide and the const sizes are in raw units, while the spacing and padding below
        /// are multiplied by the primary screen's scale once, when the class is first used; at
        /// scale 1.5 ControlSpacing is (int)6.0 = 6 and LayoutPadding is (int)4.5 = 4.
        /// </summary>
        public static int SquareBtnSide { get; } = 22;
        public static readonly int ControlSpacing = (int)(4 * Screen.PrimaryScreen.RealScale);
        public static readonly int LayoutPadding = (int)(3 * Screen.PrimaryScreen.RealScale);
        public static readonly int DialogPadding = (int)(4 * Screen.PrimaryScreen.RealScale);

        const int m_buttonHeight = 22;
        const int m_buttonWidth = 75;
        const int m_squareBtnSide = 22;
        const int m_cntrlHeight = 21;
        const int m_cntrlWidth = 120;

        /// <summary>
        /// Guards against opening a second semi-modal window while one is already showing; only
        /// ShowSemiModalEto sets and clears it.
        /// </summary>
        private static bool s_inSemiModal = false;

        #endregion Constants

        #region All Controls

        /// <summary>
        /// We can't control the dpi given to us by Rhino, but we can control how 
        /// much the rendering is scaled...so if we change the size of controls, we
        /// may get unwanted preview rendering
        /// *note* I still can't figure out how to get Eto to not stretch a control in
        /// its height measurement...this breaks the "Hang" behavior of a controls
        /// </summary>
        public static void InitStyles()
        {
            // The style names apply only to controls whose ID or Style matches the constant, such
            // as the id passed to CreateSquareButton.
            Style.Add<ImageView>(DEFAULT_DIALOG_ICON, imgView =>
            {
                imgView.Width = 24;
                imgView.Height = 24;
            });

            Style.Add<Button>(DEFAULT_DIALOG_SQUARE_BTN, btn =>
            {
                btn.Height = 26;
                btn.Width = 26;
            });

            Style.Add<Button>(DEFAULT_DIALOG_CENTERED_IMAGE_BUTTON, btn =>
            {
                btn.ImagePosition = ButtonImagePosition.Overlay;
                btn.Height = 26;
            });

            Style.Add<Button>(DEFAULT_DIALOG_LEFT_IMAGE_BUTTON, btn =>
            {
                btn.ImagePosition = ButtonImagePosition.Left;
                btn.Height = 24;
            });
        }

        public static TableLayout CreateTableLayout()
        {
            return new TableLayout
            {
                Padding = new Padding(LayoutPadding),
                Spacing = new Size(ControlSpacing, ControlSpacing)
            };
        }

        /// <summary>
        /// Creates a standard height/width button for the file picker controls
        /// </summary>
        /// <param name="width">Button width</param>
        /// <param name="height">Button height</param>
        /// <returns></returns>
        public static Button CreateButton(int width = m_buttonWidth, int height = m_buttonHeight)
        {
            return new Button
            {
                Height = height,
                Width = width
            };
        }

        /// <summary>
        /// Create a standard sized square button
        /// </summary>
        /// <param name="size">Both width and height to use</param>
        /// <param name="id">Widget ID used in a style handler</param>
        /// <returns>The created button</returns>
        public static Button CreateSquareButton(int size = m_squareBtnSide, string id = null)
        {
            var newButton = new Button
            {
                Height = size,
                Width = size,
            };

            if(!string.IsNullOrEmpty(id))
            {
                newButton.ID = id;
            }

            return newButton;
        }

        /// <summary>
        /// Creates drop down ctrl with a given data source
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="datastore"></param>
        /// <returns></returns>
        [Obsolete("Setting the DataStore this way can lead to issues on macOS")]
        public static DropDown CreateDropDown(int width = m_cntrlWidth, int height = m_cntrlHeight,
            List<object> datastore = null)
        {
            return new DropDown
            {
                Height = height,
                Width = width,
#pragma warning disable CS0618 // Type or member is obsolete
                DataStore = datastore
#pragma warning restore CS0618 // Type or member is obsolete
            };
        }

        /// <summary>
        /// Creates combo box that with a given data source
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="datastore"></param>
        /// <returns></returns>
        [Obsolete("Setting the DataStore this way can lead to issues on macOS")]
        public static ComboBox CreateCombo(int width = m_cntrlWidth, int height = m_cntrlHeight,
            List<object> datastore = null)
        {
            return new ComboBox
            {
                Height = height,
                Width = width,
#pragma warning disable CS0618 // Type or member is obsolete
                DataStore = datastore
#pragma warning restore CS0618 // Type or member is obsolete
            };
        }

        /// <summary>
        /// A standard default sized textbox control
        /// </summary>
        /// <param name="width">Optionally change the width</param>
        /// <param name="height">Optionally change the height</param>
        /// <returns></returns>
        public static TextBox CreateTextBox(int width = m_cntrlWidth, int height = m_cntrlHeight)
        {
            return new TextBox
            {
                Height = height,
                Width = width
            };
        }

        /// <summary>
        /// Quick convenience method to create a standard height label
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static Label CreateLabel(string text = null, int height = m_cntrlHeight)
        {
            // A null text becomes an empty string so the label always has a non-null Text.
            text ??= "";
            Label newLabel = new Label { Text = text };
            newLabel.Height = height;
            return newLabel;
        }

        public static GroupBox CreateGroupBox(Control content = null, string text = null)
        {
            return new GroupBox
            {
                Padding = new Padding(0, 3, 0, 0),
                Content = content,
                Text = text
            };

        }

        /// <summary>
        /// Allows for non-default decimalplacing but also more granular stepping. Ho-hum :)
        /// </summary>
        /// <param name="decimalplaces"></param>
        /// <param name="increment"></param>
        /// <returns></returns>
        public static CustomEtoNumericStepper CreateNumericUpDown(int decimalplaces = 2, double increment = .1)
        {

            return new CustomEtoNumericStepper
            {
                Increment = increment,
                DecimalPlaces = decimalplaces
            };
        }

        /// <summary>
        /// Convenience function to create a standard sized checkbox in a layout
        /// </summary>
        /// <returns></returns>
        public static CheckBox CreateCheckBox(int size = m_cntrlHeight)
        {
            return new CheckBox() { Size = new Size(size, size) };
        }
        #endregion All Controls

        #region Copied from GradingPanel class
        public static System.Drawing.Font ToSystemDrawing(this Font etoFont)
        {
            var fontStyle = System.Drawing.FontStyle.Regular;
            if (etoFont.Bold)
                fontStyle |= System.Drawing.FontStyle.Bold;
            if (etoFont.Italic)
                fontStyle |= System.Drawing.FontStyle.Italic;
            if (etoFont.Underline)
                fontStyle |= System.Drawing.FontStyle.Underline;
            if (etoFont.Strikethrough)
                fontStyle |= System.Drawing.FontStyle.Strikeout;

            // Eto's size is passed straight to System.Drawing, which reads it as points by
            // default.
            return new System.Drawing.Font(etoFont.FamilyName, etoFont.Size, fontStyle);
        }

        public static Bitmap ToEto(SD.Bitmap img)
        {
            if (img == null)
            {
                return null;
            }
            SD.Bitmap converted = null;
            if (img.PixelFormat != SD.Imaging.PixelFormat.Format32bppRgb
                && img.PixelFormat != SD.Imaging.PixelFormat.Format32bppArgb
                && img.PixelFormat != SD.Imaging.PixelFormat.Format24bppRgb)
            {
                img = converted = img.Clone(new SD.Rectangle(0, 0, img.Width, img.Height), SD.Imaging.PixelFormat.Format32bppArgb);
            }
            // Assume source bitmap image loaded has 32-bits, e.g. 24 of RGB values and 8 bits for alpha transparency.
            var srcData = img.LockBits(new SD.Rectangle(0, 0, img.Width, img.Height), SD.Imaging.ImageLockMode.ReadOnly, img.PixelFormat);
            // Math.Abs handles bottom-up bitmaps, whose stride is negative; the buffer is stride ×
            // height, so it includes row padding.
            var bytes = new byte[Math.Abs(srcData.Stride) * srcData.Height];
            Marshal.Copy(srcData.Scan0, bytes, 0, bytes.Length);

            PixelFormat fmt;
            switch (img.PixelFormat)
            {
                case SD.Imaging.PixelFormat.Format32bppRgb:
                    fmt = PixelFormat.Format32bppRgb;
                    break;
                case SD.Imaging.PixelFormat.Format32bppArgb:
                    fmt = PixelFormat.Format32bppRgba;
                    // Red and blue are swapped in place so the byte order matches Eto's Rgba
                    // format; for example, the bytes B,G,R,A at offset 0 become R,G,B,A.
                    int bytesPerPixel = SD.Image.GetPixelFormatSize(srcData.PixelFormat) / 8;
                    for (int y = 0; y < srcData.Height; y++)
                    {
                        for (int x = 0; x < srcData.Width; x++)
                        {
                            int index = (y * Math.Abs(srcData.Stride)) + (x * bytesPerPixel);
                            byte b = bytes[index + 2];
                            byte r = bytes[index];

                            bytes[index + 2] = r;
                            bytes[index] = b;
                        }
                    }
                    break;
                default:
                    // Only 24bpp reaches here, since other formats were converted to 32bpp ARGB
                    // above; it is copied as raw bytes.
                    fmt = PixelFormat.Format24bppRgb;
                    break;
            }

            var bitmap = new Bitmap(img.Width, img.Height, fmt);
            var data = bitmap.Lock();
            // Copies the source buffer including its stride padding, so the Eto bitmap's stride
            // has to match the source stride for rows to line up.
            Marshal.Copy(bytes, 0, data.Data, bytes.Length);
            // The source stays locked until the copy is done, because Scan0 is only valid while it
            // is locked.
            img.UnlockBits(srcData); // Release the pixel data locked from memory in destination image.
            data?.Dispose();
            converted?.Dispose();

            return bitmap;
        }
        #endregion Copied from GradingPanel class

        #region Functions to convert System.Drawing into their Eto versions
        public static Color ToEto(this SD.Color color)
        {
            return Color.FromArgb(color.ToArgb());
        }

        public static Font ToEto(this SD.Font font)
        {
            FontStyle newStyle = FontStyle.None;
            // Only a style that is exactly Bold or exactly Italic maps; Bold|Italic, or either one
            // combined with underline or strikeout, falls to None.
            switch (font.Style)
            {
                case System.Drawing.FontStyle.Bold:
                    newStyle = FontStyle.Bold;
                    break;
                case System.Drawing.FontStyle.Italic:
                    newStyle = FontStyle.Italic;
                    break;
            }

            FontDecoration newDecoration = FontDecoration.None;
            // Eto takes a single decoration here, so underline wins over strikeout when both are
            // set.
            if (font.Underline)
            {
                newDecoration = FontDecoration.Underline;
            }
            else if (font.Strikeout)
            {
                newDecoration = FontDecoration.Strikethrough;
            }

            return new Font(font.FontFamily.Name, font.SizeInPoints, newStyle, newDecoration);
        }

        public static Rectangle ToEto(this SD.Rectangle rect)
        {
            return new Rectangle(rect.X, rect.Y, rect.Width, rect.Height);
        }
        #endregion Functions to convert System.Drawing into their Eto versions

        #region Helper Control Functions
        public static TableLayout NonStretchableInRow(this Control control)
        {
            // The null rows on each side absorb extra height, so the control keeps its natural
            // height and sits centred vertically.
            TableLayout stretchySpace = new TableLayout();
            stretchySpace.Rows.Add(null);
            stretchySpace.Rows.Add(new TableRow(new TableCell(control)) { ScaleHeight = false });
            stretchySpace.Rows.Add(null);
            return stretchySpace;
        }

        /// <summary>
        /// The same padding on every side.
        /// </summary>
        public static Padding EtoPadding(this int padding)
        {
            return new Padding(padding);
        }

        public static TableLayout NonStretchableInRowHoriz(this Control control)
        {
            return TableLayout.Horizontal(null, control, null);
        }
        #endregion Helper Control Functions

        #region Custom Numerics
        /// <summary>
        /// Custom masked text provide to use in custom Numeric upDown (CustomEtoNumericStepper)
        /// Inherit from Eto.Forms.NumericMaskedTextProvider so we can customize Validate method.
        /// </summary>
        public class SizeMaskedTextProvider : NumericMaskedTextProvider<double>
        {
            public SizeMaskedTextProvider() : base()
            {
                // Validate parses with the invariant culture after swapping the local decimal
                // character for '.', so "1,5" is accepted where the comma is the decimal
                // character.
                base.AllowSign = true;
                base.AllowDecimal = true;
                base.Validate = (text) =>
                {
                    double result;
                    return double.TryParse(text.Replace(base.DecimalCharacter, '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result);
                };
            }
            public new double Value
            {
                get
                {
                    // Empty or unparsable text reads as 0.
                    if (string.IsNullOrEmpty(base.Text))
                        return 0d;
                    double value;
                    if (double.TryParse(base.Text?.Replace(base.DecimalCharacter, '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                    {
                        return value;
                    }
                    return 0d;
                }
                set
                {
                    // Always writes two decimals, e.g. 3.14159 becomes "3.14" in the local decimal
                    // character.
                    base.Text = value.ToString("F2").Replace('.', base.DecimalCharacter);
                }
            }
        }
        #endregion Custom Numerics

        #region Dialogs
        /// <summary>
        /// Show top level window with matching the settings of a semi-modal dialog box
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="parent">Parent window</param>
        public static bool ShowSemiModalEto(RestorableDialog window, Rhino.RhinoDoc doc, Window parent = null)
        {
            // Refuses to nest, logs the attempt and returns false without showing the window.
            if (s_inSemiModal)
            {
                Logger.Error("Trying to stack semi-modal windows");
                Rhino.RhinoApp.WriteLine(I18n.Tr("You cannot run these two command at the same time!"));
                return false;
            }

            if (parent == null)
            {
                parent = RhinoEtoApp.MainWindowForDocument(doc);
            }
            window.Owner = parent;
            window.SetDefaultButton();
            // This forces the window to resize so it sizes to the panels
            bool resizable = window.Resizable;
            window.Resizable = false;
            window.Resizable = resizable;

            try
            {
                s_inSemiModal = true;
                window.ShowSemiModal(doc, parent);
                // The flag is cleared on both the normal and the exception path, so a failed show
                // does not block later dialogs.
                s_inSemiModal = false;
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("Error showing a dialog");
                Logger.Error(ex.Message);
                Logger.Error(ex.StackTrace);
                s_inSemiModal = false;
                return false;
            }

            if (window.DialogResult != DialogResult.Ok)
                return false;

            return true;
        }

        /// <summary>
        /// Unlike the semi-modal version, an exception is only logged; the result then depends on
        /// whatever DialogResult the window holds.
        /// </summary>
        public static bool ShowModalEto(RestorableDialog window, Window parent = null)
        {
            try
            {
                if (parent == null)
                {
                    parent = RhinoEtoApp.MainWindow;
                }
                window.Owner = parent;
                window.ShowModal(parent);
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("Error showing the dialog");
                Logger.Error("Exception showing the dialog: " + ex.Message + "\n" + ex.StackTrace);
            }
            if (window.DialogResult != DialogResult.Ok)
                return false;

            return true;
        }

        #endregion Dialogs
    }
}
