/*
 * Selects every active node whose runtime type matches that of one node the user picks. The pick
 * is limited to points and curves. NodeRegistry maps the picked Rhino object to its node, and each
 * active node of that type in the document is then selected; a multi-object node is selected
 * through all of its ids.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using IxdeTo;


namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("0E37D935-D2E8-4436-885A-7945CB96E874")]
    public class SelectNodesCmd : ExceptionSafeCommand
    {
        static SelectNodesCmd _instance = null;
        public SelectNodesCmd()
        {
            _instance = this;
        }

        public static SelectNodesCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_Select"; }
        }

        protected override string CommandContextHelpUrl
        {
            get { return Utility.DocPath + "\\Utility\\selectnodes.html"; }
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            PatternNode selNode;

            using (CustomGetObject go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Please select pattern object of the type you want to select all"));
                go.ChangeGeometryFilter(ObjectType.Point | ObjectType.Curve);
                if (go.Get() != GetResult.Object)
                    return Result.Cancel;

                // An object with no registered node ends with Cancel, not Failure.
                selNode = NodeRegistry.Get(doc, go.Obj.Id);
                if (selNode == null)
                {
                    RhinoApp.WriteLine(I18n.Tr("Selected object is not a pattern entity"));
                    return Result.Cancel;
                }
            }

            // GetType returns the concrete runtime class of the picked node, not the declared
            // PatternNode type.
            Type type = selNode.GetType();
            foreach(var node in NodeRegistry.GetAllActiveSpecific(Utility.GetIdFromDoc(doc), type))
            {
                MultiObjectNode multi = node as MultiObjectNode;
                if (multi != null)
                    doc.Objects.Select(multi.ObjectIdList);
                else
                    doc.Objects.Select(node.RhinoId);
            }

            // Redraws so the new selection is visible at once.
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
