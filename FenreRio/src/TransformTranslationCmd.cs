/*
 * Creates translated copies of selected curves. After the curve selection and an optional
 * reference point pick, TransformUtils.CreateNodes builds a transform node for each selection.
 * TransformUtils.TransformTranslation then asks for the displacement. An unset vector means the
 * user aborted, so every node is detached. Otherwise each node takes the vector and is evaluated,
 * then registered or detached.
 */
using System.Collections.Generic;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

// ReSharper disable once CheckNamespace
namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("a6fbe0f7-3e05-470b-a9f3-2e8cff4cbf6b")]
    public class TransformTranslationCmd : ExceptionSafeCommand
    {
        static TransformTranslationCmd _instance;
        public TransformTranslationCmd()
        {
            _instance = this;
        }
        ///<summary>The only instance of the TransformTranslationCmd command.</summary>
        public static TransformTranslationCmd Instance => _instance;

        public override string EnglishName => "J_TransformTranslation";
        protected override string CommandContextHelpUrl => Utility.DocPath + @"\Pattern\transform.html#translation";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            List<CurveObject> baseCurveObjs = new List<CurveObject>();
            using (CustomGetObject getObj = new CustomGetObject(doc, mode))
            {
                getObj.SetCommandPrompt(I18n.Tr("Please select the base lines to duplicate and translate"));
                getObj.GroupSelect = true;
                GetResult res = getObj.GetMultiple(1, 0);
                if (res != GetResult.Object)
                    return Result.Cancel;

                // Only CurveObjects are kept from the selection; if none are left, the command
                // cancels.
                for (int i = 0; i < getObj.ObjectCount; i++)
                {
                    if (getObj.ObjectAt(i).Object() is CurveObject rhObj)
                        baseCurveObjs.Add(rhObj);
                }
            }

            if (baseCurveObjs.Count == 0)
                return Result.Cancel;

            // Stays Unset when the point prompt ends without a point and without Cancel, and is
            // passed on unchanged as the start point.
            Point3d startPoint = Point3d.Unset;
            using (GetPoint gp = new GetPoint())
            {
                gp.SetCommandPrompt(I18n.Tr("Pick reference point for translation"));
                GetResult res = gp.Get();
                if (res == GetResult.Point)
                    startPoint = gp.Point();
                else if (res == GetResult.Cancel)
                    return Result.Cancel;
            }

            Point3d originalStartPoint = startPoint;
            List<ITransformLike> transformNodes = TransformUtils.CreateNodes(doc, baseCurveObjs);
            Vector3d translation = TransformUtils.TransformTranslation(new TransformUtils.Data
            {
                BaseCurveObjs = baseCurveObjs,
                StartPoint = originalStartPoint
            });
            // Vector3d.Unset is the abort signal from the translation prompt; the nodes created
            // above are detached before cancelling.
            if (translation == Vector3d.Unset)
            {
                foreach (ITransformLike transformNode in transformNodes)
                {
                    transformNode.LostObjectConnection(doc);
                }
                return Result.Cancel;
            }

            bool lostConnection = false;
            doc.Objects.UnselectAll();
            foreach (ITransformLike transformNode in transformNodes)
            {
                transformNode.Translation = translation;
                // Each node gets the same vector. Nodes that evaluate are registered, and failures
                // are detached and reported once after the loop.
                if (transformNode.EvaluateNode(""))
                    NodeRegistry.RegisterNode(transformNode as PatternNode, true);
                else
                {
                    transformNode.LostObjectConnection(doc);
                    lostConnection = true;
                }
            }
            if (lostConnection)
                RhinoApp.WriteLine(I18n.Tr("Some objects were not transformed"));
            doc.Views.Redraw();
            return Result.Success;

        }


    }
}
