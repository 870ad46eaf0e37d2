/*
 * Saves the document's whole grading state to a file chosen by the user. Interactive runs show a
 * save dialog preset to the document name and the .jgt extension, and scripted runs read the path
 * as a string. An empty name is rejected; otherwise the processor serializes itself through a
 * PatternWriter on that path.
 */
using System;
using System.IO;
using IxdeTo;
using IxdeTo.Grade;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("5b1e786d-cebe-4dab-8519-6b608d972540")]
    public class SaveGradingInfoCmd : GenericGradeCommand
    {
        ///<summary>The only instance of this command.</summary>
        private static SaveGradingInfoCmd _instance;
        public SaveGradingInfoCmd()
        {
            _instance = this;
        }
        
        ///<summary>The only instance of the SaveGradingInfoCmd command.</summary>
        public static SaveGradingInfoCmd Instance
        {
            get { return _instance; }
        }

        /// <inheritdoc />
        public override string EnglishName
        {
            get
            {
                return "J_SaveGradingInfo";
            }
        }

        /// <inheritdoc />
        protected override string CommandContextHelpUrl
        {
            get { return Path.Combine(Utility.DocPath, "Grade", "gradetable.html#save_load"); }
        }

        ///<returns>command result</returns>
        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            GradeProcessor processor = GradeProcessor.FromDoc(doc);
            // The document name without its extension becomes the dialog's initial file name.
            string fileName = Path.GetFileNameWithoutExtension(doc.Name);
            if (mode == RunMode.Interactive)
            {
                SaveFileDialog sf = new SaveFileDialog();
                sf.DefaultExt = ".jgt";
                sf.Filter = "Zalmedex grading table|*.jgt";
                sf.FileName = fileName;
                // Cancelling the dialog ends the command without writing anything.
                if (sf.ShowSaveDialog())
                    fileName = sf.FileName;
                else return Result.Failure;
            }
            else
            {
                using (GetString gstr = new GetString())
                {
                    gstr.SetCommandPrompt("Set the output file");
                    if (gstr.Get() != GetResult.String)
                        return Result.Failure;
                    fileName = gstr.StringResult();
                }
            }
            // Catches an empty path from either branch before any file is opened.
            if (string.IsNullOrEmpty(fileName))
            {
                RhinoApp.WriteLine(I18n.Tr("Please enter a valid file name"));
                return Result.Failure;
            }
            // The writer is disposed at the end of the block, which ends the write to that path.
            using (var writer = new PatternWriter(fileName))
            {
                processor.Write(writer);
            }
            return Result.Success;
        }
    }
}
