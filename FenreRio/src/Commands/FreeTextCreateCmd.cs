/*
 * Creates a free-standing text annotation in the Rhino document, either through a dialog plus two
 * picked points or, when scripted, from one pipe-separated input string. Both paths place a
 * TextEntity on a plane normal to world Z, using a dimension style named SLF_default that is
 * created on first use. They then turn the text about its placement point with
 * RotateAndReplaceTexts. In interactive mode the text is added at the first pick, and the
 * direction of the second pick sets the rotation; during that second pick a draw handler previews
 * the rotated outlines. Dialog results are kept in Settings under "rectexts" and "height".
 */
using CurrentPatient;
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI.Controls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;


namespace FenreRio.Commands
{
    [CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class FreeTextCreateCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// The constructor stores each new instance here, so Instance returns the most recently
        /// constructed command, or null before any exists.
        /// </summary>
        static FreeTextCreateCmd _instance;
        public FreeTextCreateCmd()
        {
            _instance = this;
        }
        public FreeTextCreateCmd Instance => _instance;
        public override string EnglishName { get { return "J_FreeTextCreate"; } }
        protected override string CommandContextHelpUrl => Utility.DocPath + @"\Pattern\annotation.html#free_text";
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            PartManager.AcquireFromDoc(doc);
            // Looks up the shared style by name. When it is absent, it is built with a fixed font
            // and a text height of 1.0, added to the table, and re-read by its returned index so
            // that later text refers to the stored entry.
            string styleName = "SLF_default";
            var style = doc.DimStyles.FindName(styleName);
            int index = 0;
            if (style == null)
            {
                style = new DimensionStyle();
                style.Name = styleName;
                style.Font = new Rhino.DocObjects.Font("SLF-RHN Architect", Rhino.DocObjects.Font.FontWeight.Normal, Rhino.DocObjects.Font.FontStyle.Upright, false, false);
                style.TextHeight = 1.0;
                index = doc.DimStyles.Add(style, false);
                style = doc.DimStyles.FindIndex(index);
            }
            var text = "";
            var textHeight = 1.0;
            var recentTexts = new List<string>();
            var locationPnt = Point3d.Unset;
            var toPnt = Point3d.Unset;
            // Holds the text objects added at the first pick. Both the preview and the final
            // rotation act on this list, and these objects are deleted if the second pick is
            // cancelled.
            var textObjects = new List<TextObject>();

            if (mode == RunMode.Interactive)
            {
                using (var dlg = new FreeTextEtoDialog(Settings))
                {
                    bool ret = EtoUtils.ShowModalEto(dlg);
                    recentTexts = dlg.RecentTexts;
                    // Recent texts are saved before the OK check, so they persist even when the
                    // dialog is cancelled; the height is saved only on OK.
                    Settings.SetStringList("rectexts", recentTexts.ToArray());
                    if (!ret) return Result.Cancel;
                    text = dlg.TextString;
                    textHeight = dlg.TextHeight;
                    Settings.SetDouble("height", dlg.TextHeight);
                }
                using (var gp = new GetPoint())
                {
                    // Pass 0 picks the insertion point and adds the text; pass 1 picks the
                    // direction point.
                    for (var x = 0; x < 2; x++)
                    {
                        var msg = x == 0 ? I18n.Tr("Click location where to position the text") : I18n.Tr("Click point to determine rotation");
                        gp.SetCommandPrompt(msg);
                        var res = gp.Get();
                        // Any result other than a point or Cancel just repeats the prompt.
                        while (res != GetResult.Point)
                        {
                            if (res == GetResult.Cancel)
                            {
                                // Text has been added only by the second pass, so only then is it
                                // removed before cancelling.
                                if (x == 1)
                                {
                                    foreach (var obj in textObjects)
                                    {
                                        doc.Objects.Delete(obj);
                                    }
                                }
                                return Result.Cancel;
                            }
                            res = gp.Get();
                        }
                        if (x == 0)
                        {
                            locationPnt = gp.Point();
                            var entity = TextEntity.Create(text, new Plane(locationPnt, new Vector3d(0, 0, 1)), style, false, 0, 0);
                            entity.TextHeight = textHeight;
                            var obj = doc.Objects.AddText(entity);
                            var textobj = doc.Objects.Find(obj) as TextObject;
                            if (textobj != null)
                            {
                                textObjects.Add(textobj);
                            }
                            // This handler is attached after the first pick, so only the second
                            // prompt draws the yellow guide line and the text outlines rotated
                            // toward the cursor. The document objects are not changed here.
                            gp.DynamicDraw += (s, e) =>
                            {
                                e.Display.DrawLine(new Line(locationPnt, e.CurrentPoint), Color.Yellow, Utility.ScalePixels(1));
                                var ang = Math.Atan2(e.CurrentPoint.Y - locationPnt.Y, e.CurrentPoint.X - locationPnt.X);
                                var curves = RotateAndReplaceTexts(doc, textObjects, ang, locationPnt, false);

                                if (curves != null)
                                {
                                    foreach (var curve in curves)
                                    {
                                        e.Display.DrawCurve(curve, Color.Yellow);
                                    }
                                }
                            };
                        }
                        else
                        {
                            toPnt = gp.Point();
                            // Atan2 gives radians measured from world X. A pick one unit right of
                            // and one unit above the location gives atan2(1, 1) = π/4, about 45
                            // degrees.
                            var ang = Math.Atan2(toPnt.Y - locationPnt.Y, toPnt.X - locationPnt.X);
                            RotateAndReplaceTexts(doc, textObjects, ang, locationPnt, true);
                        }
                    }
                }
            }
            else
            {
                var res = RunAsMacro(doc, style, textObjects);
                if (res != Result.Success) return res;
            }
            return Result.Success;
        }
        /// <summary>
        /// Reads one string of the form point|angle|height|text. Exactly four parts are required,
        /// so text containing '|' makes the command fail. The angle goes to the same rotation as
        /// the interactive path and is therefore taken in radians. Literal backslash-n pairs in the
        /// text become line breaks.
        /// </summary>
        Result RunAsMacro(RhinoDoc doc, DimensionStyle style, List<TextObject> textObjects)
        {
            using (var go = new GetString())
            {
                var res = go.Get();
                if (res == GetResult.Cancel) return Result.Cancel;
                var str = go.StringResult();
                var Parts = str.Split('|');
                if (Parts.Length != 4)
                {
                    return Result.Failure;
                }
                if (Point3d.TryParse(Parts[0], out Point3d pnt) &&
                    double.TryParse(Parts[1], out double ang) &&
                    double.TryParse(Parts[2], out double height))
                {
                    var text = Parts[3].Replace(@"\n", "\r\n");
                    var entity = TextEntity.Create(text, new Plane(pnt, new Vector3d(0, 0, 1)), style, false, 0, 0);
                    entity.TextHeight = height;
                    var id = doc.Objects.AddText(entity);
                    if (doc.Objects.Find(id) is TextObject textobj)
                    {
                        textObjects.Add(textobj);
                    }
                    RotateAndReplaceTexts(doc, textObjects, ang, pnt, true);
                }

            }
            return Result.Success;
        }
        /// <summary>
        /// Rotates every TextEntity in objs by angle, in radians, about the world Z axis through
        /// center; objects whose geometry is not a TextEntity are skipped. With replaceObjs true,
        /// the rotated entity replaces the document object and the returned list stays empty. With
        /// false, the text is exploded into curves, each curve that rotates successfully is
        /// collected, and the document is untouched; the preview uses this on every redraw.
        /// </summary>
        List<Curve> RotateAndReplaceTexts(RhinoDoc doc, List<TextObject> objs, double angle, Point3d center, bool replaceObjs = false)
        {
            List<Curve> curves = new List<Curve>();
            foreach (var textObj in objs)
            {
                if (textObj.Geometry is TextEntity text)
                {
                    if (replaceObjs)
                    {
                        text.Rotate(angle, new Vector3d(0, 0, 1), center);
                        doc.Objects.Replace(textObj.Id, text);
                    }
                    else
                    {
                        var curvesOfSingleText = text.Explode();
                        foreach (var curve in curvesOfSingleText)
                        {
                            if (curve.Rotate(angle, new Vector3d(0, 0, 1), center))
                            {
                                curves.Add(curve);
                            }
                        }
                    }
                }
            }
            return curves;
        }
    }
}
