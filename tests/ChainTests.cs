using System;
using System.Collections.Generic;
using System.Linq;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Tests
{
	/// <summary>The chain, boundary and constrained-chain commands not run by DraftingCommandsTests.</summary>
	public class ChainTests : IDisposable
	{
		readonly RhinoDoc m_doc = PlugInHost.Begin();
		readonly HashSet<Guid> m_before;
		readonly HashSet<string> m_partsBefore;

		public ChainTests()
		{
			m_before = new HashSet<Guid>(m_doc.Objects.Select(o => o.Id));
			m_partsBefore = new HashSet<string>(PartManager.AcquireFromDoc(m_doc).Select(p => p.Name));
			m_doc.Objects.UnselectAll();
		}

		public void Dispose()
		{
			var parts = PartManager.AcquireFromDoc(m_doc);
			foreach (var name in parts.Select(p => p.Name).Where(n => !m_partsBefore.Contains(n)).ToList()) parts.Remove(name);
			// deleted outside a command: the check runs at the next command's end, here with the check off
			DeleteChecker.Get().DisableChecking();
			foreach (var o in m_doc.Objects.ToList())
				if (!m_before.Contains(o.Id)) m_doc.Objects.Delete(o.Id, true);
			PlugInHost.Run("_SelNone");
			DeleteChecker.Get().EnableChecking();
		}

		List<T> New<T>() where T : PatternNode =>
			NodeRegistry.GetAllActive<T>(m_doc).Where(n => !m_before.Contains(n.RhinoId) && m_doc.Objects.FindId(n.RhinoId) != null).Cast<T>().ToList();

		Curve Geometry(Guid id) => (Curve)m_doc.Objects.FindId(id).Geometry;

		string Run(string script) { m_doc.Objects.UnselectAll(); return PlugInHost.Run(script); }

		static void Near(double x, double y, Point3d p) => Assert.True(p.DistanceTo(new Point3d(x, y, 0)) < 1e-3, p.ToString());

		Guid Line(double x0, double y0, double x1, double y1)
		{
			var id = m_doc.Objects.AddCurve(new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)));
			NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(id), true);
			return id;
		}

		/// <summary>Picks of three crossing lines (y offset dy): down l1 at x=0, along h at y=10, down l2 at x=20.</summary>
		string Picks(out Guid l1, out Guid h, out Guid l2, double dy = 0)
		{
			l1 = Line(0, dy - 5, 0, dy + 15); h = Line(-5, dy + 10, 25, dy + 10); l2 = Line(20, dy + 15, 20, dy - 5);
			return $"{l1}@0,{dy + 5},0 {h}@10,{dy + 10},0 {l2}@20,{dy + 5},0 ";
		}

		/// <summary>Ends the legacy pick loop, takes no automatic up-nodes, and leaves out the first and last curves.</summary>
		const string Constrained = "\"\" \"\" First=No Last=No \"\" ";

		// Both chain commands join the picks into one open chain (an undone legacy pick is left out);
		// a cancelled pick leaves nothing.
		[Fact]
		public void ChainCreateAndChainCreateLegacyJoinThePickedCurves()
		{
			Run("J_ChainCreate " + Picks(out _, out _, out _));
			Assert.Empty(New<ChainCurveNode>());
			Run("J_ChainCreate " + Picks(out _, out _, out _) + "\"\"");
			Run("J_ChainCreateLegacy " + Picks(out _, out _, out _, 30) + Line(15, 27, 25, 27) + "@22,27,0 Undo \"\" \"\"");
			var chains = New<ChainCurveNode>().Select(n => Geometry(n.RhinoId)).OrderBy(c => c.PointAtStart.Y).ToList();
			Assert.Equal(2, chains.Count);
			Assert.All(chains, c => Assert.Equal(50, c.GetLength(), 3));
			Near(0, -5, chains[0].PointAtStart); Near(20, -5, chains[0].PointAtEnd);
			Near(0, 25, chains[1].PointAtStart); Near(20, 25, chains[1].PointAtEnd);
		}

		// A click past the last link's constrain point drops that link, not a notch picked after it.
		[Fact]
		public void ChainCreateLegacyClickOnTheLastLinkDropsItAfterANotchPick()
		{
			var picks = Picks(out _, out var h, out var l2);
			Run($"J_NotchCreate {h} Sort=Distance Shape=V Width=2 Height=3 \"\" Distance=10 Hook=FromStart \"\"");
			var notch = New<NotchNode>().Single();
			var at = Geometry(notch.RhinoId).PointAtNormalizedLength(0.5);
			Run($"J_ChainCreateLegacy {picks}{notch.RhinoId}@{at.X},{at.Y},0 {l2}@20,0,0 \"\" \"\"");
			var chain = New<ChainCurveNode>().Single();
			Assert.Equal(40 - 2 + 2 * Math.Sqrt(10), Geometry(chain.RhinoId).GetLength(), 3);
		}

		[Fact]
		public void BoundaryCreateLegacyClosesThePickedSides()
		{
			var a = Line(-5, 0, 25, 0); var b = Line(20, -5, 20, 15); var c = Line(25, 10, -5, 10); var d = Line(0, 15, 0, -5);
			var output = Run($"J_BoundaryCreateLegacy {a}@5,0,0 {b}@20,5,0 {c}@10,10,0 {d}@0,5,0 \"\" \"\"");
			var curve = Geometry(Assert.Single(New<BoundaryNode>()).RhinoId);
			Assert.True(curve.IsClosed, output);
			Assert.Equal(60, curve.GetLength(), 3);
			Assert.Equal(new BoundingBox(0, 0, 0, 20, 10, 0), curve.GetBoundingBox(true));
		}

		// A cancelled edit puts the chain back, an edit drops a picked curve, pushing the notches
		// adds the notch on a chain curve, and an edit that drops every curve deletes the chain.
		[Fact]
		public void ChainEditAndPushAllNotchesChangeTheChain()
		{
			Run("J_ChainCreate " + Picks(out var l1, out var h, out var l2) + "\"\"");
			var chain = New<ChainCurveNode>().Single();
			Run($"J_ChainEdit {chain.RhinoId} {l2}@20,5,0");
			Assert.Equal(50, Geometry(chain.RhinoId).GetLength(), 3);
			Run($"J_ChainEdit {chain.RhinoId} {l2}@20,5,0 \"\"");
			Assert.Equal(40, Geometry(chain.RhinoId).GetLength(), 3);
			Run($"J_NotchCreate {h} Sort=Distance Shape=V Width=2 Height=3 \"\" Distance=10 Hook=FromStart \"\"");
			var notch = New<NotchNode>().Single();
			Run("J_ChainPushAllNotches " + chain.RhinoId);
			Assert.Contains(chain.GetUpNodes(), n => n.RhinoId == notch.RhinoId);
			Assert.Equal(40 - 2 + 2 * Math.Sqrt(10), Geometry(chain.RhinoId).GetLength(), 3);
			Run($"J_ChainEdit {chain.RhinoId} {l1}@0,5,0 {h}@10,10,0 \"\"");
			Assert.Empty(New<ChainCurveNode>());
		}

		// The boundary is mirrored across its right side into one twice as wide.
		[Fact]
		public void BoundaryUnfoldMirrorsTheBoundaryAcrossTheFoldSide()
		{
			var a = Line(0, 0, 20, 0); var b = Line(20, 0, 20, 10); var c = Line(20, 10, 0, 10); var d = Line(0, 10, 0, 0);
			Run($"J_BoundaryCreate {a}@5,0,0 {b}@20,5,0 {c}@10,10,0 {d}@0,5,0 \"\"");
			var boundary = New<BoundaryNode>().Single();
			Run($"J_BoundaryUnfold {boundary.RhinoId} {b}");
			var curve = Geometry(boundary.RhinoId);
			Assert.True(curve.IsClosed);
			Assert.Equal(100, curve.GetLength(), 3);
			Assert.Equal(new BoundingBox(0, 0, 0, 40, 10, 0), curve.GetBoundingBox(true));
		}

		// Each enclosed area becomes a boundary in a part of its own.
		[Fact]
		public void AutoBoundaryBooleanPutsABoundaryForEachAreaInANewPart()
		{
			var ids = new[] { Line(-5, 0, 25, 0), Line(20, -5, 20, 15), Line(25, 10, -5, 10), Line(0, 15, 0, -5), Line(10, -5, 10, 15) };
			Run("J_AutoBoundaryBoolean " + string.Join(" ", ids) + " \"\"");
			var boundaries = New<BoundaryNode>().OrderBy(n => Geometry(n.RhinoId).GetBoundingBox(true).Min.X).ToList();
			Assert.Equal(2, boundaries.Count);
			Assert.Equal(new BoundingBox(0, 0, 0, 10, 10, 0), Geometry(boundaries[0].RhinoId).GetBoundingBox(true));
			Assert.Equal(new BoundingBox(10, 0, 0, 20, 10, 0), Geometry(boundaries[1].RhinoId).GetBoundingBox(true));
			var parts = PartManager.AcquireFromDoc(m_doc).OfType<PatternPart>().Where(p => !m_partsBefore.Contains(p.Name)).ToList();
			Assert.Equal(2, parts.Count);
			Assert.All(boundaries, b => Assert.Single(parts, p => p.Nodes.Contains(b)));
		}

		// A chain on a mirrored curve follows the mirror onto the new axis; kept, the original
		// stays and a copy moves.
		[Fact]
		public void ChainChangeMirrorAxisMovesTheMirroredCurveToTheNewAxis()
		{
			var h = Line(0, 0, 30, 0); var v = Line(5, -5, 5, 5); var axis = Line(10, -10, 10, 10); var axis2 = Line(12, -10, 12, 10);
			Run($"J_MirrorCreate {v} {axis} \"\"");
			var mirror = New<MirrorNode>().Single();
			Run($"J_ChainCreate {h}@3,0,0 {mirror.RhinoId}@15,3,0 \"\"");
			var chain = New<ChainCurveNode>().Single();
			Run($"J_ChainChangeMirrorAxis {chain.RhinoId} DeleteOriginal=No \"\" {axis} {axis2}");
			Near(15, 5, Geometry(chain.RhinoId).PointAtEnd);
			Near(19, 5, Geometry(New<ChainCurveNode>().Single(n => n != chain).RhinoId).PointAtEnd);
			Run($"J_ChainChangeMirrorAxis {chain.RhinoId} \"\" {axis} {axis2}");
			var curve = Geometry(chain.RhinoId);
			Assert.Equal(24, curve.GetLength(), 3);
			Near(19, 5, curve.PointAtEnd);
		}

		// The three replace commands each swap curves of the chain for others; a curve to replace
		// with no replacement, or chains with no curve in common, change nothing.
		[Fact]
		public void ReplaceCommandsSwapCurvesOfTheChain()
		{
			Run("J_ChainCreate " + Picks(out var l1, out var h, out var l2) + "\"\"");
			var chain = New<ChainCurveNode>().Single();
			var l3 = Line(15, 15, 15, -5); var l4 = Line(10, 15, 10, -5); var h2 = Line(-5, 8, 25, 8);
			Run("J_ChainCreate " + Picks(out _, out _, out _, 30) + "\"\"");
			var other = New<ChainCurveNode>().Single(n => n != chain);
			Assert.Contains("no lines in common", Run($"J_ReplaceChainCurve {chain.RhinoId} {other.RhinoId} \"\" {l2} {l3}"));
			Assert.Contains("does not match", Run($"J_ReplaceMultipleCurves {chain.RhinoId} \"\" {l2} \"\""));
			Assert.Equal(50, Geometry(chain.RhinoId).GetLength(), 3);
			Run($"J_ReplaceChainCurve {chain.RhinoId} \"\" {l2} {l3}");
			Assert.Equal(new BoundingBox(0, -5, 0, 15, 10, 0), Geometry(chain.RhinoId).GetBoundingBox(true));
			Run($"J_ReplaceMultipleCurves {chain.RhinoId} \"\" {l3} {l4} \"\"");
			Assert.Equal(new BoundingBox(0, -5, 0, 10, 10, 0), Geometry(chain.RhinoId).GetBoundingBox(true));
			// the source run ends on Escape (its prompt takes no Enter), the target run is a legacy chain
			var output = Run($"J_ChainReplaceSub {chain.RhinoId} {h}@5,10,0 Escape {h2}@5,8,0 \"\"");
			var curve = Geometry(chain.RhinoId);
			Assert.True(Math.Abs(curve.GetLength() - 36) < 1e-3, output);
			Assert.Equal(new BoundingBox(0, -5, 0, 10, 8, 0), curve.GetBoundingBox(true));
		}

		// A replacement that reaches only one neighbour is refused and leaves the chain's links as they were.
		[Fact]
		public void ChainReplaceSubRefusedKeepsTheChainLinks()
		{
			Run("J_ChainCreate " + Picks(out _, out var h, out _) + "\"\"");
			var chain = New<ChainCurveNode>().Single();
			var h3 = Line(-5, 8, 15, 8);
			Assert.Contains("Impossible to edit", Run($"J_ChainReplaceSub {chain.RhinoId} {h}@5,10,0 Escape {h3}@5,8,0 \"\""));
			Assert.True(chain.EvaluateNode());
			Assert.Equal(50, Geometry(chain.RhinoId).GetLength(), 3);
		}

		[Fact]
		public void ConstrainedChainCreateLegacyConstrainsTheChainByTheLeftOutCurves()
		{
			Run("J_ConstrainedChainCreateLegacy " + Picks(out var l1, out _, out var l2) + Constrained);
			var chain = New<ConstrainedChainNode>().Single();
			var curve = Geometry(chain.RhinoId);
			Near(0, 10, curve.PointAtStart); Near(20, 10, curve.PointAtEnd);
			Assert.Equal(l1, chain.StartIsectObj);
			Assert.Equal(l2, chain.EndIsectObj);
		}

		// New start and end curves are taken; picking a curve again, or cancelling the end pick,
		// keeps the curve with its crossing (the end curve u crosses the chain twice).
		[Fact]
		public void ConstrainedChainEditTakesNewEndsAndKeepsThoseNotChanged()
		{
			Run("J_ConstrainedChainCreate " + Picks(out var l1, out _, out _) + "\"\" Start=Yes End=Yes \"\"");
			var chain = New<ConstrainedChainNode>().Single();
			var l3 = Line(5, 15, 5, -5);
			var u = m_doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(20, 15, 0), new Point3d(20, -5, 0), new Point3d(22, -5, 0), new Point3d(22, 15, 0) }));
			NodeRegistry.AcquireNode(m_doc, m_doc.Objects.FindId(u), true);
			foreach (var (script, x0) in new[] { ($"{l3}@5,5,0 {u}@20,5,0", 5), ($"{l1}@0,5,0 {u}@20,5,0", 0), ($"{l1}@0,5,0", 0) })
			{
				Run($"J_ConstrainedChainEdit {chain.RhinoId} \"\" " + script);
				var curve = Geometry(chain.RhinoId);
				Near(x0, 10, curve.PointAtStart); Near(20, 10, curve.PointAtEnd);
			}
		}

		// Notches, stabs and decorations are each put on a constrained chain made for them.
		[Fact]
		public void NotchStabAndDecorationConstrainedCreatePutTheirItemsOnTheNewChain()
		{
			var settings = FenreRio.NotchConstrainedCreateCmd.Instance.Settings;
			bool countBased = settings.GetBool("isCountBased", false); double distance = settings.GetDouble("distance", 20);
			settings.SetBool("isCountBased", false); settings.SetDouble("distance", 5);
			try { Run("J_NotchConstrainedCreate " + Picks(out _, out _, out _) + Constrained); }
			finally { settings.SetBool("isCountBased", countBased); settings.SetDouble("distance", distance); }
			var chain = New<ConstrainedChainNode>().Single();
			Assert.Equal(new[] { 0.0, 5, 10, 15, 20 }, New<NotchNode>().Select(n => Math.Round(Geometry(n.RhinoId).GetBoundingBox(true).Center.X, 3)).OrderBy(x => x));
			Assert.All(New<NotchNode>(), n => Assert.Equal(chain.RhinoId, n.ParentObjectId));

			Run("J_StabConstrainedCreate " + Picks(out _, out _, out _, 30) + Constrained
				+ "Method=Number \"\" numberOfStabs=3 distanceFromStart=5 distanceFromEnd=5 diameter=1 offsetValue=0 \"\"");
			var stab = New<StabNode>().Single();
			Assert.Equal(3, stab.ObjectIdList.Count);
			Assert.Equal(New<ConstrainedChainNode>().Single(n => n != chain).RhinoId, stab.ParentObjectId);

			var square = m_doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(200, 0, 0), new Point3d(202, 0, 0), new Point3d(202, 2, 0), new Point3d(200, 2, 0), new Point3d(200, 0, 0) }));
			Run($"J_DecorationConstrainedCreate {square} \"\" " + Picks(out _, out _, out _, 60) + Constrained
				+ "Method=Number \"\" numberOfDecs=3 distanceFromStart=5 distanceFromEnd=5 \"\"");
			var decoration = New<DecorationNode>().Single();
			var xs = decoration.ObjectIdList.Select(id => Math.Round(Geometry(id).GetBoundingBox(true).Center.X, 1)).OrderBy(x => x);
			Assert.Equal(new[] { 5.0, 10, 15 }, xs);
			Assert.Equal(3, New<ConstrainedChainNode>().Count);
		}

		// The nested simple cut takes the whole new chain.
		[Fact]
		public void SimpleCutConstrainedCreateCutsTheNewChain()
		{
			var output = Run("J_SimpleCutConstrainedCreate " + Picks(out _, out _, out _) + "\"\" First=No Last=No \"\"");
			var cut = New<SimpleCutNode>();
			Assert.True(cut.Count == 1, output);
			var chain = New<ConstrainedChainNode>().Single();
			Assert.Equal(chain.RhinoId, cut[0].ParentObjectId);
			var curve = Geometry(cut[0].RhinoId);
			Near(0, 10, curve.PointAtStart); Near(20, 10, curve.PointAtEnd);
		}
	}
}
