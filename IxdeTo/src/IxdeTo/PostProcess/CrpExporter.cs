using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino;
using Rhino.UI;
using Rhino.Geometry;
using Eto.Forms;
using IxdeTo.Grade;
using IxdeTo.Parts;
using Eto.Drawing;

namespace IxdeTo.PostProcess
{
	class CrpExporter : IExporter
	{
		public bool AllowsCustomConfigs => false;


		public string FileFilter => $"{I18n.Tr("CRP cutting file")} (*.crp)|*.crp";
		public string FileExtension => ".crp";

		public string Identifier => "CRP.crp";
		public bool SupportsNesting => false;

		private class CrpConfig : ExportConfig
		{
			public CrpConfig(string name) : base() { Name = name; }
			public override string GetConfigType() => "CRP.crp";
			public double OffsetValue { get; set; } = 2.38;
		}

		/// <summary>
		/// Half of the default 2.38 preset, used until Export reads a CrpConfig.
		/// </summary>
		private double m_offsetValue = 1.19;
		private string m_sampleSize;

		private List<ExportConfig> m_configs = new List<ExportConfig>
		{
			new CrpConfig("Drill 2.38") { OffsetValue = 2.38 },
			new CrpConfig("Drill 1.00") { OffsetValue = 1.0 },
			new CrpConfig("Drill 3.5") { OffsetValue = 3.5 }
		};

		/// <summary>
		/// Préparer la chaîne pour le format CRP (pas d'espace ni de point)
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		private string FormatString(string str)
		{
			// Spaces, dots and commas all become underscores in labels.
			return str.Replace(' ', '_').Replace('.', '_').Replace(',', '_');
		}

		private bool ExportPart(PatternPart part, string size, ref List<string> fileLines)
		{
			// Déplacer la coordonnée dans l'origine -> La boite englobante doit avoir un point minimal placé en (0, 0)
			var partBoundingBox = part.GetBoundingBox(size, true);

			var stabs = part.GetAllStabCurves(size);

			foreach(var circle in stabs)
			{
				// Drill holes are written relative to the part bounding box minimum, with two
				// decimals, while polylines use four.
				Vector3d pt = circle.Center - partBoundingBox.Min;
				var x = pt.X.ToInvariantString("F2");
				var y = pt.Y.ToInvariantString("F2");
				fileLines.Add("N09 X" + x + " Y" + y);
			}
			var markerNodes = part.GetNodesBySemantic(NodeSemantic.Marker);
			foreach (var markerNode in markerNodes)
			{
				// Obtenir la courbe du marqueur au crayon
				var unionCurve = markerNode.CreateGeometryForSemantic(GeometrySemantic.PenMarker, size);

				PolylineCurve ply = GeometryUtility.CurveToPolyline(unionCurve.Curve);

				// On doit passer bounding Box. Pour chaque coordonnée du courbe, on écrit un ligne
				WritePolyline(ply, partBoundingBox, fileLines);
			}

			var boundaryCurves = part.GetBoundaryCurves(size, GeometrySemantic.CutBoundary);

			foreach (var curve in boundaryCurves)
			{
				// Il faut transformer ça en courbe polyligne, puis offset du rayon de la tête du drill - fraiseuse
				PolylineCurve ply = OffsetAndToPolyline(curve);

				WritePolyline(ply, partBoundingBox, fileLines);
			}
			fileLines.Add("LBN " + FormatString(part.Name));
			// An empty size key is labelled with the grading sample size, or "8_5" when no valid
			// grade table exists.
			size = string.IsNullOrEmpty(size) ? m_sampleSize : size;
			fileLines.Add("LBS " + FormatString(size));
			return true;
		}

		private void WritePolyline(PolylineCurve polyline, BoundingBox bbox, List<string> fileLines)
		{
			// The first point is written as a G01 move; the following points carry only X and Y.
			Vector3d topos = polyline.Point(0) - bbox.Min;

			fileLines.Add("G01 X" + topos.X.ToInvariantString("F4") + " Y" + topos.Y.ToInvariantString("F4"));
			for (int i = 1; i < polyline.PointCount; i++)
			{
				topos = polyline.Point(i) - bbox.Min;
				fileLines.Add("X" + topos.X.ToInvariantString("F4") + " Y" + topos.Y.ToInvariantString("F4"));
			}
		}

		internal PolylineCurve OffsetAndToPolyline(Curve crv)
		{
			// V1.0.1: We need to find the direction of the contour, and choose the perpendicular vector to the contour -> Inside to direct out
			var parametric_distance = (crv.Domain.T1 - crv.Domain.T0) * 0.1;			
			// Minimum accepted offset length, 60% of the source curve length.
			var areaMinToOffset = crv.GetLength() * 0.6;



			// Counter-clockwise closed outlines start with inside set; for open curves the
			// containment test is skipped.
			bool inside = false;
			bool testInside = true;

			if (crv.IsClosed)
			{
				var outline = crv.ClosedCurveOrientation();
				if (outline == CurveOrientation.CounterClockwise)
					inside = true;
			}
			else
			{
				testInside = false;
			}

			bool pullback = true;
			Curve[] crvoffset = null;

			// Walks the domain in tenths, so at most about eleven sample points are tried before
			// giving up; the step can also be undone once by the flip branch below.
			for (var t = crv.Domain.T0; t <= crv.Domain.T1; t += parametric_distance)
			{
				var offvect = MathHelper.GetOffsetVector(crv, t, inside);
				var vectpoint = crv.PointAt(t) + offvect;

                if (testInside)
                {
                    // V1.0.1: If our offset point is outside the boundary, we flip the direction once and retry the same parameter
                    if (crv.Contains(vectpoint, Plane.WorldXY, 0.01) != PointContainment.Outside)
                    {
                        // Only flip once in a row
                        if (pullback == true)
                        {
                            inside = !inside;
                            // Stepping back makes the loop header re-add the step, so the same
                            // parameter is retried with the flipped direction.
                            t -= parametric_distance;
                            pullback = false;
                        }
                        continue;
                    } else
					{
                        pullback = true;
                    }
                }

                crvoffset = crv.Offset(vectpoint, Vector3d.ZAxis, m_offsetValue, 0.01, CurveOffsetCornerStyle.Sharp);
				if (crvoffset != null && crvoffset.Length > 0)
				{
					if(crvoffset.Length > 1)
					{
						crvoffset = Curve.JoinCurves(crvoffset);
					}
					// Is the offset curve is long enough ? (60%)
					// Then, we use it
					// Else, increment our parameter t and move to another point than ours
					if (crvoffset[0].GetLength() < areaMinToOffset)
					{
						crvoffset = null;
						continue;
					} else
					{
						break;
					}
				}
			}

			// When no sample gave an acceptable offset, or the curve is open and every offset
			// failed, the unoffset outline is written instead.
			if (crvoffset == null || crvoffset.Length == 0)
				return GeometryUtility.CurveToPolyline(crv);
			return GeometryUtility.CurveToPolyline(crvoffset[0]);
		}

		public List<ExportConfig> GetConfigurations()
		{
			return m_configs;
		}

		public bool ExportNestedParts(string filename, RhinoDoc doc, ExportConfig config, string size, Dictionary<PatternPart, Transform> partsDict, Size sheet)
		{
			return false;
		}

		public bool Export(string filename, RhinoDoc doc, ExportConfig config, Dictionary<string, List<PatternPart>> sizePartMapping)
		{
			if (Utility.IsFileLocked(filename))
			{
				RhinoApp.WriteLine(I18n.Tr("The file cannot be accessed for writing. Close the file if already open."));
				return false;
			}			
			var basename = Path.GetFileNameWithoutExtension(filename);
			var dirname = Path.GetDirectoryName(filename);

			var processor = GradeProcessor.FromDoc(doc);
            if (processor != null && processor.IsTableValid(false))
            {
                // Only a valid grade table provides the sample size name.
                m_sampleSize = processor.Table.SampleSizeName;
            }
            else
                m_sampleSize = "8_5";

			if (config is CrpConfig crpConfig)
			{
				// The preset holds the drill diameter; the offset is its radius, e.g. 2.38 gives
				// 1.19, which is also the default when the config is not a CrpConfig.
				m_offsetValue = crpConfig.OffsetValue * 0.5;
			}


			int failcount = 0;
			var lines = new List<string>();
			// Export file for each part
			foreach(var size in sizePartMapping.Keys)
			{
				foreach(var part in sizePartMapping[size])
				{
					// ExportPart always returns true as shown, so failcount stays at zero.
					if (ExportPart(part, size, ref lines) == false)
					{
						Logger.Error("Cannot export part: " + part.Name + " for size " + size);
						++failcount;
					}
				}
			}
			// All parts and sizes go into one file, and it is written even when some parts failed.
			File.WriteAllLines(filename, lines);

			return failcount == 0;
		}
	}
}
