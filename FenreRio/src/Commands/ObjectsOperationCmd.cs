/*
 * Runs a hidden, script-only command that applies a chosen operation to a set of object ids, which
 * other code fills in beforehand through TargetObjIds via the static Instance. The Operation
 * option defaults to DeleteObjects, and pressing Enter accepts it. DeleteObjects removes each
 * listed id while a status-bar progress meter runs. On success the id set is cleared, so each run
 * consumes the ids queued before it; a cancelled option prompt returns early and leaves the ids in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Input;
using Rhino.Input.Custom;
using Parts = IxdeTo.Parts;

namespace FenreRio.Commands
{
    [CommandStyle(Rhino.Commands.Style.Hidden)]
    public class ObjectsOperationCmd : ExceptionSafeCommand
    {
        static ObjectsOperationCmd _instance;
        public static ObjectsOperationCmd Instance
        {
            get { return _instance; }
        }
        public HashSet<Guid> TargetObjIds { get; set; } = new HashSet<Guid>();
        public ObjectsOperationCmd()
        {
            _instance = this;
        }
        public override string EnglishName { get { return "J_ObjectsOperation"; } }
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            if (mode == RunMode.Interactive)
            {
                RhinoApp.WriteLine(I18n.Tr("This command is intened for scripted use only"));
                return Result.Failure;
            }
            var op = Operation.DeleteObjects;
            using (var go = new GetOption())
            {
                var opIndex = go.AddOptionEnumList<Operation>("Operation", op);
                go.AcceptNothing(true);
                var res = go.Get();
                // Each option pick updates op and re-prompts. The loop ends on Enter (nothing
                // accepted) or on Cancel.
                while (res == GetResult.Option)
                {
                    if (go.OptionIndex() == opIndex) op = go.GetSelectedEnumValue<Operation>();
                    res = go.Get();
                }
                if (res == GetResult.Cancel) return Result.Cancel;
            }

            if (op == Operation.DeleteObjects)
            {
                DeleteObjects(doc);
            }

            TargetObjIds.Clear();
            return Result.Success;
        }
        public enum Operation
        {
            None,
            DeleteObjects
        }
        void DeleteObjects(RhinoDoc doc)
        {
            // The meter runs from 0 to the number of ids, and each deletion advances it by one
            // because the update is relative.
            Rhino.UI.StatusBar.ShowProgressMeter(0, TargetObjIds.Count, I18n.Tr("Deleting objects"), true, true);
            foreach (var id in TargetObjIds)
            {
                doc.Objects.Delete(id, false);
                Rhino.UI.StatusBar.UpdateProgressMeter(1, false);
            }
            Rhino.UI.StatusBar.HideProgressMeter();
        }
    }
}
