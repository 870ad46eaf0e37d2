/*
 * Keeps a shared rotation angle for a list of construction-like nodes in step with an angle
 * stepper. Angles from geometry picks come in as radians and are stored as degrees in the range
 * [0, 360), both on the stepper and on every node. The rotation pick first gathers snap points on
 * each node's parent curve. It then asks for three points, drawing a live preview of the arc and
 * the rebuilt curves while the user picks. Subclasses supply the preview and write-back steps, and
 * the OK button writes back before closing.
 */
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using static IxdeTo.ConstructionLineNode;

namespace FenreRio.UX
{
  /// <summary>
  /// Dialog class for nodes that understand geometry (construction and construction line nodes)
  /// </summary>
  public abstract class ConstructionLikeDialog : IxdeTo.PatternNodeEtoDialog
  {
    /// <summary>
    /// Nodes edited together; the angle update gives each of them the same value.
    /// </summary>
    public List<IxdeTo.IConstructionLike> Nodes { get; set; } = new List<IxdeTo.IConstructionLike>();
    protected RhinoDoc m_doc;
    internal List<IsectBasedData> IntersectsList = new List<IsectBasedData>();
    /// <summary>
    /// True only while UpdateNodesAngle assigns the stepper, so value-change handling can tell
    /// these writes apart from user edits.
    /// </summary>
    protected bool m_inhibitEvents = false;
    protected ConstructionLikeDialog() : base()
    {
    }

    protected override void FillForm()
    {
    }

    protected abstract void OnPreview(System.EventArgs evt);
    protected abstract void OnPreview(object sender, System.EventArgs evt);
    protected abstract void WriteBackNodes();

    public void UpdateNodesAngle(double radians, IxdeTo.CustomEtoNumericStepper angleValueUpDown)
    {
      // A negative angle is wrapped into [0, 360), e.g. -π/2 becomes -90 and then 270.
      double temp = radians * 180.0 / Math.PI;
      if (temp < 0) temp += 360;
      m_inhibitEvents = true;
      angleValueUpDown.Value = (double)temp;
      m_inhibitEvents = false;

      // Je ne suis pas très rassuré de cette partie, tous les nodes ont toujours le même angle
      foreach (IxdeTo.IConstructionLike node in Nodes)
      {
        node.Angle = (double)temp;
      } 
    }

    protected void OnOkButtonClick(object sender, System.EventArgs e)
    {
      // Nodes are written back first, then the result is set, and only then is the dialog closed.
      WriteBackNodes();
      DialogResult = Eto.Forms.DialogResult.Ok;
      Close();
    }

    public void OnPickRotationBtnClick(IxdeTo.CustomEtoNumericStepper angleValueUpDown, object sender, System.EventArgs e)
    {
      List<Point3d> snapPoints = new List<Point3d>();
      foreach (IxdeTo.IConstructionLike nd in Nodes)
      {
        IxdeTo.PatternNode pn_nd = nd as IxdeTo.PatternNode;
        if (pn_nd != null)
        {       
          // The snap point sits DistanceFromStart along the node's parent geometry; nodes that are
          // not PatternNode add no snap point.
          Point3d parentPoint = pn_nd.GetParentGeometry("", true).PointAtLength(nd.DistanceFromStart);
          snapPoints.Add(parentPoint);
        }
      }

      // Stepper degrees are turned into radians and kept so a cancelled pick can restore the
      // starting angle.
      double originalAngle = angleValueUpDown.Value * Math.PI / 180;

      this.PatternNodePushButton(
      (object snd, EventArgs args) => {
        using (GetPoint gp = new GetPoint())
        {
          gp.AcceptPoint(true);

          gp.AddSnapPoints(snapPoints.ToArray());

          Point3d[] points = { Point3d.Unset, Point3d.Unset, Point3d.Unset };
          double angle = 0;
          // Picks the centre, start and end points in that order; each pick repeats until it
          // returns a point or is cancelled.
          for (int i = 0; i < 3; i++)
          {
            switch (i)
            {
              case 0:
                gp.SetCommandPrompt(IxdeTo.I18n.Tr("Please pick a point as center of rotation"));
                break;
              case 1:
                gp.SetCommandPrompt(IxdeTo.I18n.Tr("Please pick the rotation starting point"));
                break;
              case 2:
                gp.SetCommandPrompt(IxdeTo.I18n.Tr("Please pick the rotation final point"));
                break;
            }

            GetResult res = gp.Get();
            
            // Results other than a point or a cancel simply prompt again.
            while (res != GetResult.Point)
            {
              if (res == GetResult.Cancel)
              {
                // Will recover the originalAngle
                UpdateNodesAngle(originalAngle, angleValueUpDown);
                OnPreview(sender, e);
                FillForm();
                return;
              }
              res = gp.Get();
            }

            points[i] = gp.Point();

            // The handler reads the shared points array, so what it draws depends on how many
            // points have been picked so far.
            gp.DynamicDraw += (object obj, GetPointDrawEventArgs evt) => {
              if (points[2] != Point3d.Unset)
              {
                // Once the end point is set, the handler only records the angle and draws nothing.
                angle = IxdeTo.GeometryUtility.VectorAngle(new Line(points[0], points[1]).Direction, new Line(points[0], points[2]).Direction);
                return;
              }

              if (points[1] != Point3d.Unset)
              {
                evt.Display.DrawLine(points[0], points[1], IxdeTo.NodeSettings.PreviewColor);
                // The angle is measured from the centre-to-start direction to the centre-to-cursor
                // direction.
                angle = IxdeTo.GeometryUtility.VectorAngle(new Line(points[0], points[1]).Direction, new Line(points[0], evt.CurrentPoint).Direction);

                Transform transform = Transform.Rotation(angle, points[0]);
                Point3d movedPoint1 = new Point3d(points[1]);
                movedPoint1.Transform(transform);

                // Turning the start point a quarter turn about the centre gives the tangent
                // direction used for the preview arc at the start point.
                Transform temp_transform = Transform.Rotation(Math.PI / 2, points[0]);
                Point3d temp = new Point3d(points[1]);
                temp.Transform(temp_transform);

                Vector3d v = new Line(points[0], temp).UnitTangent;

                evt.Display.DrawLine(points[0], movedPoint1, IxdeTo.NodeSettings.PreviewColor);
                evt.Display.DrawArc(new Arc(points[1], v, movedPoint1), IxdeTo.NodeSettings.PreviewColor);

                // Nodes are updated live so that CreateGeometry draws the curves already rotated.
                UpdateNodesAngle(angle, angleValueUpDown);
                foreach (IxdeTo.IConstructionLike cons in Nodes)
                {
                  Curve preview_curve = IxdeTo.ConstructionUtils.CreateGeometry(cons);
                  evt.Display.DrawCurve(preview_curve, IxdeTo.NodeSettings.PreviewColor);
                }
              }
              else
              {
                evt.Display.DrawLine(points[0], evt.CurrentPoint, IxdeTo.NodeSettings.PreviewColor);
              }
            };
          }
          // The final angle comes from the three picked points, replacing the last preview value.
          angle = IxdeTo.GeometryUtility.VectorAngle(new Line(points[0], points[1]).Direction, new Line(points[0], points[2]).Direction);
          UpdateNodesAngle(angle, angleValueUpDown);
        }
        OnPreview(sender, e);
      }
      );

      FillForm();
    }

    protected void OnFlipButtonClick(IxdeTo.CustomEtoNumericStepper angleValueUpDown)
    {

      double temp = angleValueUpDown.Value;

      // Adds a half turn and wraps values above 360, e.g. 270 becomes 450 and then 90; 180 gives
      // 360, which stays as it is.
      temp = temp + 180;
      if (temp > 360)
        temp -= 360;

      // Only the stepper changes here; the nodes are not updated directly.
      angleValueUpDown.Value = (double)temp;
    }
  }
}
