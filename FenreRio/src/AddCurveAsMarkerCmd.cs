/*
 * Turns picked curves into marker nodes on every part currently selected in the parts panel.
 * SafeRun gets the document's PartManager and the panel selection, asks for curves, then calls
 * MarkerOnPart for each part and curve pair. Each marker that evaluates goes into its own new
 * Rhino group and is registered. MarkerOnPart trims the picked curve to the part's external
 * boundary with a ConstrainedChainNode built from the curve–boundary intersections. It falls back
 * to the untrimmed curve when they don't intersect or the constrained node fails to evaluate.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI.Gumball;
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino.Collections;

namespace FenreRio
{
    public class AddCurveAsMarkerCmd : ExceptionSafeCommand
    {
	///<summary>The only instance of this command.</summary>
	public static AddCurveAsMarkerCmd Instance { get; private set; }

	public AddCurveAsMarkerCmd()
	{
	    Instance = this;
	}

	public override string EnglishName
	{ get { return "J_MarkerAddCrvToPart"; } }

	protected override string CommandContextHelpUrl => System.IO.Path.Combine(Utility.DocPath, "Parts", "removeupnodes.html#marker");

	protected override Result SafeRun(RhinoDoc doc, RunMode mode)
	{
	    uint docId = Utility.GetIdFromDoc(doc);
	    // Without a part manager for this document there are no parts to attach markers to, so the
	    // command cancels before prompting.
	    if (!PartManager.ExistsForDoc(docId))
		return Result.Cancel;
	    PartManager pm = PartManager.AcquireFromDocId(docId);
	    IPartPanel partpanel = JPanels.GetPanel(JPanels.PanelType.Parts, doc);
	    if (partpanel == null)
		return Result.Failure;
	    // Part names come from the panel's current selection; an empty selection ends with Nothing
	    // before any curve is requested.
	    var listofNames = partpanel.GetSelectedPartNames(pm);
	    if (listofNames.Count < 1)
		return Result.Nothing;
	    List<PatternNode> selected;
	    using (CustomGetObject go = new CustomGetObject(doc, mode))
	    {
		go.SetCommandPrompt(I18n.Tr("Select the line to add as marker"));
		if (go.GetMultiple(0, -1) != GetResult.Object)
		    return Result.Nothing;

		selected = go.GetNodes(true);
	    }

	    if (selected == null || selected.Count == 0)
		return Result.Failure;

	    // Every selected part is paired with every picked curve, so 2 parts and 3 curves attempt 6
	    // markers.
	    foreach (PatternPart selectedpart in listofNames)
	    {
		foreach (PatternNode basenode in selected)
		{
		    var marker = MarkerOnPart(doc, selectedpart, basenode);
		    if (marker == null)
		    {
			// A failed marker only logs the part name; the loop goes on with the remaining pairs.
			RhinoApp.WriteLine(I18n.Tr("Cannot add marker on part") + ": " + selectedpart.Name);
		    }
		    else
		    {
			if (marker.EvaluateNode())
			{
			    // Each marker gets a fresh group; its own id is added to its Siblings and the
			    // group index is stored on the node.
			    int groupIndex = doc.Groups.Add();
			    doc.Groups.ChangeGroupName(groupIndex, "Markers group");
			    doc.Groups.AddToGroup(groupIndex, marker.RhinoId);
			    marker.Siblings.Add(marker.RhinoId);
			    marker.GroupIndex = groupIndex;
			    NodeRegistry.RegisterNode(marker);
			}
		    }
		}
	    }
	    return Result.Success;
	}

	public MarkerNode MarkerOnPart(RhinoDoc doc, PatternPart part, PatternNode basenode)
	{

	    // A part without an external boundary cannot take a marker; the null returned here becomes
	    // the "Cannot add marker" message in SafeRun.
	    var boundary = part.GetExternalBoundary();
	    if (boundary == null)
	    {
		return null;
	    }
	    PatternNode chosenNode = basenode;
	    var curve = basenode.GetCachedCurve();
	    var boundaryCrv = boundary.GetCachedCurve();

	    CurveIntersections intersections;

	    // Intersection tolerance is 0.01; with no intersection chosenNode stays the picked curve.
	    bool curveIntersect = FastIntersection.CurveCurve(curve, boundaryCrv, out intersections, 0.01);

	    if (curveIntersect)
	    {
		Interval crvDom = curve.Domain;
		var constrained = ConstrainedChainNode.Create(doc);
		// One crossing means one end of the curve lies inside the boundary; the hint goes halfway
		// between the crossing and that end. Example: domain [0,10], crossing at 4 gives endT 2
		// and startT 7; if the point at 2 is inside, the hint is 2, otherwise 7.
		if (intersections.Count == 1)
		{
		    var evt = intersections[0];

		    double endT = (crvDom.Min + evt.ParameterA) / 2;
		    double startT = (crvDom.Max + evt.ParameterA) / 2;

		    var endPt = curve.PointAt(endT);

		    var crvContainment = boundaryCrv.Contains(endPt, Plane.WorldXY, 0.01);

		    PatternNode bNodeEnd;
		    double bNodeEndParam;
		    bNodeEnd = boundary.GetNodeForPoint(boundaryCrv.PointAt(evt.ParameterB), out bNodeEndParam);
		    if (crvContainment == PointContainment.Inside)
		    {
			constrained.PushHint(basenode.RhinoId, endT);
		    }
		    else
		    {
			constrained.PushHint(basenode.RhinoId, startT);
		    }
		    // When the curve's start lies outside the boundary, the crossing becomes the start
		    // constraint, otherwise the end constraint, with 0.01 added to the boundary parameter
		    // in both cases.
		    if (boundaryCrv.Contains(curve.PointAtStart, Plane.WorldXY, 0.01) != PointContainment.Inside)
		    {
			constrained.SetStartConstraint(bNodeEnd.RhinoId, bNodeEndParam + 0.01);
		    }
		    else
		    {
			constrained.SetEndConstraint(bNodeEnd.RhinoId, bNodeEndParam + 0.01);
		    }
		}
		else
		{
		    // With two or more crossings only the first two are used. Crossings at curve
		    // parameters 3 and 7 test t = 5; if that point is inside, the span between them is
		    // kept, bounded by the first crossing as start and the second as end.
		    var evtA = intersections[0];
		    var evtB = intersections[1];

		    double midT = (evtA.ParameterA + evtB.ParameterA) / 2;
		    var midPt = curve.PointAt(midT);

		    if (boundaryCrv.Contains(midPt, Plane.WorldXY, 0.01) == PointContainment.Inside)
		    {
			constrained.PushHint(basenode.RhinoId, midT);

			PatternNode node1;
			double param1;
			node1 = boundary.GetNodeForPoint(boundaryCrv.PointAt(evtA.ParameterB), out param1);
			constrained.SetStartConstraint(node1.RhinoId, param1);

			PatternNode node2;
			double param2;
			node2 = boundary.GetNodeForPoint(boundaryCrv.PointAt(evtB.ParameterB), out param2);
			constrained.SetEndConstraint(node2.RhinoId, param2);

		    }
		}
		// The constrained node replaces the picked curve as the marker's source only after it
		// evaluates; it is registered here before MarkerNode.Create uses it.
		if (constrained.EvaluateNode())
		{
		    NodeRegistry.RegisterNode(constrained);
		    chosenNode = constrained;
		}
	    }

	    return MarkerNode.Create(chosenNode);
	}

    }
}
