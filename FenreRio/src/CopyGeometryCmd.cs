/*
 * Replaces the geometry of a target curve with a copy of a source curve. The copy takes the
 * target's parameter domain, so the target keeps its parameter range. The target is picked while
 * NodeLocker locks nodes other than base curves. Picking the same object twice, or anything that
 * is not a curve, cancels.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
    public class CopyGeometryCmd : ExceptionSafeCommand
    {
        private static CopyGeometryCmd _instance;

        public CopyGeometryCmd()
        {
            _instance = this;
        }

        public static CopyGeometryCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_CopyGeometry"; }
        }

        protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + "\\Utility\\copygeometry.html";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            Rhino.DocObjects.RhinoObject sourceObject;

            using (var go = new IxdeTo.CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(IxdeTo.I18n.Tr("Select the geometry to copy"));

                // Preselected objects are not accepted; the source must be picked at this prompt.
                go.EnablePreSelect(false, false);
                if (go.Get() != GetResult.Object || go.Obj == null)
                {
                    return Result.Cancel;
                }
                sourceObject = go.Obj;
            }

            Rhino.DocObjects.RhinoObject targetObject;

            // The lock lasts only for the target pick and is released when this using block ends.
            using (var locker = IxdeTo.NodeLocker.LockNodesExceptBaseCurves(doc))
            {
                using (var go = new IxdeTo.CustomGetObject(doc, mode))
                {
                    go.SetCommandPrompt(IxdeTo.I18n.Tr("Select the object to change"));


                    go.DisablePreSelect();
                    if (go.Get() != GetResult.Object || go.Obj == null)
                    {
                        return Result.Cancel;
                    }
                    targetObject = go.Obj;
                }
            }

            if (targetObject.Id == sourceObject.Id)
            {
                IxdeTo.Logger.Warning("Source and target of match are the same object");
                return Result.Cancel;
            }

            var sourceCrv = sourceObject.Geometry as Curve;
            var targetCrv = targetObject.Geometry as Curve;
            if (sourceCrv == null || targetCrv == null)
            {
                IxdeTo.Logger.Error("Selected geometry is not a curve");
                return Result.Cancel;
            }

            var newC = sourceCrv.DuplicateCurve();
            // For example, a source on [0,1] copied onto a target on [0,10] gets [0,10].
            newC.Domain = targetCrv.Domain;
            doc.Objects.Replace(targetObject.Id, newC);

            return Result.Success;
        }
    }
}
