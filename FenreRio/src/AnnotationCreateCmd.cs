/*
 * Creates an annotation table node, either interactively or from a script. It first makes sure the
 * document holds pattern properties, then seeds the node from saved settings and lets the user
 * place it while the table's rectangles and text are previewed. The values are then edited in a
 * dialog or through command-line options. If the user cancels or evaluation fails, the node is
 * removed through Utility.DeleteNodeAndReturnFailure. On success the node is registered and its
 * sizes are saved as the defaults for the next run. RunAsMacro and StoreAnnotationProperty are
 * internal, and the edit command reuses them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  [SuppressMessage("Microsoft.Interoperability", "CA1408:DoNotUseAutoDualMapForDllImport")]
  [System.Runtime.InteropServices.Guid("8ab5dfbc-9b7f-4c8e-ba21-99947c58b17d")]
  public class AnnotationCreateCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Each constructor call overwrites this field, so Instance returns the most recently
    /// constructed command.
    /// </summary>
    static AnnotationCreateCmd _instance;
    /// <summary>
    /// These keys name the persisted settings in SetAnnotationProperties and
    /// StoreAnnotationProperty, and also the command-line options in RunAsMacro, so the text height
    /// option appears as "textHeight".
    /// </summary>
    const string HeightKey = "height";
    const string WidthKey = "width";
    const string RowCountKey = "rowCount";
    const string LogoRowCountKey = "logoRowCount";
    const string TextKey = "textHeight";

    public AnnotationCreateCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the AnnotationCreate command.</summary>
    public static AnnotationCreateCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName => "J_AnnotationCreate";

    protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + "\\Parts\\annotation.html";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // Both branches replace the empty dictionary. When the document has no pattern properties
      // yet, defaults are created and written before the node is built.
      var dict = new Dictionary<string, string>();
      if (PatternProps.AreContained(doc))
      {
        dict = PatternProps.Read(doc);
      }
      else
      {
        dict = PatternProps.Initialize();
        PatternProps.Write(doc, dict);
      }
      AnnotationNode node = AnnotationNode.Create(doc);
      // Saved settings override the node defaults before the text is generated, so the preview
      // shows the last-used sizes.
      SetAnnotationProperties(node);
      // The text is built once at the origin. DrawTablePreview translates it to the cursor on each
      // redraw instead of rebuilding it.
      List<TextEntity> textEntities = node.CreateText(Point3d.Origin);
      Point3d position = Point3d.Unset;
      using (new PreviewConduit(doc))
      {
        using (GetPoint gp = new GetPoint())
        {
          gp.DynamicDraw += (sndr, evt) =>
          {
            position = evt.CurrentPoint;
            DrawTablePreview(evt, node, position, textEntities);
          };
          // On Cancel, LostObjectConnection is called on the node before returning. Any other
          // result goes on to read gp.Point().
          if (gp.Get() == GetResult.Cancel)
          {
            node.LostObjectConnection(doc);
            return Result.Cancel;
          }
          position = gp.Point();
        }
      }
      // The position is set before the dialog or macro runs, so RunAsMacro seeds its X and Y
      // options from the placed point.
      node.Position = position;
      if (mode == RunMode.Interactive)
      {
        using (AnnotationDialog dialog = new AnnotationDialog(node))
        {
          EtoUtils.ShowSemiModalEto(dialog, doc, null);
          if (dialog.DialogResult != Eto.Forms.DialogResult.Ok)
            return Utility.DeleteNodeAndReturnFailure(node, doc);
        }
      }
      else if (!RunAsMacro(ref node, doc))
      {
        return Utility.DeleteNodeAndReturnFailure(node, doc);
      }

      // The node is evaluated only after its values are final. Saving settings and registering the
      // node happen only if evaluation succeeds.
      if (!node.EvaluateNode())
        return Utility.DeleteNodeAndReturnFailure(node, doc);
      StoreAnnotationProperty(node);
      NodeRegistry.RegisterNode(node);
      doc.Views.Redraw();
      return Result.Success;
    }

    /// <summary>
    /// The rectangles are drawn at the world position. The text is laid out around the origin and
    /// drawn under a pushed X/Y translation, which is popped afterwards. The pixel size is 1.45 ×
    /// TextHeight × world-to-screen scale: TextHeight 2 at 10 px per unit gives (int)29.0 = 29 px.
    /// Each string is anchored at its bounding box minimum, raised by half the box height.
    /// </summary>
    public static void DrawTablePreview(DrawEventArgs e, AnnotationNode node, Point3d position, List<TextEntity> textEntities)
    {
      System.Drawing.Color color = NodeSettings.PreviewColor;

      foreach (var curve in node.CreateRectangles(position))
      {
        e.Display.DrawCurve(curve, color);
      }

      double screenScale;
      e.Display.Viewport.GetWorldToScreenScale(position, out screenScale);
      e.Display.PushModelTransform(Transform.Translation(position.X, position.Y, 0));

      foreach (var entity in textEntities)
      {
        int size = (int)(1.45 * node.TextHeight * screenScale);
        BoundingBox bb = entity.GetBoundingBox(false);
        e.Display.Draw2dText(Utility.GetTextString(entity), color, bb.Min + new Vector3d(0, bb.Diagonal.Y * 0.5, 0), false, size);
      }
      e.Display.PopModelTransform();
    }

    /// <summary>
    /// The options start from the node's current values, so pressing Enter without changes keeps
    /// them. Only Cancel returns false. Otherwise every option value is copied back onto the node.
    /// </summary>
    internal static bool RunAsMacro(ref AnnotationNode annotationNode, RhinoDoc doc)
    {
      var optX = new OptionDouble(annotationNode.Position.X);
      var optY = new OptionDouble(annotationNode.Position.Y);
      var optHeight = new OptionDouble(annotationNode.Height);
      var optWidth = new OptionDouble(annotationNode.Width);
      var optTextHeight = new OptionDouble(annotationNode.TextHeight);
      var optRowCount = new OptionInteger(annotationNode.RowCount);
      var optLogoRowCount = new OptionInteger(annotationNode.LogoRowCount);

      using (var iGo = new GetOption())
      {
        iGo.SetCommandPrompt(I18n.Tr("Set the option for the Annotation"));
        iGo.AddOptionDouble("xPosition", ref optX);
        iGo.AddOptionDouble("yPosition", ref optY);
        iGo.AddOptionDouble(HeightKey, ref optHeight);
        iGo.AddOptionDouble(WidthKey, ref optWidth);
        iGo.AddOptionDouble(TextKey, ref optTextHeight);
        iGo.AddOptionInteger(RowCountKey, ref optRowCount);
        iGo.AddOptionInteger(LogoRowCountKey, ref optLogoRowCount);
        iGo.AcceptNothing(true);

        GetResult getResult;
        // Each option change returns GetResult.Option and prompts again. The loop ends on Enter
        // (AcceptNothing) or on any other result.
        do
        {
          getResult = iGo.Get();
        } while (getResult == GetResult.Option);
        if (iGo.Result() == GetResult.Cancel)
          return false;

        annotationNode.Position.X = optX.CurrentValue;
        annotationNode.Position.Y = optY.CurrentValue;
        annotationNode.Height = optHeight.CurrentValue;
        annotationNode.Width = optWidth.CurrentValue;
        annotationNode.TextHeight = optTextHeight.CurrentValue;
        annotationNode.RowCount = optRowCount.CurrentValue;
        annotationNode.LogoRowCount = optLogoRowCount.CurrentValue;
      }

      return true;
    }

    /// <summary>
    /// The node's current values serve as fallbacks when a key has never been stored.
    /// </summary>
    void SetAnnotationProperties(AnnotationNode node)
    {
      node.Width = Settings.GetDouble(WidthKey, node.Width);
      node.Height = Settings.GetDouble(HeightKey, node.Height);
      node.RowCount = Settings.GetInteger(RowCountKey, node.RowCount);
      node.LogoRowCount = Settings.GetInteger(LogoRowCountKey, node.LogoRowCount);
      node.TextHeight = Settings.GetDouble(TextKey, node.TextHeight);
    }

    /// <summary>
    /// This is internal so the edit command can save edited values as the next creation defaults.
    /// </summary>
    internal void StoreAnnotationProperty(AnnotationNode node)
    {
      Settings.SetDouble(WidthKey, node.Width);
      Settings.SetDouble(HeightKey, node.Height);
      Settings.SetInteger(RowCountKey, node.RowCount);
      Settings.SetInteger(LogoRowCountKey, node.LogoRowCount);
      Settings.SetDouble(TextKey, node.TextHeight);
    }
  }
}
