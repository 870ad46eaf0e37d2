/*
 * Draws a part into a square bitmap. Each node's cached curves are collected with a parallel
 * per-curve color list, free-text outlines and annotation objects are added for pattern parts, and
 * everything is passed to a Utility renderer on a Graphics over the bitmap. The Generate methods
 * create a new Side-by-Side bitmap and delegate to the Regenerate methods, which draw over an
 * existing image passed by ref. A copy of the image is kept before drawing, and if rendering
 * throws, the caller's reference is swapped to that copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

using System.Drawing;
using System.Drawing.Imaging;
using Rhino.DocObjects.Custom;
using System.Drawing.Drawing2D;

namespace IxdeTo.Parts
{
	internal static class PartThumbnailRender
	{
		/// <summary>
		/// Generates 'nice', anti-aliased thumbnail from part.
		/// </summary>
		internal static Bitmap GenerateSmooth(PartLike part, PartThumbnailOptions options)
		{
			Bitmap bmp = new Bitmap(options.Side, options.Side);
			RegenerateSmooth(part, ref bmp, options);
			return bmp;
		}

		internal static void RegenerateSmooth(PartLike part, ref Bitmap image, PartThumbnailOptions options)
		{
			List<Curve> crvs = new List<Curve>();
            List<Color> crvColors = new List<Color>();
            // Print box nodes contribute no curves; they only switch on a flag so the renderer
            // draws print boxes, and only when Marks includes Printboxes.
            bool drawPrintboxes = false;
            foreach (var node in part.Nodes)
            {
                if(node is PrintBoxNode)
                {
                    if (options.Marks.HasFlag(PartThumbnailOptions.Mark.Printboxes))
                        drawPrintboxes = true;
                }
                else
                {
                    Color clr = node.GetNodeColor();
                    // With AdaptColor the node color is replaced by one that contrasts with
                    // BackgroundColor, computed once per node and shared by all its curves.
                    if (options.AdaptColor)
                        clr = Utility.ComputeHighContrastColor(options.BackgroundColor, clr);

                    MultiObjectNode mon;
                    if ((mon = node as MultiObjectNode) != null)
                    {
                        var lst = mon.GetMultiCachedCurve();
                        crvs.AddRange(lst);
                        // crvs and crvColors are parallel lists, so every curve needs one color at
                        // the same index; three cached curves from one node add three copies of
                        // clr.
                        for (int i = 0; i < lst.Count; ++i)
                        {
                            crvColors.Add(clr);
                        }
                    }
                    else
                    {
                        crvs.Add(node.GetCachedCurve());
                        crvColors.Add(clr);
                    }
                }
			}

			List<ProcessingApplication> procApplications = new List<ProcessingApplication>();
            List<AnnotationObjectBase> annotations = new List<AnnotationObjectBase>();
            if (part is PatternPart patternPart)
            {
				// Processing applications are fetched only for pattern parts, and only when
				// DrawProcessings is set or Marks includes Processings; otherwise an empty list is
				// passed on.
				if (options.DrawProcessings || options.Marks.HasFlag(PartThumbnailOptions.Mark.Processings))
					procApplications = patternPart.GetProcApplications();
				// Runs after the node loop, so text outlines and their colors are appended after
				// the node curves and the two lists stay aligned.
				ProcessTexts(patternPart, ref crvs, ref crvColors, ref annotations);
			}

			// Snapshot of the current pixels taken before drawing, so a failed render can restore
			// them; on success it is disposed.
			var oldImage = new Bitmap(image);
			try
			{
				using (Graphics g = Graphics.FromImage(image))
				{
					g.SmoothingMode = SmoothingMode.AntiAlias;
					Utility.RenderSmooth(g, crvs, crvColors, annotations, options, drawPrintboxes, procApplications);
				}
				oldImage.Dispose();
			}
            // If something wrong happend on rendering, then use old image and continue
			catch (Exception)
			{
				// The parameter is passed by ref, so the caller's variable now points at the
				// snapshot instead of the partly drawn bitmap, which is disposed.
				image.Dispose();
				image = oldImage;
			}
		}

		/// <summary>
		/// Generates 'sketchy', aliased thumbnail from part.
		/// </summary>
		internal static Bitmap GenerateFast(PartLike part, PartThumbnailOptions options)
		{
			Bitmap bmp = new Bitmap(options.Side, options.Side);
			RegenerateFast(part, ref bmp, options);
			return bmp;
		}

		internal static void RegenerateFast(PartLike part, ref Bitmap image, PartThumbnailOptions options)
		{
			List<Curve> crvs = new List<Curve>();
            List<Color> crvColors = new List<Color>();
			List<AnnotationObjectBase> annotations = new List<AnnotationObjectBase>();
			PatternPart patternPart = part as PatternPart;
			List<ProcessingApplication> procApplications = new List<ProcessingApplication>();
			if(patternPart != null)
			{
				if (options.DrawProcessings || options.Marks.HasFlag(PartThumbnailOptions.Mark.Processings))
					procApplications = patternPart.GetProcApplications();
			}
			bool drawPrintboxes = false;

			foreach(var node in part.Nodes)
			{
				if(node is PrintBoxNode)
				{
					if(options.Marks.HasFlag(PartThumbnailOptions.Mark.Printboxes))
						drawPrintboxes = true;
				}
                else if (node is MultiObjectNode)
                {
                    // Unlike the smooth path, node colors are used as they are; AdaptColor is not
                    // applied here.
                    List<Curve> lst = (node as MultiObjectNode).GetMultiCachedCurve();
                    crvs.AddRange(lst);
                    foreach (var crv in lst)
                    {
                        crvColors.Add(node.GetNodeColor());
                    }
                }
				else
				{
                    var crv = node.GetCachedCurve();
					// A node without a cached curve is skipped and adds no color, which keeps both
					// lists the same length.
					if (crv != null)
					{
						crvs.Add(crv);
                        crvColors.Add(node.GetNodeColor());
					}
				}
			}

			if(patternPart != null)
				ProcessTexts(patternPart, ref crvs, ref crvColors, ref annotations);

			var oldImage = new Bitmap(image);
            try
            {
                using(var g = Graphics.FromImage(image))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
					Utility.RenderFast(g, crvs, crvColors, annotations, options, drawPrintboxes, procApplications);
                }
                oldImage.Dispose();
            }
            // If something wrong happend on rendering, then use old image and continue
            catch (Exception e)
            {
                // Failures are logged with the part name and stack trace before the previous image
                // is restored.
                Logger.Error("Exception generating thumbnail for part: " + part.Name);
                Logger.Error(e.Message + "\n" + e.StackTrace);
                image.Dispose();
                image = oldImage;
            }
		}

		internal static void ProcessTexts(PatternPart patternPart, ref List<Curve> curves, ref List<Color> colors, ref List<AnnotationObjectBase> annotations)
		{
			List<TextObject> textObjects = patternPart.GetFreeTexts();
            HashSet<Guid> ids = new HashSet<Guid>();
            var rhDoc = RhinoDoc.ActiveDoc;
			foreach(var text in textObjects)
			{
                // Free-text ids are recorded so the annotation pass below skips them; otherwise
                // the same text would be drawn both as curves and as an annotation.
                ids.Add(text.Id);
				var tGeom = text.TextGeometry;
                var dimStyle = Utility.GetStyleOrCurrent(rhDoc, "Default");
				// Each free text becomes outline curves using the dimension style looked up by the
				// name Default in the active document, and those curves are always drawn black.
				var crvs = tGeom.CreateCurves(dimStyle, true, 1, 0);
				foreach (var crv in crvs)
				{
					curves.Add(crv);
                    colors.Add(Color.Black);
				}
			}

            // Add annotations
            HashSet<Guid> annotationIds = patternPart.GetValidAnnotations();
            foreach(Guid id in annotationIds)
            {
                if (ids.Contains(id))
                    continue;
                // Ids that do not resolve to an annotation object in the active document are
                // dropped without notice.
                AnnotationObjectBase annotation = Utility.FindObject(rhDoc, id) as AnnotationObjectBase;
                if(annotation != null)
                    annotations.Add(annotation);
            }
		}
	}
}
