/*
 * Runs the inherited ChoseOrCreateCenter with true and registers the undo data it returns under
 * its own label; a false result gives Cancel and registers nothing.
 */
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace FenreRio
{
    public class CreatePromoteSoleCenterCmd : PromoteSoleCenterCmd
    {
        static CreatePromoteSoleCenterCmd _instance;
        public CreatePromoteSoleCenterCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the CreatePromoteSoleCenterCmd command.</summary>
        public static CreatePromoteSoleCenterCmd Instance => _instance;

        public override string EnglishName => "J_CreatePromoteSoleCenter";

        protected override string CommandContextHelpUrl
        {
            get
            {
                return System.IO.Path.Combine(Utility.DocPath, "Grade", "gradeutils.html#promote");
            }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var gradeProcessor = GradeProcessor.FromDoc(doc);
            if (ChoseOrCreateCenter(doc, mode, gradeProcessor, true, out var undoData))
            {
                RegisterUndo(doc, "Create and promote sole center", undoData);
                return Result.Success;
            }
            return Result.Cancel;
        }

        /// <summary>
        /// Undo and redo are left entirely to the base class, which receives the tag
        /// ChoseOrCreateCenter produced.
        /// </summary>
        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
        }
    }
}
