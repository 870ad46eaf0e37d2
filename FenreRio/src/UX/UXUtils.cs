/*
 * Gathers shared UI helpers: loading bitmaps and icons from this assembly's resources, checking
 * pattern nodes for near-zero-length curves with a single user prompt, drawing a viewport-wide
 * crosshair, and running a command as a script on the UI thread. Manifest resources are addressed
 * by prepending plugInPrefix to the given name, and each manifest loader returns null when no
 * resource of that name exists.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using Rhino;
using Rhino.UI;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;

namespace FenreRio.UX
{
    public static class UXUtils
    {
        /// <summary>
        /// Every manifest lookup prepends this prefix, so a name "a.png" is read as
        /// "FenreRio.Rhino8.a.png".
        /// </summary>
        const string plugInPrefix = "FenreRio.Rhino8.";

        static System.Resources.ResourceManager s_iconsResManager;
        static System.Resources.ResourceManager s_iconsResManagerHiRes;

        #region Sizes
        public const int DefaultButtonHeight = 22;
        public const int DefaultImageButtonHeight = 24;
        public const int DefaultNumericUpdownHeight = 20; // To be sure min height for numeric updown is 20px
        #endregion

        // Icon sizes
        public const int DefaultIconSize = 22;
        public const int DefaultButtonIconSize = 20;

        #region Utility methods
        /// <summary>
        /// Picks the high- or normal-resolution icon resource set. When the cached manager is null,
        /// it opens that set by its base name in this assembly. The named entry is cast to a bitmap
        /// before conversion to Eto.
        /// </summary>
        public static Eto.Drawing.Bitmap GetEtoBitmap(string name, bool highres = false)
        {
            System.Resources.ResourceManager manager = highres ? s_iconsResManagerHiRes : s_iconsResManager;
            if (manager == null)
            {
                var fff = System.Reflection.Assembly.GetExecutingAssembly();
                manager = new System.Resources.ResourceManager(highres ? "FenreRio.Rhino8.Hires-Icons" : "FenreRio.Rhino8.Icons", fff);
            }
            return IxdeTo.EtoUtils.ToEto(manager.GetObject(name) as System.Drawing.Bitmap);
        }
        public static System.Drawing.Bitmap BitmapFromResource(string res)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream(plugInPrefix + res))
            {
                if (stream == null) return null;
                return new System.Drawing.Bitmap(stream);
            }
        }
        public static System.Drawing.Icon IconFromRes(string res)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            res = plugInPrefix + res;
            using (var stream = assembly.GetManifestResourceStream(res))
            {
                if (stream == null) return null;
                return new System.Drawing.Icon(stream);
            }
        }
        public static Eto.Drawing.Bitmap EtoBmpFromResource(string res)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            res = plugInPrefix + res;
            using (var stream = assembly.GetManifestResourceStream(res))
            {
                if (stream == null) return null;
                var img = new System.Drawing.Bitmap(stream);
                return img == null ? null : Rhino.UI.EtoExtensions.ToEto(img);
            }
        }
        public static System.Drawing.Icon IconFromBitmapRes(string res)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            res = plugInPrefix + res;
            _ = assembly.GetManifestResourceNames();
            using (var stream = assembly.GetManifestResourceStream(res))
            {
                if (stream == null) return null;
                // GetHicon builds a native icon handle from the bitmap, which Icon.FromHandle
                // wraps.
                return System.Drawing.Icon.FromHandle(new System.Drawing.Bitmap(stream).GetHicon());
            }
        }
        /// <summary>
        /// Collects every node whose cached curve (key "") IsShort reports at tolerance 0.01, and
        /// asks the user once, at the first such node, whether to skip or abort. Interactively, OK
        /// on the dialog sets skip and any other close sets abort. When scripted, the
        /// ExportWithDegenerate list offers Abort at index 0 and Skip at 1 (default 1), and the
        /// flags change only if that option is chosen. Scanning continues after the prompt, so the
        /// list holds all short nodes; empty input yields an empty list with both flags false.
        /// </summary>
        public static List<PatternNode> CheckShortCurves(IEnumerable<PatternNode> nodes, RunMode mode, out bool abort, out bool skip)
        {
            bool check = false;
            abort = false;
            skip = false;
            List<PatternNode> short_nodes = new List<PatternNode>();
            foreach (var node in nodes)
            {
                var curve = node.GetCachedCurve("");
                if (curve != null && curve.IsShort(0.01))
                {
                    short_nodes.Add(node);
                    // The check flag makes the prompt appear only once, however many short curves
                    // follow.
                    if (!check)
                    {
                        if (mode == RunMode.Interactive)
                        {
                            using (var dialog = new ExportCheckDegenerateDialog())
                            {
                                EtoUtils.ShowModalEto(dialog);
                                if (dialog.DialogResult == Eto.Forms.DialogResult.Ok)
                                {
                                    skip = true;
                                }
                                else
                                {
                                    abort = true;
                                }
                            }
                        }
                        else
                        {
                            using (var go = new GetString())
                            {
                                var valid = new List<string>() { I18n.Tr("Abort"), I18n.Tr("Skip") };
                                var opt = go.AddOptionList("ExportWithDegenerate", valid, 1);
                                if (go.Get() == GetResult.Option && go.OptionIndex() == opt)
                                {
                                    skip = go.Option().CurrentListOptionIndex == 1;
                                    abort = go.Option().CurrentListOptionIndex == 0;
                                }
                            }
                        }
                        check = true;
                    }
                }
            }
            return short_nodes;
        }
        public static void DrawCrosshair(RhinoViewport viewport, Point3d position, Color color, DisplayPipeline display)
        {
            // ClientToWorld gives one world line per screen point, and its From point is used. The
            // edge midpoints use integer division: bounds of 0..800 by 0..600 sample (0,300),
            // (800,300), (400,600) and (400,0).
            Rectangle vv = viewport.Bounds;
            Point3d left = viewport.ClientToWorld(new Point2d(vv.Left, (vv.Bottom + vv.Top) / 2)).From;
            Point3d right = viewport.ClientToWorld(new Point2d(vv.Right, (vv.Bottom + vv.Top) / 2)).From;
            Point3d bottom = viewport.ClientToWorld(new Point2d((vv.Right + vv.Left) / 2, vv.Bottom)).From;
            Point3d top = viewport.ClientToWorld(new Point2d((vv.Right + vv.Left) / 2, vv.Top)).From;
            // The lines are drawn at Z = 0, taking their X extent from the side edges and their Y
            // extent from the top and bottom. They therefore span the view when its screen axes
            // follow world X and Y.
            Line horizontal = new Line(
                new Point3d(left.X, position.Y, 0),
                new Point3d(right.X, position.Y, 0)
                );
            Line vertical = new Line(
                new Point3d(position.X, bottom.Y, 0),
                new Point3d(position.X, top.Y, 0)
                );
            display.DrawLine(horizontal, color);
            display.DrawLine(vertical, color);
        }
        /// <summary>
        /// Builds the command line as "-_" plus the command's English name plus options, inserting
        /// a space before non-empty options that lack one; options "A=1" become
        /// "-_J_ObjectsOperation A=1". The "-_" prefix is Rhino's form for the command-line version
        /// under its English name. The script runs on the UI thread through InvokeOnUiThread; after
        /// RhinoApp.Wait, OnComplete, if given, is called with a null sender and null arguments.
        /// </summary>
        public static void ThreadSafeRunScript(ExceptionSafeCommand cmd, string options = "", bool echo = false, Action<object, EventArgs> OnComplete = null)
        {
            if (!string.IsNullOrEmpty(options) && !options.StartsWith(" "))
            {
                options = " " + options;
            }
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                RhinoApp.RunScript("-_" + cmd.EnglishName + options, echo);
                RhinoApp.Wait();
                OnComplete?.Invoke(null, null);
            }));
        }
        #endregion
    }
}
