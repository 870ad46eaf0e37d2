/*
 * Provides a base for grading commands: it runs the subclass's Exec only when the document has a
 * grade processor with a valid table, and stores that processor in m_processor for Exec to use. It
 * also adds helpers to toggle center display during assignment and to force point object snapping
 * temporarily. Undo unpins all graded lines before base handling.
 */
namespace FenreRio
{
    using IxdeTo;
    using IxdeTo.Grade;
    using Rhino;
    using Rhino.ApplicationSettings;
    using Rhino.Commands;
    using Rhino.Geometry;
    using Rhino.Input;
    using Rhino.Input.Custom;

    public abstract class GenericGradeCommand : ExceptionSafeCommand
    {
        bool m_snapshotIsEnable;
        OsnapModes m_previousState;

        protected sealed override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            if (!GradeProcessor.ExistsForDoc(doc))
            {
                RhinoApp.WriteLine(I18n.Tr("No grading information for current model"));
                return Result.Cancel;
            }

            // m_processor is set before Exec runs, so subclasses can rely on it being non-null
            // there.
            m_processor = GradeProcessor.FromDoc(doc);
            if (!m_processor.IsTableValid(false))
            {
                RhinoApp.WriteLine(I18n.Tr("There is no valid grading table"));
                return Result.Cancel;
            }

            return Exec(doc, mode);
        }
        protected internal abstract Result Exec(RhinoDoc doc, RunMode mode);
        protected GradeProcessor m_processor;

        protected void CenterHideShowRedraw(RhinoDoc doc, bool showHide = false)
        {
            GradeProcessor.ShowDuringAssignment = showHide;
            doc.Views.Redraw();
        }

        /// <summary>
        /// Call with true before false: the true call saves the snap state and modes that the false
        /// call restores. Snapping is switched off again only if it was off before.
        /// </summary>
        protected void ToggleSnapPoint(bool active)
        {
            if (active)
            {
                m_snapshotIsEnable = ModelAidSettings.Osnap;
                ModelAidSettings.Osnap = true;

                m_previousState = ModelAidSettings.OsnapModes;
                ModelAidSettings.OsnapModes = OsnapModes.Point;
            }
            else
            {
                ModelAidSettings.OsnapModes = m_previousState;
                if (!m_snapshotIsEnable)
                    ModelAidSettings.Osnap = false;
            }
        }
        /// <summary>
        /// Undo unpins graded lines before base handling; redo passes through unchanged.
        /// </summary>
        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            if(!isRedo)
                GradedLinePinningConduit.UnpinAll(doc);
            base.UndoRedo(isRedo, doc, tag);
        }
    }
}
