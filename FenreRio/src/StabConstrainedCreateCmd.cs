/*
 * Holds two stab commands. The first creates a constrained chain, evaluates and registers it, and
 * then builds a stab on top of it. Its settings go through the dialog or macro prompts that
 * StabCreateCmd.StabCreation shares. The second converts selected stabs into individual
 * intersection or free stabs. It copies their part membership and regenerates any dependent
 * multi-object nodes on the new stabs. It then deletes the old stab's objects and those of its
 * dependants.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Input;

namespace FenreRio
{

    [CommandStyle(Style.ScriptRunner)]
    [Guid("fe17aaa7-dd13-4835-9c30-c462cc2249ac")]
    public class StabConstrainedCreateCmd : ExceptionSafeCommand
    {
        static StabConstrainedCreateCmd _instance;
        public StabConstrainedCreateCmd()
        {
            _instance = this;
        }

        public static StabConstrainedCreateCmd Instance => _instance;
        public override string EnglishName => "J_StabConstrainedCreate";
        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\stab.html#constrain";

        protected override Result SafeRun(RhinoDoc doc,
            RunMode mode)
        {
            // The chain is built by the legacy chain command, which asks the user about automatic
            // upnodes. A null result means the chain was cancelled or not created.
            ConstrainedChainNode chainNode = ConstrainedChainCreateLegacyCmd.Instance.CreateChain(doc, mode, ConstrainedChainCreateLegacyCmd.AutomaticUpnodesMode.Ask);

            if (chainNode == null)
            {
                return Result.Failure;
            }

            chainNode.CleanUp();

            // The chain must evaluate successfully before it can serve as the stab's parent.
            // Otherwise it is deleted and the command fails.
            if (!chainNode.EvaluateNode())
            {
                return Utility.DeleteNodeAndReturnFailure(chainNode, doc);
            }

            NodeRegistry.RegisterNode(chainNode);

            doc.Views.Redraw();

            // The stab kind is read under StabCreateCmd.KindKey but from this command's own
            // Settings, so the stored kind here is separate from that command's. Distance is the
            // default.
            StabNode stabNode = StabNode.Create(chainNode,
                Settings.GetEnumValue(StabCreateCmd.KindKey, MultiObjectNode.Sort.Distance));

            // Because of short-circuiting, the stab is evaluated only if settings entry succeeded.
            if (StabCreateCmd.StabCreation(stabNode, Settings, doc, mode) != Result.Success
                || !stabNode.EvaluateNode())
            {
                // On failure both objects are removed. The chain's Rhino object is deleted
                // explicitly, and the stab node goes through the failure helper, which also
                // supplies the return value.
                Utility.DeleteRhinoObject(doc, chainNode.RhinoId);
                return Utility.DeleteNodeAndReturnFailure(stabNode, doc);
            }

            NodeRegistry.RegisterNode(stabNode);

            // Runs after the stab is registered, so the chain is drawn above the stab geometry.
            Utility.BringToFront(doc, chainNode);

            doc.Views.Redraw();

            return Result.Success;
        }
    }
    public class StabConvertCmd : ExceptionSafeCommand
    {
        static StabConvertCmd _instance;
        public StabConvertCmd()
        {
            _instance = this;
        }

        public static StabConvertCmd Instance => _instance;
        public override string EnglishName => "J_StabConvert";
        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\stab.html#convert";

        protected override Result SafeRun(RhinoDoc doc,
            RunMode mode)
        {
            // Several selected objects can resolve to the same stab. Keying on RhinoId ensures
            // each stab is converted once.
            HashSet<Guid> alreadyPickedObject = new HashSet<Guid>();
            var stabsToConvert = new List<StabNode>();

            using (NodeLocker.AllExcept<StabNode>(doc))
            {
                using (var go = new CustomGetObject(doc, mode))
                {
                    go.SetCommandPrompt(I18n.Tr("Please select stab to convert"));
                    // A maximum of -1 allows any number of objects, with at least one required.
                    if (go.GetMultiple(1, -1) != GetResult.Object)
                    {
                        return Result.Cancel;
                    }

                    for (var i = 0; i < go.ObjectCount; i++)
                    {
                        if (go.GetNodeAt(i, true) is StabNode stabNode && !alreadyPickedObject.Contains(stabNode.RhinoId))
                        {
                            stabsToConvert.Add(stabNode);
                            alreadyPickedObject.Add(stabNode.RhinoId);
                        }
                    }
                }
            }

            // Cancel is returned when none of the selected objects was a stab.
            if(stabsToConvert.Count == 0)
            {
                return Result.Cancel;
            }

            // Each stab is converted on its own. A failed conversion only prints a message, and
            // the command still reports Success.
            for(int i = 0;i<stabsToConvert.Count; i++)
            {
                if(!ConvertStab(doc, stabsToConvert[i]))
                {
                    RhinoApp.WriteLine(I18n.Tr("Cannot convert stab group"));
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Replaces one stab with standalone stab nodes placed at its offset centres. It returns
        /// false if there is no parent curve, if a centre cannot be projected onto the curve, or if
        /// any new node fails to evaluate. Nodes that do evaluate are still registered, and the old
        /// objects are deleted in every case except the missing-curve case.
        /// </summary>
        bool ConvertStab(RhinoDoc doc, StabNode stabNode)
        {
            var intersections = new List<StabIntersectionNode>();
            var allEval = true;

            //Get the parent curve
            var parentCurve = stabNode.GetParentGeometry();

            if(parentCurve == null)
            {
                return false;
            }

            // Every pattern part that lists the old stab is collected, so each new stab can be
            // added to the same parts.
            var partManager = IxdeTo.Parts.PartManager.AcquireFromDoc(doc);
            var partNodes = new List<IxdeTo.Parts.PatternPart>();

            //Find all the parts
            var partNames = stabNode.GetPartNames();

            foreach(var partName in partNames)
            {
                var part = partManager.Get(partName);

                if(part is IxdeTo.Parts.PatternPart pPart)
                {
                    partNodes.Add(pPart);
                }
            }

            //Get all the centers for the old stab
            var cnts = stabNode.CreateOffsettedCenters(parentCurve, "");

            //if offset is 0, those are actually intersection. Otherwise the user can
            //already have the intersection like normal.
            if (stabNode.OffsetValue != 0)
            {
                // With a nonzero offset the centres lie off the curve, so each becomes a free stab
                // at that point with the old radius.
                foreach (var cnt in cnts)
                {
                    intersections.Add(StabIntersectionNode.CreateFreeStab(doc,
                        cnt,
                        stabNode.Radius));
                }
            }
            else
            {

                var currentParam = 0.0;

                foreach(var cnt in cnts)
                {
                    // Each centre is projected onto the parent curve within 0.1. A centre farther
                    // away than that produces no stab and marks the conversion as incomplete.
                    if(parentCurve.ClosestPoint(cnt, out currentParam, 0.1))
                    {
                        // After the 90° turn about Z the tangent lies across the curve in the XY
                        // plane. The line from cnt+tan to cnt−tan therefore crosses the parent at
                        // the centre, and with a unit tangent it is 2 units long.
                        var tan = parentCurve.TangentAt(currentParam);
                        //Make a perpendicular line to parent tangent
                        tan.Rotate(Math.PI * 0.5, Rhino.Geometry.Vector3d.ZAxis);
                        //One way to set the line
                        var line1Id = doc.Objects.AddLine(cnt + tan,
                            cnt - tan);

                        var line1Obj = Utility.FindObject(doc, line1Id);

                        // The new cutting line becomes a node, and the intersection stab is
                        // defined between that line and the old stab's parent object.
                        var isect = StabIntersectionNode.Create(NodeRegistry.AcquireNode(doc,
                            line1Obj,
                            false),
                            stabNode.ParentObjectId);
                        isect.Radius = stabNode.Radius;

                        intersections.Add(isect);

                    }
                    else
                    {
                        allEval = false;
                    }
                }
            }

            // Only nodes that evaluate are registered and added to the parts. Failed ones are left
            // out and make the result false.
            foreach(var isect in intersections)
            {
                if(isect.EvaluateNode())
                {
                    NodeRegistry.RegisterNode(isect);

                    foreach(var part in partNodes)
                    {
                        part.AddNode(isect);
                    }
                }
                else
                {
                    allEval = false;
                }
            }

            var objsToDelete = new List<Guid>();

            //Check if stab isect sequess or multiplier exists
            foreach(var depId in stabNode.Dependant)
            {
                // Only dependants that are multi-object nodes, such as sequences or multipliers,
                // are regenerated, with the new stabs as their parents. Other dependants are
                // ignored here.
                var seqNode = NodeRegistry.Get<MultiObjectNode>(doc, depId);

                if(seqNode != null)
                {
                    //Generate for parents list
                    seqNode.GenerateForParentList(new List<PatternNode>(intersections));
                    objsToDelete.AddRange(seqNode.ObjectIdList);
                }
            }

            // The old stab's own objects are deleted together with those collected from its
            // dependants.
            objsToDelete.AddRange(stabNode.ObjectIdList);

            foreach(var obj in objsToDelete)
            {
                Utility.DeleteRhinoObject(doc, obj);
            }

            return allEval;

        }
    }
}
