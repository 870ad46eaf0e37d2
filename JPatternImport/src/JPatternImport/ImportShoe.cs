/*
 * A Rhino command that imports a .shoe file. The user picks a file, which OpenMcdf opens as a
 * compound file. The "pattern.pat" stream inside the "pattern" storage is written to a temporary
 * file and also copied beside the source as a .pat file. The temporary path then goes to
 * XmlPatternReader, which fills a PatternModel, and PatternModelBuilder builds the document
 * geometry. Finally the temporary file is deleted, the Top view is maximised and the view zooms to
 * extents.
 */
using System;
using System.Runtime.InteropServices;
using Rhino.Commands;
using Rhino.UI;
using Eto.Forms;
using Rhino;
using OpenMcdf;
using System.IO;
using Rhino.Display;

namespace JPatternImport
{

    [Guid("69ff95e2-b2c2-41f2-8e4f-be597c887fd0")]
    public class ImportShoe : Rhino.Commands.Command
    {
        /// <summary>
        /// Assigned by the constructor, so Instance returns the most recently constructed command.
        /// </summary>
        static private ImportShoe _instance;

        public ImportShoe()
        { _instance = this; }

        ///<summary>The only instance of this command.</summary>
        public static ImportShoe Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "J_ImportShoe";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("The {0} command will import 'shoe' file.", EnglishName);

            Eto.Forms.OpenFileDialog dialog = new Eto.Forms.OpenFileDialog();
            dialog.Filters.Add(new FileFilter("Shoe files (*.shoe)", ".shoe"));
            DialogResult result = dialog.ShowDialog(RhinoEtoApp.MainWindow);

            if (result != DialogResult.Ok)
            {
                return Result.Cancel;
            }
            // LoadFile returns the temporary file path on success and "" on any failure, which
            // cancels the command here.
            string strMessage = LoadFile(dialog.FileName);
            if (string.IsNullOrEmpty(strMessage))
                return Result.Cancel;
            // Create a new model instance
            PatternModel model = new PatternModel(doc);
            // The reader must fill the model before the builder reads it, so this order is
            // required.
            XmlPatternReader reader = new XmlPatternReader(model);
            var rc = reader.InputFile(strMessage);

            if (rc)
            {
                var builder = new PatternModelBuilder(doc, model); 
                rc = builder.Build();
                if (!rc)
                    return Result.Cancel;
            }
            // Only the temporary copy is removed; the .pat written beside the source stays.
            File.Delete(strMessage);
            // Maximises the first view whose main viewport is named "Top"; break stops at that
            // match.
            foreach (RhinoView view in doc.Views)
            {
                if (view.MainViewport.Name == "Top")
                {
                    view.Maximized = true;
                    break;
                }
            }

            doc.Views.ActiveView.ActiveViewport.ZoomExtents();
            return Result.Success;
        }


        //from the file.shoe, get the pattern stream to a file.pat

        private string LoadFile(string fileName)
        {
            // Builds the side copy's path from the source path, so a.shoe in some folder gives
            // a.pat in the same folder.
            string pathDirectory = Path.GetDirectoryName(fileName);
            string strName = Path.GetFileNameWithoutExtension(fileName);
            var path = Path.Combine(pathDirectory, strName + ".pat");

            var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            try
            {
                var cs = new CompoundFile(stream);

                CFStorage rootStorage = cs.RootStorage;
                string pattern = "pattern";

                CFStorage fileStorage = rootStorage.GetStorage(pattern);
                if (fileStorage != null)
                {
                    var item = fileStorage.GetStream("pattern.pat");
                    byte[] fileContent = item.GetData();
                    // Path.GetTempFileName creates an empty file with a unique name, which is why
                    // FileMode.Open succeeds on the next line.
                    var tempPath = Path.GetTempFileName();
                    FileStream streamToDataLayer = new FileStream(tempPath, FileMode.Open, FileAccess.Write);
                    if (streamToDataLayer != null)
                    {
                        streamToDataLayer.Write(fileContent, 0, fileContent.Length);
                        streamToDataLayer.Flush();
                        streamToDataLayer.Close();
                        // Overwrites any existing .pat of the same name, because the overwrite
                        // argument is true.
                        File.Copy(tempPath, path, true);
                        return tempPath;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception raised while reading or writing is shown to the user, and the
                // method then returns "".
                MessageBox.Show("Internal error: " + e.Message, "ERROR", MessageBoxButtons.OK, MessageBoxType.Error);
            }
            finally
            {
                // Runs on every path, including the early return, so the source file handle is
                // always released.
                stream.Close();
            }
            return "";
        }
    }
}
