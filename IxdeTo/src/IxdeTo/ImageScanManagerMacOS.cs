/*
 * Supplies the macOS version of the image-scan manager: an open-file dialog filtered to bmp, png
 * and jpeg images, and image loading that writes "Command canceled" to the command line when the
 * file cannot be opened as a bitmap.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;
using System.Drawing;

namespace IxdeTo
{
    public class ImageScanManagerMacOS : ImageScanManagerBase
    {
        public ImageScanManagerMacOS(RhinoDoc doc)
        {
            m_doc = doc;
        }
        public override string AskForImageFile()
        {
            OpenFileDialog fileDialog = new OpenFileDialog
            {
                Filter = "Image Files (*.bmp;*.png;*.jpg,*.jpeg)|*.bmp;*.png;*.jpg;*.jpeg"
            };

            fileDialog.ShowOpenDialog();

            return fileDialog.FileName;
        }

        public override bool OpenImageFile(string filename, RunMode mode, out Bitmap image, out string savedImageFile)
        {
            image = null;
            // savedImageFile is set to the given path even when loading fails, and mode is not
            // used.
            savedImageFile = filename;
            try
            {
                image = new Bitmap(filename);
            }
            catch (System.Exception)
            {
                RhinoApp.WriteLine(I18n.Tr("Command canceled", new object[0]));
                return false;
            }
            return true;
        }
    }
}
