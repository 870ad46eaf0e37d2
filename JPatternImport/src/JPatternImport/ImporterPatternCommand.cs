/*
 * A Rhino command that imports a .pat file. The chosen file goes to XmlPatternReader, which fills
 * a PatternModel, and PatternModelBuilder then builds the document geometry from it. Cancelling
 * the file dialog or a failed build returns Cancel.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Eto.Forms;
using IxdeTo;
namespace JPatternImport
{

    [Guid("05ee371f-01c1-4912-bead-043f105f9409")]
    public class ImporterPatternCommand : Rhino.Commands.Command
    {
        public ImporterPatternCommand()
        { Instance = this; }

        /// <summary>
        /// Set by the constructor; the setter is private so no other code can replace it.
        /// </summary>
        public static ImporterPatternCommand Instance
        {
            get;
            private set;
        }

        public override string EnglishName => "J_ImportPattern";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {

            RhinoApp.WriteLine("The {0} command will import 'pat' file.", EnglishName);
            bool rc = false;

            // Read or build exceptions are printed and logged rather than rethrown, and execution
            // continues to the zoom and returns Success.
            try
            {
                // The using block disposes the dialog on every exit, including the early Cancel
                // returns.
                using (Eto.Forms.OpenFileDialog dialog = new Eto.Forms.OpenFileDialog())
                {
                    dialog.Filters.Add(new FileFilter("Pattern files (*.pat)", ".pat"));
                    DialogResult result = dialog.ShowDialog(RhinoEtoApp.MainWindow);
                    if (result != DialogResult.Ok)
                    {
                            return Result.Cancel;
                    }

                    // Create a new model instance
                    PatternModel model = new PatternModel(doc);
                    XmlPatternReader reader = new XmlPatternReader(model);
                    rc = reader.InputFile(dialog.FileName);

                    if (rc)
                    {
                        var builder = new PatternModelBuilder(doc, model);
                        rc = builder.Build();
                        if (!rc)
                            return Result.Cancel;
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Couldn't read given file");
                Logger.Error(ex.Message + "\n" + ex.StackTrace);
            }
            doc.Views.ActiveView.ActiveViewport.ZoomExtents();
            return Result.Success;

        }
    }
}
