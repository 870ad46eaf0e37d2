using IxdeTo.Parts;
using IxdeTo.PostProcess;
using netDxf;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IxdeTo
{
	/// <summary>
	/// Static helpers that read a DXF file through netDxf and turn its entities into Rhino curves
	/// grouped into pattern parts.
	/// </summary>
	public static class DxfImporter
	{
		/// <summary>
		/// DxfDocument.Load is wrapped in a try since it can crash the application
		/// with certain dxf
		/// </summary>
		private static DxfDocument SafeOpenDxfFile(string filename)
		{
			DxfDocument documemt;

			try
			{
				documemt = netDxf.DxfDocument.Load(filename);
			}
			catch (Exception ex)
			{
				RhinoApp.WriteLine(I18n.Tr("Couldn't read selected dxf"));
				Logger.Error("Exception loading dxf file: " + ex.Message + "\n" + ex.StackTrace);
				return null;
			}
			return documemt;
		}

		/// <summary>
		/// Returns true if the file can be read. Will show a warning dialog
		/// if the version can't be read. showMessageBox is there in case
		/// we are calling the function outside of the main thread
		/// </summary>
		public static bool CheckValidVersion(string fileName, bool showMessageBox)
		{
			// this is a helper method determines if the dxf file is version R14 or above
			// since is the version we are using for the pattern exchange
			bool isBinary = false;
			// Unknown is the fallback, so if the version check returns without setting a value the
			// file is rejected by the comparison below.
			var dxfVersion = DxfVersion.Unknown;
			try
			{
#pragma warning disable
				dxfVersion = DxfDocument.CheckDxfFileVersion(fileName, out isBinary);
#pragma warning restore
			}
			catch (Exception ex)
			{
				Logger.Error("Couldn't retrieve dxf version: " + ex.Message + "\n" + ex.StackTrace);
				return false;
			}
			// The comparison relies on the DxfVersion enum being ordered, so any version older
			// than R14 fails here.
			if (dxfVersion < DxfVersion.AutoCad14)
			{
				string message = I18n.Tr("Only AutoCadR14 and higher dxf versions are supported");
				message += "\n";
				message += I18n.Tr("You can try opening the file directly with Rhinoceros, though existing parts will not be automatically detected.");
				// Pass showMessageBox as false off the UI thread; the same text then goes to the
				// command line instead of a dialog.
				if (showMessageBox)
				{
					Dialogs.ShowMessage(message, I18n.Tr("Warning"), ShowMessageButton.OK, ShowMessageIcon.Warning);
				}
				else
				{
					RhinoApp.WriteLine(message);
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the names the user can pick from, as layer names or block names depending on the
		/// config. An out-of-range config index or an unreadable file gives an empty list.
		/// </summary>
		public static List<string> GetPartNames(string filename, int configIndex)
		{
			List<string> nameList = new List<string>();
			List<ExportConfig> configs = ExportConfManager.GetConfigs<ExportConfManager.DxfConfig>();
			if (!(configs.Count > configIndex && configs[configIndex] is ExportConfManager.DxfConfig config))
			{
				return nameList;
			}

			DxfDocument dxf = SafeOpenDxfFile(filename);
			if (dxf == null)
			{
				RhinoApp.WriteLine(I18n.Tr("Couldn't read selected dxf"));
				Logger.Error("DxfDocument.Load returned null");
				return nameList;
			}

			if (config.UseLayers)
			{
				foreach (netDxf.Tables.Layer layer in dxf.Layers)
				{
					nameList.Add(layer.Name);
				}
			}
			else
			{
				// Blocks without entities are left out because importing them would produce no
				// curves.
				foreach (Block block in dxf.Blocks)
				{
					if (block.Entities.Count > 0)
					{
						nameList.Add(block.Name);
					}
				}
			}
			return nameList;
		}

		/// <summary>
		/// Converts the selected dxf into Rhino objects and creates patterns for
		/// the specified part list. If null it will import all the curves in the dxf
		/// as parts
		/// </summary>
		public static bool Import(RhinoDoc doc, string filename, int configIndex, List<string> partList)
		{
			List<ExportConfig> configs = ExportConfManager.GetConfigs<ExportConfManager.DxfConfig>();
			if (!(configs.Count > configIndex && configs[configIndex] is ExportConfManager.DxfConfig config))
			{
				return false;
			}
			DxfDocument dxf = SafeOpenDxfFile(filename);
			if (dxf == null)
			{
				RhinoApp.WriteLine(I18n.Tr("Couldn't read selected dxf"));
				Logger.Error("DxfDocument.Load returned null");
				return false;
			}

			// Every name already in the document starts in partSet. Names touched by a layer
			// import are removed, so only those parts get a boundary at the end.
			PartManager partMan = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc));
			HashSet<string> partSet = new HashSet<string>();
			foreach (PartLike part in partMan)
			{
				partSet.Add(part.Name);
			}
			// Existing parts are deactivated so that only the newly imported parts stay active.
			foreach (PatternPart part in partMan.GetActiveParts())
			{
				part.IsActive = false;
			}

			if (config.UseLayers)
			{
				foreach (Polyline2D polyline in dxf.Entities.Polylines2D)
				{
					// A null partList means everything is imported, while an empty list imports
					// nothing.
					if (partList != null && !partList.Contains(polyline.Layer.Name))
					{
						continue;
					}

					if (partSet.Contains(polyline.Layer.Name + "-" + polyline.Color.Index))
					{
						partSet.Remove(polyline.Layer.Name + "-" + polyline.Color.Index);
					}

					EntitiesToCurve(doc, polyline, partMan, polyline.Layer.Name, config);
				}

				foreach (Polyline3D polyline in dxf.Entities.Polylines3D)
				{
					if (partList != null && !partList.Contains(polyline.Layer.Name))
					{
						continue;
					}
					if (partSet.Contains(polyline.Layer.Name + "-" + polyline.Color.Index))
					{
						partSet.Remove(polyline.Layer.Name + "-" + polyline.Color.Index);
					}
					EntitiesToCurve(doc, polyline, partMan, polyline.Layer.Name, config);
				}

				foreach (Spline spline in dxf.Entities.Splines)
				{
					if (partList != null && !partList.Contains(spline.Layer.Name))
					{
						continue;
					}
					if (partSet.Contains(spline.Layer.Name + "-" + spline.Color.Index))
					{
						partSet.Remove(spline.Layer.Name + "-" + spline.Color.Index);
					}
					EntitiesToCurve(doc, spline, partMan, spline.Layer.Name, config);
				}

				foreach (netDxf.Entities.Circle circle in dxf.Entities.Circles)
				{
					if (partList != null && !partList.Contains(circle.Layer.Name))
					{
						continue;
					}
					if (partSet.Contains(circle.Layer.Name + "-" + circle.Color.Index))
					{
						partSet.Remove(circle.Layer.Name + "-" + circle.Color.Index);
					}
					EntitiesToCurve(doc, circle, partMan, circle.Layer.Name, config);
				}
			}
			else
			{
				// In block mode partSet is never pruned. Any block part whose name already existed
				// in the document gets no boundary.
				foreach (Block block in dxf.Blocks)
				{
					string partName = block.Name;
					if (partList == null || partList.Contains(partName))
					{
						foreach (EntityObject entity in block.Entities)
						{
							EntitiesToCurve(doc, entity, partMan, partName, config);
						}
					}
				}
			}

			// Iterates all parts, including those created during this import, and outlines every
			// one not marked as pre-existing.
			foreach (PartLike part in partMan)
			{
				if (!partSet.Contains(part.Name))
				{
					// Dxfs have no concept of outside or inside contour
					// JPattern parts are going to be non-gradeable wireframes
					// since we can't crate a grainline or add notches.
					// We create a boundary at least to make them gradeable
					CreateBoundary(partMan, part.Name);
				}
			}
			doc.Views.ActiveView.ActiveViewport.ZoomExtents();
			return true;
		}

		/// <summary>
		/// DXF generic function dispatcher
		/// Checks the type of the entity and redirects it to the appropiate method
		/// Only the basic 4: 2D polyline, 3D polyline, circle and spline, are supported
		/// </summary>
		private static void EntitiesToCurve(RhinoDoc doc, EntityObject entity, PartManager partMan, string partName, ExportConfManager.DxfConfig config)
		{
			// In layer mode one layer splits into a part per colour index, for example layer
			// "Front" with colour 3 becomes "Front-3". The same name is then used when checking
			// partSet.
			string correctedPartName = partName;
			if (config.UseLayers)
			{
				correctedPartName = partName + "-" + entity.Color.Index;
			}

			// Acquire is used so that several entities with the same name all land in one part.
			PatternPart part = partMan.Acquire(correctedPartName);
			List<Point3d> points = new List<Point3d>();
			switch (entity.Type)
			{
				case EntityType.Polyline3D:
					Polyline3D polyline3d = entity as Polyline3D;
					foreach (Vector3 vertex in polyline3d.Vertexes)
					{
						// Z is dropped so every imported curve lies flat in the XY plane.
						Point3d p = new Point3d(vertex.X, vertex.Y, 0);
						points.Add(p);
					}
					AddPointToMarkAsClosed(ref points, polyline3d.IsClosed);
					PolylineCurve curve = new PolylineCurve(points);
					CurveObject cObj3d = Utility.FindObject(doc, doc.Objects.AddCurve(curve)) as CurveObject;
					SetToEntityColor(entity, cObj3d, config);

					PatternNode cNode3d = NodeRegistry.AcquireNode(doc, cObj3d, false);
					part.AddNode(cNode3d);
					break;
				case EntityType.Polyline2D:
					Polyline2D polyline2d = entity as Polyline2D;
					foreach (Polyline2DVertex vertex in polyline2d.Vertexes)
					{
						Point3d p = new Point3d(vertex.Position.X, vertex.Position.Y, 0);
						points.Add(p);
					}
					AddPointToMarkAsClosed(ref points, polyline2d.IsClosed);
					curve = new PolylineCurve(points);
					CurveObject cObj2d = Utility.FindObject(doc, doc.Objects.AddCurve(curve)) as CurveObject;
					SetToEntityColor(entity, cObj2d, config);

					PatternNode cNode2d = NodeRegistry.AcquireNode(doc, cObj2d, false);
					part.AddNode(cNode2d);
					break;
				case EntityType.Spline:
					Spline spline = entity as Spline;
					foreach (Vector3 vertex in spline.ControlPoints)
					{
						Point3d p = new Point3d(vertex.X, vertex.Y, 0);
						points.Add(p);
					}
					AddPointToMarkAsClosed(ref points, false, 0);
					// NurbsCurve.Create sets uniform knots and unit weights. The loops below
					// overwrite both with the DXF values, so the point count and degree must match
					// the spline.
					NurbsCurve nurbs = NurbsCurve.Create(spline.IsClosedPeriodic, (int)spline.Degree, points);

					// knot vector fixing
					// netDXF returns a vector knot of degree+ControlPoints+1 length.
					// rhino nurbs curves use a vector of degree+ControlPoints-1
					// we just cutoff the first and last knot which seem to be pretty useless
					for (int i = 1; i < spline.Knots.Length - 1; ++i)
					{
						// An example with 4 control points and degree 3 gives netDxf 8 knots and
						// Rhino 6, so knots 1 to 6 are copied to indices 0 to 5.
						nurbs.Knots[i - 1] = spline.Knots[i];
					}
					for (int i = 0; i < spline.ControlPoints.Length; ++i)
					{
						nurbs.Points[i] = new ControlPoint(nurbs.Points[i].Location, spline.Weights[i]);
					}

					CurveObject scObj = Utility.FindObject(doc, doc.Objects.AddCurve(nurbs)) as CurveObject;
					SetToEntityColor(entity, scObj, config);

					PatternNode cSplNode = NodeRegistry.AcquireNode(doc, scObj, false);
					part.AddNode(cSplNode);
					break;
				case EntityType.Circle:
					netDxf.Entities.Circle circle = entity as netDxf.Entities.Circle;
					Point3d center = new Point3d(circle.Center.X, circle.Center.Y, 0);

					// A circle becomes a stab node instead of a curve. It is evaluated and
					// registered before being added to the part so that its geometry exists first.
					StabIntersectionNode stabNode = StabIntersectionNode.CreateFreeStab(doc, center, circle.Radius);

					// no need to offset with sewing margin
					// the stab will be source for the perimeter nodes
					stabNode.EvaluateNode("");
					NodeRegistry.RegisterNode(stabNode, true);

					part.AddNode(stabNode);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Appends the first point again so the polyline closes, either when the entity is flagged
		/// closed or when its ends are within sqrt(tol), about 0.01. Curves with fewer than 3
		/// points, or whose ends already coincide, are not changed.
		/// </summary>
		private static void AddPointToMarkAsClosed(
			ref List<Point3d> points,
			bool isMarkedClosed,
			double tol = 0.0001,
			double eps = 1e-15)
		{
			if (points.Count < 3)
			{
				return;
			}
			Point3d first = points[0];
			Point3d last = points[points.Count - 1];

			if (first.DistanceTo(last) < eps)
			{
				return;
			}

			// tol is compared against the squared distance, so the effective gap is its square
			// root.
			if (isMarkedClosed || first.DistanceToSquared(last) < tol)
			{
				points.Add(points[0]);
			}
		}

		private static void SetToEntityColor(EntityObject entity, RhinoObject curveObj, ExportConfManager.DxfConfig config)
		{
			// ColorFromObject is needed, otherwise the object colour set next would be ignored in
			// favour of the layer colour.
			curveObj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
			curveObj.Attributes.ObjectColor = entity.Color.ToColor();
			curveObj.CommitChanges();
		}

		/// <summary>
		/// Creates a boundary from the Node with the biggest perimeter (most outer)
		/// in a Part
		/// </summary>
		private static void CreateBoundary(PartManager partMan, string partName)
		{
			// Dxfs have no concept of outside or inside contour
			// JPattern parts are going to be non-gradeable wireframes
			// since we can't create a grainline or add notches.
			// We create a boundary at least to make them gradeable
			PatternPart part = partMan.Get(partName) as PatternPart;
			// The largest closed non-boundary curve by area is taken as the outer contour. Open
			// curves are never picked, and if none are closed no boundary is made.
			double area = 0;
			RhinoDoc doc = RhinoDoc.ActiveDoc;
			PatternNode node = null;
			foreach (PatternNode n in part.Nodes)
			{
				if (n is BoundaryNode)
				{
					continue;
				}

				if (n.GetCachedCurve().IsClosed)
				{
					double nArea = MathHelper.CurveArea(n.GetCachedCurve());
					if (nArea > area)
					{
						area = nArea;
						node = n;
					}
				}
			}

			if (node == null)
			{
				return;
			}

			Interval domain = node.GetCachedCurve().Domain;
			BoundaryNode boundary = BoundaryNode.Create(doc);
			// The hint starts the boundary on the chosen node at the start of its domain.
			boundary.PushHint(node.RhinoId, domain.T0);
			boundary.CleanUp();
			boundary.EvaluateNode("");
			// The boundary is registered before it is added to the part, in the same order used
			// for stab nodes.
			NodeRegistry.RegisterNode(boundary, true);
			part.AddNode(boundary);
		}
	}
}
