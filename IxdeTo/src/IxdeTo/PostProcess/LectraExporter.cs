/*
 * Exports pattern parts to a Lectra-style .l2n file built as a DXF document, and writes a
 * companion .xch text file of metadata next to it. Export checks that every size holds the same
 * set of parts and builds a fixed DxfConfig. It then writes either one size through the base
 * single-size path or every part once per size into one DxfDocument. AddPart extends the base
 * block with a nest curve, a name and size label, and an anchor point. Each geometry kind goes to
 * a layer named by a fixed code string from GetGenericLayer. The stab-layer mapping in
 * s_stabLayers is cleared at the start of each export so radii are assigned afresh.
 */
using Eto.Drawing;
using IxdeTo.Parts;
using netDxf;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Tables;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using Point = Rhino.Geometry.Point;

namespace IxdeTo.PostProcess
{
	class LectraExporter : DxfExporter
	{
		/// <summary>
		/// Name given to the fixed DxfConfig built in Export; AllowsCustomConfigs is false and
		/// GetConfigurations returns an empty list, so this is the only configuration used.
		/// </summary>
		public static string LectraConfigName = "#__LectraConfig__#";

		public override bool AllowsCustomConfigs => false;
		public override string FileFilter => I18n.Tr("Lectra machine file") + " (*.l2n)|*.l2n";
		public override string FileExtension => ".l2n";
		public override string Identifier => "LECTRA.l2n";
		public override bool SupportsNesting => false;

		public override List<ExportConfig> GetConfigurations()
		{
			return new List<ExportConfig>();
		}

		private Layer GetNestCurveLayer(DxfDocument doc)
		{
			return GetGenericLayer(doc, "21");
		}

		protected override Layer GetMarkersLayer(DxfDocument doc)
		{
			return GetGenericLayer(doc, "27");
		}

		private Layer GetExternalCutPathLayer(DxfDocument doc)
		{
			return GetGenericLayer(doc, "42");
		}

		private Layer GetInternalCutPathLayer(DxfDocument doc)
		{
			return GetGenericLayer(doc, "44");
		}

		/// <summary>
		/// Up to four distinct radii, rounded to 2 decimals, each get their own layer code in order
		/// of first appearance. For example, radii 1.004 and 1.001 both round to 1.0 and share the
		/// first code.
		/// </summary>
		protected override Layer GetStabsLayer(DxfDocument doc, double radius)
		{
			string layerName = "";
			double roundRadius = Math.Round(radius, 2);

			// A radius seen before keeps its earlier code, because the mapping persists across
			// calls until Export clears it.
			if (!s_stabLayers.ContainsKey(roundRadius))
			{
				int index = s_stabLayers.Count;
				if (index == 0)
					s_stabLayers[roundRadius] = "13";
				else if (index == 1)
					s_stabLayers[roundRadius] = "15";
				else if (index == 2)
					s_stabLayers[roundRadius] = "36";
				else if (index == 3)
					s_stabLayers[roundRadius] = "37";
				else
				{
					// Past four radii the new radius is not stored; it borrows the code of the
					// nearest stored radius. For example, with stored 1, 2, 3 and 4, a radius of
					// 2.6 maps to the code of 3.
					Logger.Warning("Too many different stab radiuses exporting to Lectra");
					double diff = double.MaxValue;
					foreach (double r in s_stabLayers.Keys)
					{
						double d = Math.Abs(r - roundRadius);
						if (d < diff)
						{
							layerName = s_stabLayers[r];
							diff = d;
						}
					}
				}
			}

			// Also catches radii just added above; the fallback branch leaves the key absent, so
			// its nearest-radius choice stands.
			if (s_stabLayers.ContainsKey(roundRadius))
				layerName = s_stabLayers[roundRadius];

			return GetGenericLayer(doc, layerName);
		}

		protected override Layer GetNotchesLayer(DxfDocument doc) => null;

		public override bool Export(string filename, RhinoDoc rhinoDoc, ExportConfig config,
			Dictionary<string, List<PatternPart>> sizePartMapping)
		{
			if (Utility.IsFileLocked(filename))
			{
				RhinoApp.WriteLine(I18n.Tr("The file cannot be accessed for writing. Close the file if already open."));

				return false;
			}

			// L2N format needs step grading, each size must contain the same pieces
			if (!CheckData(sizePartMapping))
			{
				Logger.Error("Cannot export L2N without N * M data");
				return false;
			}

			// Dictionary key order decides the size order in the file and which size's list serves
			// as the part prototypes.
			List<string> sizes = new List<string>(sizePartMapping.Keys);
			List<PatternPart> firstParts = sizePartMapping[sizes[0]];

			// config
			var cfg = new ExportConfManager.DxfConfig
			{
				Name              = LectraConfigName,
				AAMA              = true,
				UseLayers         = false,
				OneColorPerSize   = true,
				ExportPrintBox    = false,
				UseOnlyPolylines  = true,
				ExportLines       = false,
				ExportMarker      = false,
				ExportGrainLine   = true
			};

			// Reset so the stab radius-to-layer assignment reflects only this export.
			s_stabLayers.Clear();

			bool successFlag;
			// A single key that is null or empty means ungraded data. Clearing sizes makes
			// WriteXchFile fall back to the default "S1" size grade.
			if (sizes.Count == 1 && string.IsNullOrEmpty(sizes[0]))
			{
				sizes.Clear();

				// single size
				successFlag = ExportSingleSize(filename, rhinoDoc, cfg, "", firstParts);
			}
			else
			{
				// multiple sizes

				uint id = Utility.GetIdFromDoc(rhinoDoc);
				var dxfDoc = new DxfDocument(cfg.DocVersion);
				PartManager.AcquireFromDocId(id);

				// Parts are the outer loop, so all sizes of one part are added together before the
				// next part starts.
				foreach (PatternPart part in firstParts)
				{
					if (part == null) continue;

					foreach (string size in sizes)
					{
						AddPart(dxfDoc, rhinoDoc, part, cfg, size, Transform.Identity);
					}
				}

				try
				{
					dxfDoc.Save(filename);
					successFlag = true;
				}
				catch (IOException e)
				{
					Logger.Error(e.Message + "\n" + e.StackTrace);

					// On a save failure the .xch file is not written.
					return false;
				}
			}

			// .xch metadata file
			string xchFilePath = Path.ChangeExtension(filename, ".xch");
			// Runs after either branch, and its own write errors are only logged, so it cannot
			// change the returned result.
			WriteXchFile(xchFilePath, rhinoDoc, firstParts, sizes);

			return successFlag;
		}

		protected override Block AddPart(DxfDocument doc, RhinoDoc rhinodoc, PatternPart part,
			ExportConfManager.DxfConfig cfg, string size, Transform nestingTrans, Vector3d offset = new Vector3d())
		{
			// The base call is not given the offset; only the nest curve below uses it.
			Block block = base.AddPart(doc, rhinodoc, part, cfg, size, nestingTrans);

			var partManager = PartManager.AcquireFromDoc(rhinodoc);
			partManager.AcquireAssesser(part.Name);

			// add nest curve if any
			var nestCrv = NestingUtils.GetNestCurve(partManager, part.Name, size,out _);
			if (nestCrv != null)
			{
				var entity = CurveToEntity(nestCrv, cfg, offset);
				if (entity != null)
				{
					entity.Layer = GetNestCurveLayer(doc);
					block.Entities.Add(entity);
				}
			}

			// piece name
			Layer annotationLayer = GetGenericLayer(doc, "1");

			var printBoxes = part.GetPrintBoxes();
			// Bounding-box centre of this size, used when there is no print box and as the anchor
			// fallback.
			Point3d localCenter = part.GetBoundingBox(size, !cfg.ExportPrintBox).Center;
			Point3d piecenamePosition;

			if (printBoxes.Count != 0)
			{
				piecenamePosition = printBoxes[0].GetCachedCurve(size).PointAtStart;
			}
			else
			{
				piecenamePosition = localCenter;
			}
			
			var position = new Vector2(piecenamePosition.X, piecenamePosition.Y);
			var nameText = new Text("Piece Name: " + part.ActualName, position, 2)
			{
				Layer = annotationLayer
			};
			block.Entities.Add(nameText);
			
			var posOffset = new Vector2(0, -1);
			// posOffset * 2 is (0, -2), so the size label sits two units below the piece name,
			// matching the text height of 2.
			var sizePos = new Vector2(piecenamePosition.X, piecenamePosition.Y) + posOffset * 2;
			// Ungraded exports label the size "S1", the same name WriteXchFile uses for the size
			// grade.
			var sizeName = string.IsNullOrEmpty(size) ? "S1" : size;
			var sizeText = new Text("Size: " + sizeName, sizePos, 2)
			{
				Layer = annotationLayer
			};
			block.Entities.Add(sizeText);
			
			// alignment point
			var ptLayer = GetGenericLayer(doc, "9");
			var alignPoint = GetAlignmentPoint(part, size);
			// Point3d.Unset from GetAlignmentPoint means no alignment data, so the bounding-box
			// centre is used.
			var anchorPoint = alignPoint != Point3d.Unset ? alignPoint : localCenter;
			var point = new netDxf.Entities.Point(anchorPoint.X, anchorPoint.Y, 0)
			{
				Layer = ptLayer
			};
			block.Entities.Add(point);

			return block;
		}

		/// <summary>
		/// Returns the point found at AlignmentPointNormalizedLength along this size's external
		/// boundary, shifted by AlignmentVector. It returns Point3d.Unset when the vector is unset
		/// or the length is NaN.
		/// </summary>
		private Point3d GetAlignmentPoint(PatternPart part, string size)
		{
			Point3d anchorPoint = Point3d.Unset;
			Vector3d toAnchoVector = part.AlignmentVector;
			if (toAnchoVector != Vector3d.Unset && !double.IsNaN(part.AlignmentPointNormalizedLength))
			{
				anchorPoint = part.GetExternalBoundary().GetCachedCurve(size)
					.PointAtNormalizedLength(part.AlignmentPointNormalizedLength) + toAnchoVector;
			}

			return anchorPoint;
		}

		internal override bool AddBoundaries(DxfDocument doc, Layer layer, Block block, RhinoDoc rhinodoc,
				PatternPart part, string size, ExportConfManager.DxfConfig cfg,
				Vector3d layoutOffset, Transform nestingTrans)
		{
			var grade = Grade.GradeProcessor.FromDoc(rhinodoc);
			if (grade != null && !grade.IsTableValid())
				grade = null;
			
			// external
			BoundaryNode externalBoundary = part.GetExternalBoundary();
			// Without an external boundary nothing is added for the part and false is returned.
			if (externalBoundary == null) return false;

			// The size resolved from the external boundary is reused for every internal boundary
			// too.
			var actualSize = part.GetActualSize(size, externalBoundary);
			var externalLayer = GetExternalBoundariesLayer(doc);
			AddSingleBoundary(block, cfg, layoutOffset, externalBoundary, externalLayer, actualSize);

			Layer externalCutLayer = GetExternalCutPathLayer(doc);
			// Every boundary is written twice: once as its plain outline and once as its cut path
			// on the matching cut layer.
			AddCutPath(block, cfg, layoutOffset, externalBoundary, externalCutLayer, actualSize);

			// internal
			List<BoundaryNode> internalBoundaries = part.GetInternalBoundaries();

			Layer internalBoundariesLayer = GetInternalBoundariesLayer(doc);
			Layer internalCutPathLayer = GetInternalCutPathLayer(doc);
			
			foreach (var boundary in internalBoundaries)
			{
				AddSingleBoundary(block, cfg, layoutOffset, boundary, internalBoundariesLayer, actualSize);
				AddCutPath(block, cfg, layoutOffset, boundary, internalCutPathLayer, actualSize);
			}

			return true;
		}

		private void AddSingleBoundary(Block block, ExportConfManager.DxfConfig cfg, Vector3d layoutOffset,
			BoundaryNode node, Layer layer, string size)
		{
			Curve crv = node.GetPureCachedCurve(size);
			EntityObject entity = CurveToEntity(crv, cfg, layoutOffset);
			if (entity != null)
			{
				entity.Layer = layer;
				block.Entities.Add(entity);
			}
		}
		
		private void AddCutPath(Block block, ExportConfManager.DxfConfig cfg, Vector3d layoutOffset,
			BoundaryNode node, Layer layer, string size)
		{
			// When a boundary has no separate cut curves, its plain outline doubles as the cut
			// path. Otherwise each cut curve is written with its index, which sets its elevation.
			List<Curve> cutCurves = node.GetAllCutCurves(size);
			if (cutCurves.Count == 0)
			{
				var crv = node.GetPureCachedCurve(size);
				EntityObject entity = CurveToEntity(crv, cfg, layoutOffset);
				if (entity != null)
				{
					entity.Layer = layer;
					block.Entities.Add(entity);
				}
			}
			else
			{
				for (int i = 0; i < cutCurves.Count; i++)
				{
					var crv = cutCurves[i];
					EntityObject entity = CurveToEntity(crv, cfg, layoutOffset, i);
					if (entity != null)
					{
						entity.Layer = layer;
						block.Entities.Add(entity);
					}
				}
			}
		}

		/// <summary>
		/// Stabs are exported as plain points at the centre; radius only affects the layer chosen
		/// in GetStabsLayer.
		/// </summary>
		protected override EntityObject GetEntityForStab(Point3d center, double radius, Vector3d layoutOffset)
		{
			return new netDxf.Entities.Point(center.X, center.Y, 0);
		}

		protected override EntityObject CurveToEntity(Curve crv, ExportConfManager.DxfConfig cfg, Vector3d offset, int idx = -1)
		{
			// Curves shorter than 0.01 yield null unless ExportDegenerate is set. Every caller
			// skips null entities.
			if (crv.IsShort(0.01) && !cfg.ExportDegenerate)
			{
				return null;  // discard degenerative geometry
			}

			var polyline = GeometryUtility.CurveToPolyline(crv);
			List<Vector2> vertices = new List<Vector2>();
			for (int i = 0; i < polyline.PointCount; i++)
			{
				var point = polyline.Point(i);
				// Only X and Y are kept, with the offset added; Z is dropped because the entity is
				// 2D.
				vertices.Add(new Vector2(point.X + offset.X, point.Y + offset.Y));
			}

			var entity = new Polyline2D(vertices);
			// Indexed cut curves get elevation idx + 0.03, for example 2.03 for the third curve.
			// Unindexed curves stay at 0.
			double elevation = idx == -1 ? 0 : idx + 0.03;  // contour line has elevation = idx + 0.03
			entity.Elevation = elevation;

			return entity;
		}

		/// <summary>
		/// Export metadata file alongside .l2n file.
		/// </summary>
		private static void WriteXchFile(string file, RhinoDoc doc, List<PatternPart> parts, List<string> sizes)
		{
			// header
			string content = "# Created with Zalmedex\n";
			// The .xch path shares the .l2n base name, so for out/shirt.xch this gives "shirt",
			// used as style, variant and piece file name.
			string fileName = Path.GetFileNameWithoutExtension(file);
			string exportName = Path.GetFileNameWithoutExtension(doc.Name);
			content += "STY:SNAME:CSNAME:";
			content += "STFP:SACN:SCOL:";
			content += "SCD:SMD:SEVNAME:SCOM\n";
			content += $"1:{fileName}:{exportName}";
			content += "::::";
			content += "::";
			content += "::Comment\n";
			// A line holding "#" closes each section. Each record line starts with its section
			// number, 1 to 5, followed by colon-separated fields matching the header line above
			// it.
			content += "#\n";

			// variant
			content += "VAR:VNAME:SNAME:VACN:UTILT:UTILC:VGCN:VGFN:VCOL:SEVNAME:VCOM\n";
			content += $"2:{fileName}:{fileName}::::::::ZalmedexPatternTech\n";
			content += "#\n";
			
			// art. one art for each part
			content += "ART:ANAME:VNAME:PNAME:";
			content += "ASPQ:ADPQ:ADPXQ:ADPYQ:AFC:";
			content += "AFT:";
			content += "ASF:ARV:ASG:SGRNAME\n";
			// One article line per part in the first size's list. Every article refers to the
			// single size grade "sgr1".
			for (int i = 0; i < parts.Count; i++)
			{
				PatternPart part = parts[i];
				
				content += $"3:{part.ActualName}:{fileName}:{part.ActualName}:";
				content += "0:1:1:0::";
				content += "Default:";
				content += "0:0::sgr1\n";
			}

			content += "#\n";
			
			// piece. Same number of piece as Art
			content += "PRT:PNAME:PSTRICTN:FNAME:";
			content += "PBFN";
			content += ":PACN:PCOM:PRX:PRY:PREF:PBFE\n";
			// One piece line per part, in the same order as the articles, each pointing at the
			// shared .l2n file.
			foreach (var part in parts)
			{
				content += $"4:{part.ActualName}:::"; // no sub-folder
				content += $"{fileName}";
				content += "::::::L2N\n";

			}
			
			content += "#\n";
			
			// sizegrade
			content += "SGR:SGRNAME:SPOINTVAL\n";
			// An empty list (ungraded export) or a single empty name gives the default size "S1";
			// otherwise one size-grade line is written per size in list order.
			if (sizes.Count == 0 || (sizes.Count == 1 && string.IsNullOrEmpty(sizes[0])))
			{
				content += "5:sgr1:S1\n";
			}
			else
			{
				if (sizes.Count == 1)
				{
					content += $"5:sgr1:{sizes[0]}\n";
				}
				else
				{
					foreach (var size in sizes)
					{
						content += $"5:sgr1:{size}\n";
					}
				}
			}
			

			// Failures are logged, not rethrown, so the .l2n export still counts as successful.
			try
			{
				File.WriteAllText(file, content);
			}
			catch (Exception e)
			{
				Logger.Error("Error writing .xch file");
				Logger.Error(e.Message + "\n" + e.StackTrace);
			}
		}

		/// <summary>
		/// True only when every size has as many parts as the first size and each of its parts
		/// appears in the first size's list, compared with List.Contains.
		/// </summary>
		private bool CheckData(Dictionary<string, List<PatternPart>> sizePartMapping)
		{
			int partCounts = -1;

			List<PatternPart> prototypes = new List<PatternPart>();
			foreach (var size in sizePartMapping.Keys)
			{
				List<PatternPart> parts = sizePartMapping[size];
				if (partCounts < 0)
				{
					partCounts = parts.Count;
					prototypes = parts;
				}
				else
				{
					if (partCounts == parts.Count)
					{
						foreach (var part in parts)
						{
							if (!prototypes.Contains(part))
								return false;
						}
					}
					else
						return false;
				}
			}
			
			return true;
		}
	}
}
