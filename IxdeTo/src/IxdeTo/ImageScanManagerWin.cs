/*
 * Places a raster image in the Rhino document as a locked, textured mesh on its own child layer;
 * the source is a bitmap file or an image pulled from one PDF page. AddOrReplaceLayerImageScripted
 * drives the whole path. OpenImageFile loads the file, with PDFs going through ExtractFromPdf and
 * a temporary .bmp. The saved file is then registered in the document bitmap table.
 * PlaceImageScripted asks for image and world points, and ComputeScaleFactor turns them into a
 * size and a plane. A layer is made, either replacing an existing one or taking the next
 * progressive name, and CreateImageMesh adds the mesh there. Image points are in inches (pixels
 * divided by DPI), and every step works on the document stored in m_doc.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Filters;
using PdfSharp.Pdf.IO;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Rhino.UI;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace IxdeTo
{
    public class ImageScanManagerWin : ImageScanManagerBase
    {
        public ImageScanManagerWin(RhinoDoc doc)
        {
            // Every later operation on this instance adds bitmaps, materials, layers and meshes to
            // this document.
            m_doc = doc;
        }

        #region Private

        /// <summary>
        /// Two modes. With a second image point, the scale is world distance over image distance
        /// and a rotation is solved. Without one (src1 Unset), the scale is the inch-to-model-unit
        /// factor, so the image shows at true size by its DPI; for a millimetre document that is
        /// 25.4. Inputs are in inches and outputs are in model units.
        /// </summary>
        public void ComputeScaleFactor(RhinoDoc doc, Image image, Point3d src0, Point3d src1, Point3d dst0, Point3d dst1, out double imageWidth, out double imageHeight, out Plane plane, out double scaleFactor, out double rotationAngle, out Point3d originPoint)
        {
            if (src1 != Point3d.Unset)
            {
                // Example: src0 (1,1), src1 (3,1), dst0 (0,0), dst1 (0,4). The image distance is 2
                // and the world distance is 4, so the scale is 2.
                scaleFactor = dst0.DistanceTo(dst1) / src0.DistanceTo(src1);
                // Where the image origin lands if the image is only scaled and not rotated; the
                // image Y is added, not subtracted. With the example this gives (-2,2).
                Point3d newSrc0 = new Point3d(dst0.X - src0.X * scaleFactor, dst0.Y - -src0.Y * scaleFactor, 0);
                // Where the second image point lands under that same unrotated placement. The
                // example gives (4,0).
                Point3d newSrc1 = new Point3d(newSrc0.X + src1.X * scaleFactor, newSrc0.Y + -src1.Y * scaleFactor, 0);

                double xDuv = newSrc1.X - dst0.X;
                double yDuv = newSrc1.Y - dst0.Y;

                double xnDuv = dst1.X - dst0.X;
                double ynDuv = dst1.Y - dst0.Y;

                // Atan2 takes (x, y) here, so each angle is measured clockwise from +Y, and their
                // difference is the counterclockwise turn in radians that carries the unrotated
                // direction onto dst0→dst1. In the example, Atan2(4,0) - Atan2(0,4) = π/2, a 90°
                // turn.
                rotationAngle = Math.Atan2(xDuv, yDuv) - Math.Atan2(xnDuv, ynDuv);
            }
            else
            {
                scaleFactor = RhinoMath.UnitScale(UnitSystem.Inches, doc.ModelUnitSystem);
                rotationAngle = 0;
            }
            // Lower-left corner of the image: the src0 offset is moved back from dst0, then
            // dropped by the image height in model units (pixel height / DPI * scale).
            originPoint = new Point3d(dst0.X - src0.X * scaleFactor, dst0.Y - -src0.Y * scaleFactor - image.Height / image.VerticalResolution * scaleFactor, 0);
            plane = new Plane(originPoint, new Vector3d(0, 0, 1));

            // Rotating about dst0 keeps the first world point fixed while the image turns around
            // it.
            plane.Rotate(rotationAngle, new Vector3d(0, 0, 1), dst0);

            // Pixels divided by DPI give inches, and the scale turns inches into model units. For
            // example, 600 px at 300 DPI is 2 in, which becomes 50.8 in a millimetre document.
            imageWidth = image.Width / image.HorizontalResolution * scaleFactor;
            imageHeight = image.Height / image.VerticalResolution * scaleFactor;
        }

        /// <summary>
        /// Same computation, with the scale, angle and origin outputs discarded.
        /// </summary>
        public void ComputeScaleFactor(RhinoDoc doc, Image image, Point3d src0, Point3d src1, Point3d dst0, Point3d dst1, out double imageWidth, out double imageHeight, out Plane plane)
        {
            ComputeScaleFactor(doc, image, src0, src1, dst0, dst1, out imageWidth, out imageHeight, out plane, out double scaleFactor, out double rotationAngle, out Point3d originPoint);
        }

        /// <summary>
        /// Creates mesh that represents image
        /// </summary>
        public void CreateImageMesh(string name, Plane plane, double imgWidth, double imgHeight, Layer targetLayer) // helper function to create mesh
        {
            // Resolves the name through the document bitmap table. When no entry is found, the
            // name itself is used as the texture path.
            string imagePath = "";
            if (null == m_doc.Bitmaps.Find(name, false, out imagePath))
                imagePath = name;

            // The user string tags the mesh with the base class's active-image key.
            // MaterialFromObject makes the per-object material below the one shown.
            var attributes = m_doc.CreateDefaultAttributes();
            {

                attributes.LayerIndex = targetLayer.Index;
                attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;

                attributes.SetUserString(ImageActiveKey, ImageActiveString);
            }

            // Each call adds a new material, named after the layer, that is white, opaque and
            // textured with the image.
            var matIndex = m_doc.Materials.Add();
            var mat = m_doc.Materials[matIndex];
            {
                mat.DiffuseColor = Color.White;
                mat.Name = targetLayer.Name;
                mat.Transparency = 0.0;
                mat.SetBitmapTexture(imagePath);
                mat.CommitChanges();
            }

            attributes.MaterialIndex = matIndex;

            // force rendered display mode
            attributes.SetDisplayModeOverride(Rhino.Display.DisplayModeDescription.FindByName("Rendered"));

            // Both the current and the persistent visibility and locking are set, and then
            // committed. The layer therefore ends up locked, which is why the replace path below
            // unlocks it before deleting.
            targetLayer.IsVisible = true;
            targetLayer.SetPersistentVisibility(true);
            targetLayer.IsLocked = true;
            targetLayer.SetPersistentLocking(true);
            Utility.CommitLayerChanges(targetLayer);

            // A single-face rectangle in the plane, starting at the plane origin and spanning the
            // width and height in model units.
            Mesh m = Mesh.CreateFromPlane(plane,
                                      new Interval(0, imgWidth),
                                      new Interval(0, imgHeight),
                                      1, 1);
            // The planar mapping covers exactly the mesh rectangle, so the texture's 0..1 range
            // stretches over the whole image quad.
            TextureMapping tm = TextureMapping.CreatePlaneMapping(plane,
                                                                  new Interval(0, imgWidth),
                                                                  new Interval(0, imgHeight),
                                                                  new Interval(0, 1));
            // Existing texture data is cleared before the coordinates are generated from the
            // mapping.
            m.ClearTextureData();
            m.TextureCoordinates.SetTextureCoordinates(tm);
            m_doc.Objects.AddMesh(m, attributes);
        }
        #endregion

        #region Base methods impl

        public override bool AddOrReplaceLayerImageScripted(string filename, out Layer layer, Layer layerToReplace = null)
        {
            // Any failure before the layer is created returns false and leaves layer null. The
            // bitmap may already be in the table by then.
            layer = null;
            // 1 Open image
            if (!OpenImageFile(filename, RunMode.Scripted, out Bitmap image, out string nameOfSave))
            {
                return false;
            }

            // 2 Save image in document
            int imgID = m_doc.Bitmaps.AddBitmap(nameOfSave, true);
            // AddBitmap signals failure with -1. For PDFs the file added here is the temporary
            // .bmp, not the PDF.
            if (imgID == -1)
            {
                return false;
            }

            // 3 Place image in document: by this moment the file creation is succesfull
            if (!PlaceImageScripted(m_doc, image, out Point3d imgSrc0, out Point3d imgSrc1, out Point3d worldSrc0, out Point3d worldSrc1))
            {
                return false;
            }

            // A skipped second image point arrives here as src1 Unset, which selects true-size
            // placement.
            ComputeScaleFactor(m_doc, image, imgSrc0, imgSrc1, worldSrc0, worldSrc1, out double imageWidth, out double imageHeight, out Plane plane);

            // 5 Make a new layer
            var imageLayer = AcquireImageLayer();
            string newLayerName = "";
            // Replacing keeps the old layer's name. The old layer is unlocked first because
            // CreateImageMesh locked it.
            if (layerToReplace != null)
            {
                // The new image is a replacement of an existing one
                newLayerName = layerToReplace.Name;
                layerToReplace.IsLocked = false;
                layerToReplace.SetPersistentLocking(false);
                Utility.CommitLayerChanges(layerToReplace);

                // Delete the layer that wants to be replaced
                DeleteImageLayer(layerToReplace.Name);
            }
            else
            {
                // We are adding a new image, so let's create a progressive name
                // Search for progressive subname
                int max = -1;
                // The next name uses the highest progressive among the image layer's children plus
                // one. With children at 0, 1 and 3 the new one is 4; with no children, max stays
                // -1 and the progressive is 0.
                Layer[] lchildren = imageLayer.GetChildren();
                if (lchildren != null)
                {
                    foreach (Layer l in lchildren)
                    {
                        int progr = Utility.GetProgressiveFromString(l.Name);
                        if (progr > max)
                            max = progr;
                    }
                }
                newLayerName = Utility.GetProgressiveString(max + 1);
            }

            // The new layer is a child of the image parent layer returned by AcquireImageLayer.
            Layer newLayer = new Layer
            {
                Name = newLayerName,
                ParentLayerId = m_doc.Layers[imageLayer.Index].Id
            };
            int ind = m_doc.Layers.Add(newLayer);
            // Re-read from the table so the Layer carries the document index that CreateImageMesh
            // puts into the object attributes.
            newLayer = m_doc.Layers[ind];
            layer = newLayer;
            CreateImageMesh(nameOfSave, plane, imageWidth, imageHeight, layer);

            return true;
        }

        public override bool OpenImageFile(string filename, RunMode mode, out Bitmap image, out string savedImageFile)
        {
            image = null;
            // Non-PDF files keep their own path as the saved file. Only PDFs get a new temporary
            // file.
            savedImageFile = filename;

            // Add the image if it is a bitmap or convert if it is a pdf. If not return false
            if (Path.GetExtension(filename).ToLower() == ".pdf")
            {
                image = ExtractFromPdf(filename, mode);
                if (image == null)
                {
                    RhinoApp.WriteLine(I18n.Tr("Couldn't convert PDF to image"));
                    Logger.Error("Couldn't find or convert images");
                    return false;
                }

                // GetTempFileName supplies a unique base name in the temp folder. The extracted
                // image is written to a sibling file with a fixed suffix and a .bmp extension.
                string tempFile = Path.GetTempFileName();
                savedImageFile = Path.Combine(Path.GetDirectoryName(tempFile), Path.GetFileNameWithoutExtension(tempFile) + "_jeverobkgimg.bmp");

                image.Save(savedImageFile);
            }
            else
            {
                try
                {
                    // Any load exception is reported as a cancelled command.
                    image = Image.FromFile(filename) as Bitmap;
                }
                catch (Exception)
                {
                    RhinoApp.WriteLine(I18n.Tr("Command canceled"));
                    return false;
                }
            }
            return true;
        }
        
        public override string AskForImageFile() // ask the user for a image file name (or pdf)
        {
            var openDialog = new OpenFileDialog();
            // Two filter entries: raster images and PDFs.
            openDialog.Filter = "Image Files (*.bmp;*.png;*.jpg,*.jpeg)|*.bmp;*.png;*.jpg;*.jpeg|" + "Pdf files (*.pdf)|*.pdf";
            openDialog.ShowOpenDialog();
            return openDialog.FileName;
        }
        #endregion

        #region Pdf and placement helpers

        private Bitmap ExtractFromPdf(string filename, RunMode mode)
        {
            Bitmap result = null;
            PdfDocument document = null;
            FileStream fileStream = new FileStream(filename, FileMode.Open);
            try
            {
                // Import mode is used only to read objects. A parse failure returns null.
                document = PdfReader.Open(fileStream, PdfDocumentOpenMode.Import);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message + "\n" + ex.StackTrace);
                RhinoApp.WriteLine(I18n.Tr("Cannot read given PDF file"));
                return null;
            }

            // Choose the page to import
            double pageNumber = 1;
            if (document.PageCount > 1)
            {
                if (mode == RunMode.Interactive)
                {
                    // The number box bounds the choice to 1..PageCount, and cancelling returns
                    // null.
                    if (!Dialogs.ShowNumberBox(I18n.Tr("Select page"), I18n.Tr("Select the page to import"), ref pageNumber, 1, document.PageCount))
                        return null;
                }
                else
                {
                    using (GetNumber getNumber = new GetNumber())
                    {
                        getNumber.SetCommandPrompt("Set page number");
                        getNumber.Get();
                        // The command-line value is clamped into range, so 7 on a 5-page file
                        // becomes 5 and 0 becomes 1. The later int cast truncates, so 2.6 selects
                        // page 2.
                        pageNumber = getNumber.Number();
                        pageNumber = Math.Min(pageNumber, document.PageCount);
                        pageNumber = Math.Max(pageNumber, 1);
                    }
                }
            }

            PdfPage page = document.Pages[(int)pageNumber - 1];
            PdfDictionary resources = page.Elements.GetDictionary("/Resources");
            if (resources == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Couldn't convert PDF to image"));
                Logger.Error("Couldn't find Resources dictionary in first page");
                return null;
            }

            PdfDictionary xObjects = resources.Elements.GetDictionary("/XObject");
            if (xObjects == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Couldn't convert PDF to image"));
                Logger.Error("Couldn't find XObject dictionary in Resources");
                return null;
            }

            // Only indirect references to dictionaries are examined. A JPEG returns at once; any
            // other decodable image is kept in result and replaced by later ones, so the last one
            // wins.
            foreach (PdfItem item in xObjects.Elements.Values)
            {
                PdfReference reference = item as PdfReference;
                if (reference == null)
                    continue;

                PdfDictionary xObject = reference.Value as PdfDictionary;
                if (xObject == null)
                    continue;

                PdfDictionary.PdfStream stream = xObject.Stream;
                if (stream == null)
                {
                    // With no stream, a zero-filled stream is made, but only if /Length is a
                    // number between 0 and the PDF file size.
                    xObject.Elements.TryGetValue("/Length", out PdfItem lengthItem);
                    double streamLength = TranslationExtensions.ToDouble(lengthItem, double.NaN);
                    if (double.IsNaN(streamLength) || streamLength < 0 || streamLength > fileStream.Length)
                        continue;
                    stream = xObject.CreateStream(new byte[(int)streamLength]);
                }

                string filter = "";
                xObject.Elements.TryGetString("/Filter", out filter);
                // An unrecognised filter leaves this one-byte placeholder, which then fails the
                // length check and the XObject is skipped.
                byte[] data = new byte[1];
                if (filter == "/DCTDecode")
                {
                    // Jpeg image: can be loaded directly
                    data = stream.Value;
                    // GDI+ decodes the JPEG. It is then resized to the page size in points at 72
                    // DPI, so one pixel equals one point, or 1/72 inch.
                    Image jpeg = Image.FromStream(new MemoryStream(data), true, true);
                    if (jpeg != null)
                    {
                        Bitmap jpegBitmap = new Bitmap(jpeg, (int)page.Width.Point, (int)page.Height.Point);
                        jpegBitmap.SetResolution(72, 72);
                        return jpegBitmap;
                    }
                }
                else if (filter == "/FlateDecode")
                {
                    // If the library cannot uncompress the stream, the raw bytes are decoded
                    // directly with the /DecodeParms options.
                    if (!stream.TryUncompress())
                    {
                        PdfDictionary decodeParms = xObject.Elements.GetDictionary("/DecodeParms");
                        data = new FlateDecode().Decode(xObject.Stream.UnfilteredValue, decodeParms);
                    }
                    else
                    {
                        data = stream.Value;
                    }
                    // Reversing the whole buffer reverses both the row order and the byte order.
                    // After the later 180° rotation restores orientation, each 24-bit pixel's
                    // bytes end in B,G,R order, which is how GDI+ Format24bppRgb stores them.
                    data = Enumerable.Reverse(data).ToArray();
                }
                else if (filter == "/CCITTFaxDecode")
                {
                    XImage faxImage = XImage.FromStream(new MemoryStream(stream.Value));
                    // Wraps the decoded fax image in a new PDF image and takes its stream bytes. A
                    // missing stream leaves data null, and the XObject is skipped below.
                    data = new PdfImage(document, faxImage).Stream?.Value;
                }

                int width = xObject.Elements.GetInteger("/Width");
                int height = xObject.Elements.GetInteger("/Height");
                int bitsPerComponent = xObject.Elements.GetInteger("/BitsPerComponent");

                PixelFormat pixelFormat = PixelFormat.Undefined;
                // The GDI+ format is picked from /BitsPerComponent alone. Any value not listed
                // stays Undefined and the XObject is skipped.
                switch (bitsPerComponent)
                {
                    case 4:
                        pixelFormat = PixelFormat.Format4bppIndexed;
                        break;
                    case 8:
                        pixelFormat = PixelFormat.Format8bppIndexed;
                        break;
                    case 16:
                        pixelFormat = PixelFormat.Format16bppArgb1555;
                        break;
                    case 24:
                        pixelFormat = PixelFormat.Format24bppRgb;
                        break;
                    case 32:
                        pixelFormat = PixelFormat.Format32bppArgb;
                        break;
                    case 64:
                        pixelFormat = PixelFormat.Format64bppArgb;
                        break;
                }

                // Bytes per row are rounded up to whole bytes, then multiplied by the row count.
                // For example, width 101 at 4 bits gives ceil(50.5) = 51 bytes per row.
                double requiredLength = Math.Ceiling(width * (bitsPerComponent / 8.0)) * height;
                if (pixelFormat == PixelFormat.Undefined || width <= 0 || height <= 0 || data == null || requiredLength > data.Length)
                {
                    Logger.Error("Image dimensions don't match image data");
                    continue;
                }

                Bitmap bitmap = new Bitmap(width, height, pixelFormat);
                BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, pixelFormat);
                // Source rows are tightly packed, but bitmap rows are Stride bytes apart, padded
                // to 4 bytes. For example, 24-bit width 10 copies 30 bytes into a 32-byte stride,
                // so the rows must be copied one at a time.
                int rowLength = (int)Math.Ceiling(bitmapData.Width * (bitsPerComponent / 8.0));
                for (int row = 0; row < height; row++)
                {
                    int dataOffset = row * rowLength;
                    int scanOffset = row * bitmapData.Stride;
                    IntPtr scanLine = bitmapData.Scan0 + scanOffset;
                    Marshal.Copy(data, dataOffset, scanLine, rowLength);
                }
                bitmap.UnlockBits(bitmapData);
                // Applied to every decoded non-JPEG image, and it matches the byte reversal done
                // for Flate data.
                bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
                result = bitmap;
            }

            fileStream.Close();
            return result;
        }

        /// <summary>
        /// Image picks are divided by DPI to give inches; a cancelled first image or world pick,
        /// or second world pick after a second image point, aborts placement,
        /// and a skipped second image point makes placement fall back to true size.
        /// </summary>
        private bool PlaceImageScripted(RhinoDoc doc, Image image, out Point3d src0, out Point3d src1, out Point3d dst0, out Point3d dst1)
        {
            // All points start Unset; an Unset src1 is what tells ComputeScaleFactor to place the
            // image at true size.
            src0 = Point3d.Unset;
            src1 = Point3d.Unset;
            dst0 = Point3d.Unset;
            dst1 = Point3d.Unset;

            double dpiX = image.HorizontalResolution;
            double dpiY = image.VerticalResolution;

            using (GetPoint getFirstImagePoint = new GetPoint())
            {
                getFirstImagePoint.SetCommandPrompt("First image point");
                if (getFirstImagePoint.Get() == GetResult.Point)
                {
                    Point3d point = getFirstImagePoint.Point();
                    // The picked coordinates are read as pixel positions. X 600 at 300 DPI becomes
                    // 2 inches.
                    src0 = new Point3d(point.X / dpiX, point.Y / dpiY, 0);
                }
                else
                {
                    return false;
                }
            }

            using (GetPoint getSecondImagePoint = new GetPoint())
            {
                getSecondImagePoint.SetCommandPrompt("Second image point");
                if (getSecondImagePoint.Get() == GetResult.Point)
                {
                    Point3d point = getSecondImagePoint.Point();
                    src1 = new Point3d(point.X / dpiX, point.Y / dpiY, 0);
                }
            }

            using (GetPoint getFirstWorldPoint = new GetPoint())
            {
                getFirstWorldPoint.SetCommandPrompt("First world point");
                if (getFirstWorldPoint.Get() == GetResult.Point)
                {
                    dst0 = getFirstWorldPoint.Point();
                }
                else
                {
                    return false;
                }
            }

            using (GetPoint getSecondWorldPoint = new GetPoint())
            {
                getSecondWorldPoint.SetCommandPrompt("Second world point");
                if (getSecondWorldPoint.Get() == GetResult.Point)
                {
                    dst1 = getSecondWorldPoint.Point();
                }
                else if (src1 != Point3d.Unset)
                {
                    return false;
                }
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Holds one placement's parameters: rotation angle, separate width and height scale
        /// factors, image height, the first world point and the plane origin.
        /// </summary>
        public class ParamsLayer
        {
            public double RotationAngle;
            public double WidthScaleFactor;
            public double HeightScaleFactor;
            public double ImageHeight;
            public Point3d Dst0;
            public Point3d Origin;

            public ParamsLayer(double rotationAngle, double scaleFactor_w, double scaleFactor_h, double imageHeight, Point3d dst0, Point3d origin)
            {
                RotationAngle = rotationAngle;
                WidthScaleFactor = scaleFactor_w;
                HeightScaleFactor = scaleFactor_h;
                ImageHeight = imageHeight;
                Dst0 = dst0;
                Origin = origin;
            }
        }
    }
}
