/*
 * Edits a decoration node that places pieces along a parent curve, and shows a live preview in the
 * Rhino viewports. The constructor builds the controls, loads the node's values into them,
 * computes an offset copy of the curve and then wires the handlers. Most changes end in OnPreview.
 * It writes every control value back into the node, asks the node for geometry and installs a new
 * DynamicDraw callback. Changes to the offset, count, flip or mode first pass through
 * ApplyHalfDistanceFromStartEnd, which rebuilds the offset curve. The shared m_inhibitEvents flag
 * makes handlers ignore control values that the code itself sets.
 */
using System;
using System.Linq;
using IxdeTo;
using Rhino.Display;
using Rhino.Geometry;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Input.Custom;
using Rhino.Commands;
using Rhino;
using System.Collections.Generic;

namespace FenreRio.UX
{
  /// <summary>
  /// The node is edited in place: every preview calls WriteBackNode, so the node already holds the
  /// dialog's values before OK is pressed.
  /// </summary>
  public class DecorationDialog : PatternNodeEtoDialog
  {
    private Rhino.RhinoDoc m_doc;
    private DecorationNode m_node;
    /// <summary>
    /// The parent curve as read in the constructor; the decoration geometry is always generated
    /// from this curve.
    /// </summary>
    private Curve m_targetCurve;
    /// <summary>
    /// The parent curve offset in world XY by the offset stepper, on the side chosen by
    /// m_node.Flip; start and end distances are measured along this curve.
    /// </summary>
    private Curve m_offsetCurve;

    //Dialog data:
    private bool m_inhibitEvents;
    /// <summary>
    /// Step used by every decimal stepper.
    /// </summary>
    private const double IncrementUpDown = 0.1;

    #region layout data

    private GroupBox m_methodBox;
    private Button m_isectBtn;
    private ImageView m_distanceBasedIcon;
    private ImageView m_numberBasedIcon;
    private ImageView m_isectBasedIcon;

    private RadioButton m_radioDistance;
    private RadioButton m_radioNumber;
    private RadioButton m_radioIntersect;
    private CustomEtoNumericStepper m_distanceBetweenDecUpDown;
    private CustomEtoNumericStepper m_numberOfDecUpDown;

    private GroupBox m_distanceBox;
    private CustomEtoNumericStepper m_distanceFromStartUpDown;
    private ImageView m_distanceFromStartIcon;

    private CustomEtoNumericStepper m_distanceFromEndUpDown;
    private ImageView m_distanceFromEndIcon;

    private Button m_distanceFromStartBtn;
    private Button m_distanceFromEndBtn;

    private CheckBox m_halfStartEndChk;

    private GroupBox m_propertyBox;
    private CustomEtoNumericStepper m_scaleXUpDown;
    private CustomEtoNumericStepper m_scaleYUpDown;
    private ImageView m_scaleXIcon;
    private ImageView m_scaleYIcon;

    private CustomEtoNumericStepper m_offsetValueUpDown;
    private ImageView m_offsetIcon;

    private Button m_flipBtn;
    private Button m_flipGeometryBtn;

    private Button m_okBtn;
    #endregion

    public DecorationDialog(DecorationNode node)
    {
      m_node = node;
      m_doc = node.GetDoc();
      m_targetCurve = node.GetParentGeometry();

      InitializeComponent();
      Title = "Decoration dialog";
      LocalizeForm();
      // The flag is raised while FillForm sets control values, so any handler that checks it
      // ignores those values.
      m_inhibitEvents = true;
      FillForm();
      m_inhibitEvents = false;

      // Must follow FillForm, because GetOffset reads the offset stepper that FillForm fills.
      m_offsetCurve = GetOffset(m_targetCurve);

      // With half distance stored on the node, the start and end values are derived again from the
      // count; this call also draws a preview.
      if (m_halfStartEndChk.Checked.Value)
      {
        ApplyHalfDistanceFromStartEnd(m_halfStartEndChk, null);
      }

      MapEvents();

      // First preview, drawn before the ValueChanged handlers below are attached.
      OnPreview(null, null);

      m_distanceBetweenDecUpDown.ValueChanged += OnPreview;
      m_distanceFromStartUpDown.ValueChanged += OnPreview;
      m_distanceFromEndUpDown.ValueChanged += OnPreview;
      m_scaleXUpDown.ValueChanged += OnPreview;
      m_scaleYUpDown.ValueChanged += OnPreview;
      m_distanceFromStartBtn.Click += PickPoint;
      m_distanceFromEndBtn.Click += PickPoint;
      // Passing the button as sender makes OnPreview toggle FlipGeometry.
      m_flipGeometryBtn.Click += (s, e) => { OnPreview(s, e); };
      // Flip changes the sign used by GetOffset, so the offset curve must be rebuilt before the
      // preview.
      m_flipBtn.Click += (s, e) => { m_node.Flip = !m_node.Flip; ApplyHalfDistanceFromStartEnd(s, e); };
      m_numberOfDecUpDown.ValueChanged += ApplyHalfDistanceFromStartEnd;
      // The offset stepper is not wired to OnPreview directly; ApplyHalfDistanceFromStartEnd
      // forwards it as sender, which lets OnPreview run CheckOffset.
      m_offsetValueUpDown.ValueChanged += ApplyHalfDistanceFromStartEnd;
      m_isectBtn.Click += OnIntersectionClicked;
      m_radioDistance.CheckedChanged += OnRadioCheckChanged;
      m_radioNumber.CheckedChanged += OnRadioCheckChanged;
      m_radioIntersect.CheckedChanged += OnRadioCheckChanged;
      m_halfStartEndChk.CheckedChanged += OnUseHalfDistanceFromStartEndChange;
      m_okBtn.Click += OnOkButtonClick;
    }
    /// <summary>
    /// Makes Enter trigger OK.
    /// </summary>
    public override void SetDefaultButton()
    {
      DefaultButton = m_okBtn;
    }

    /// <summary>
    /// Clamps the start distance to the target curve length and the end distance to what remains.
    /// For example, with length 10, start 7 and end 6, the end becomes min(6, 3) = 3.
    /// </summary>
    protected override void FillForm()
    {
      double curveLength = m_targetCurve.GetLength();
      m_distanceBetweenDecUpDown.Value = m_node.DistanceBetweenObj;
      m_numberOfDecUpDown.Value = m_node.ObjectCount;
      m_distanceFromStartUpDown.MaxValue = curveLength;
      m_distanceFromStartUpDown.Value = Math.Min(m_node.DistanceFromStart, curveLength);
      var distFromStart = m_distanceFromStartUpDown.Value;
      m_distanceFromEndUpDown.MaxValue = curveLength;
      m_distanceFromEndUpDown.Value = Math.Min(m_node.DistanceFromEnd, curveLength - distFromStart);
      m_scaleXUpDown.Value = m_node.ScaleX;
      m_scaleYUpDown.Value = m_node.ScaleY;
      m_offsetValueUpDown.Value = Math.Abs(m_node.OffsetValue);

      // A set intersection id takes precedence over Kind when the mode radio is chosen.
      if (m_node.IntersectionId != Guid.Empty)
      {
        m_radioIntersect.Checked = true;
        m_distanceBetweenDecUpDown.Enabled = false;
        m_numberOfDecUpDown.Enabled = false;
      }
      else
      {
        switch (m_node.Kind)
        {
          case DecorationNode.Sort.Distance:
            m_radioDistance.Checked = true;
            m_distanceBetweenDecUpDown.Enabled = true;
            m_numberOfDecUpDown.Enabled = false;
            break;
          case DecorationNode.Sort.Number:
            m_radioNumber.Checked = true;
            m_distanceBetweenDecUpDown.Enabled = false;
            m_numberOfDecUpDown.Enabled = true;
            break;
        }
      }
      // Set last so that RefreshFormState sees both the chosen radio and the checkbox.
      m_halfStartEndChk.Checked = m_node.HalfStartEndDistance;
      RefreshFormState();
    }

    /// <summary>
    /// Must run after InitializeComponent, because it writes into the controls; it also replaces
    /// the title set in the constructor.
    /// </summary>
    protected void LocalizeForm()
    {
      Title = I18n.Tr("Decoration properties");

      #region set icon description

      m_isectBtn.Text = I18n.Tr("Pick");

      m_methodBox.Text = I18n.Tr("Method");
      m_radioDistance.ToolTip = I18n.Tr("Distance method");
      m_distanceBasedIcon.ToolTip = I18n.Tr("Distance method");
      m_radioNumber.ToolTip = I18n.Tr("Number method");
      m_numberBasedIcon.ToolTip = I18n.Tr("Number method");
      m_radioIntersect.ToolTip = I18n.Tr("Intersection method");
      m_isectBasedIcon.ToolTip = I18n.Tr("Intersection method");
      m_distanceBetweenDecUpDown.ToolTip = I18n.Tr("Distance between decorations");
      m_numberOfDecUpDown.ToolTip = I18n.Tr("Number of decorations");
      m_isectBtn.ToolTip = I18n.Tr("Select intersecting");

      m_distanceBox.Text = I18n.Tr("Distance From");
      m_distanceFromStartUpDown.ToolTip = I18n.Tr("Distance from start");
      m_distanceFromStartIcon.ToolTip = I18n.Tr("Distance from start");
      m_distanceFromEndUpDown.ToolTip = I18n.Tr("Distance from end");
      m_distanceFromEndIcon.ToolTip = I18n.Tr("Distance from end");
      m_distanceFromStartBtn.ToolTip = I18n.Tr("Pick distance from start (W)");
      m_distanceFromEndBtn.ToolTip = I18n.Tr("Pick distance from end (E)");

      m_propertyBox.Text = I18n.Tr("Properties");
      m_scaleXUpDown.ToolTip = I18n.Tr("Scale X");
      m_scaleXIcon.ToolTip = I18n.Tr("Scale X");
      m_scaleYUpDown.ToolTip = I18n.Tr("Scale Y");
      m_scaleYIcon.ToolTip = I18n.Tr("Scale Y");
      m_offsetValueUpDown.ToolTip = I18n.Tr("Offset value");
      m_offsetIcon.ToolTip = I18n.Tr("Offset value");
      m_flipBtn.ToolTip = I18n.Tr("Flip (T)");
      m_flipGeometryBtn.ToolTip = I18n.Tr("Flip pattern");
      m_halfStartEndChk.Text = I18n.Tr("Use half distance");

      #endregion
    }

    /// <summary>
    /// Shortcuts: W and E pick start and end, T flips, and the Enter key or the right mouse button
    /// confirm with OK.
    /// </summary>
    protected override void MapEvents()
    {
      MapKey(Keys.W, () => { m_distanceFromStartBtn.PerformClick(); });
      MapKey(Keys.E, () => { m_distanceFromEndBtn.PerformClick(); });
      MapKey(Keys.T, () => { m_flipBtn.PerformClick(); });
      MapKey(Keys.Enter, () => { m_okBtn.PerformClick(); });
      MapMouseButton(MouseButtons.Alternate, () => { m_okBtn.PerformClick(); });
    }

    /// <summary>
    /// The node is changed only if an object is picked and its id can be assigned; otherwise the
    /// mode stays as it was.
    /// </summary>
    private void OnIntersectionClicked(object sender, EventArgs e) {
      PatternNodePushButton((snd, evt) => {
        using (var go = new CustomGetObject(m_doc))
        {
          // Pre-selection is disabled so the user must pick in the viewport.
          go.DisablePreSelect();
          if (go.Get() != Rhino.Input.GetResult.Object)
            return;

          var node = go.GetNode(true);
          try
          {
            m_node.IntersectionId = node.RhinoId;
          }catch(Exception ex)
          {
            RhinoApp.WriteLine("Cannot assign intersection: " + ex.Message);
            return;
          }
        }
        // Setting Checked raises OnRadioCheckChanged, which unchecks the other radios; the id is
        // kept because neither the distance radio nor the number radio is then checked.
        m_radioIntersect.Checked = true;
        m_distanceBetweenDecUpDown.Enabled = false;
        m_numberOfDecUpDown.Enabled = false;
        OnPreview(sender, e);
      });
    }
    /// <summary>
    /// The radios are created without a shared group, so exclusivity is enforced here. The other
    /// radios are unchecked under m_inhibitEvents, which makes their own CheckedChanged calls
    /// return early.
    /// </summary>
    private void OnRadioCheckChanged(object sender, EventArgs e)
    {
      if (m_inhibitEvents)
        return;

      RadioButton r = sender as RadioButton;
      m_inhibitEvents = true;
      if(r == m_radioDistance)
      {
        m_radioNumber.Checked = false;
        m_radioIntersect.Checked = false;
      }else if(r == m_radioNumber)
      {
        m_radioDistance.Checked = false;
        m_radioIntersect.Checked = false;
      }else
      {
        m_radioDistance.Checked = false;
        m_radioNumber.Checked = false;
      }
      m_inhibitEvents = false;

      ApplyHalfDistanceFromStartEnd(sender, e);
      // Clears the id when leaving intersection mode; FillForm gives a set id precedence, so
      // without this the dialog would reopen in intersection mode.
      if (m_radioDistance.Checked || m_radioNumber.Checked)
        m_node.IntersectionId = Guid.Empty;
    }

    private void OnPreview(object sender, EventArgs evt)
    {
      if (m_inhibitEvents)
        return;

      // Reached only when ApplyHalfDistanceFromStartEnd forwards the offset stepper as sender.
      if (sender == m_offsetValueUpDown)
      {
        CheckOffset();
      }
      if (sender == m_flipGeometryBtn)
      {
        m_node.FlipGeometry = !m_node.FlipGeometry;
      }

      // The node must hold the current control values before CreateGeometry uses them.
      WriteBackNode();

      Curve curveGeo = m_targetCurve;
      var geometrytodraw = m_node.CreateGeometry(curveGeo);
      curveGeo = m_offsetCurve;
      double curveLength = curveGeo.GetLength();
      
      var endDist = m_node.DistanceFromEnd;
      // On a closed curve with both distances at zero, the start and end points would coincide, so
      // the end is pulled back by 0.01 of length.
      if(m_node.DistanceFromStart == 0 && m_node.DistanceFromEnd == 0 && curveGeo.IsClosed)
      {
        endDist = 0.01;
      }

      Point3d startPoint = curveGeo.PointAtLength(m_node.DistanceFromStart);
      // The end point is measured back from the end: with length 20 and end distance 3, it lies at
      // length 17.
      Point3d endPoint = curveGeo.PointAtLength(curveLength - endDist);
      double to0, to1;
      curveGeo.ClosestPoint(startPoint, out to0);
      curveGeo.ClosestPoint(endPoint, out to1);

      Interval interval = curveGeo.Domain;
      interval.T0 = to0;
      interval.T1 = to1;

      // Equal parameters would make an empty interval, so the end is widened by 0.01.
      if (to0 == to1)
        interval.T1 = to1 + 0.01;

      curveGeo = curveGeo.Trim(interval);


      // The closure captures this call's points, trimmed curve and geometry; each preview replaces
      // the previous DrawFunc.
      DynamicDraw.DrawFunc = (e) =>
      {
        System.Drawing.Color previewColor = NodeSettings.PreviewColor;
        e.Display.DrawPoint(startPoint, System.Drawing.Color.LightGreen);
        e.Display.DrawPoint(endPoint, System.Drawing.Color.Red);
        if (curveGeo != null)
          e.Display.DrawCurve(curveGeo, previewColor);

        foreach (var cTD in geometrytodraw)
        {
          e.Display.DrawCurve(cTD, previewColor);
        }
        var offset = m_offsetCurve;
        // The offset curve is drawn dotted as 60 segments of equal parameter span, not equal
        // length.
        var step = (offset.Domain.Max - offset.Domain.Min) / 60;
        var t = offset.Domain.Min;
        for (int i = 0; i < 60; i++)
        {
          e.Display.DrawDottedLine(offset.PointAt(t), offset.PointAt(t + step), previewColor);
          t += step;
        }

        // In number mode, highlights the span between the first two decorations and labels it with
        // the spacing.
        if(m_radioNumber.Checked && geometrytodraw.Count >= 2)
        {
          double t0 = 0, t1 = 0;
          // On a closed curve with two pieces and zero start and end, the whole trimmed curve is
          // highlighted. Otherwise the span runs between the parameters nearest the centres of the
          // first two pieces' bounding boxes.
          if(m_targetCurve.IsClosed && geometrytodraw.Count == 2 && m_distanceFromStartUpDown.Value == 0 && m_distanceFromEndUpDown.Value == 0)
          {
            t0 = curveGeo.Domain.Min;
            t1 = curveGeo.Domain.Max;
          }
          else
          {
            var bbox = geometrytodraw[0].GetBoundingBox(false);
            var bbox1 = geometrytodraw[1].GetBoundingBox(false);
            curveGeo.ClosestPoint(bbox.Center, out t0);
            curveGeo.ClosestPoint(bbox1.Center, out t1);
          }

          var drawDomain = curveGeo.Domain;
          drawDomain.T0 = t0;
          drawDomain.T1 = t1;
          var draw = curveGeo.Trim(drawDomain);
          if(draw != null)
            e.Display.DrawCurve(draw, NodeSettings.PreviewColor, Utility.ScalePixels(2));

          // The label is shifted 5 units from the mid-parameter point by (-5cos, 5sin) of π/2
          // minus the tangent angle. For a tangent along X the angle is 0, which gives a shift of
          // (0, 5).
          var midpoint = (t1 + t0) / 2;
          var vector = curveGeo.TangentAt(midpoint);
          var tangant = Math.Atan(vector.Y / vector.X);
          var degree = Math.PI / 2 - tangant;
          var pointToDraw = curveGeo.PointAt(midpoint);
          var offset2 = 5.0;
          var olusturPoint = pointToDraw + new Point3d(-offset2 * Math.Cos(degree), offset2 * Math.Sin(degree), 0);
          double length2 = 0;
          // With half distance, the spacing is the full offset length divided by the count;
          // otherwise it is the trimmed length divided by count - 1. For example, 12/4 and 9/3
          // both give 3.00.
          if (m_halfStartEndChk.Checked.GetValueOrDefault())
            length2 = curveLength / m_numberOfDecUpDown.Value;
          else
            length2 = curveGeo.GetLength() / (m_numberOfDecUpDown.Value - 1);
          string text = Math.Round(length2, 2).ToString("F2");
          e.Display.Draw2dText(text, NodeSettings.PreviewColor, olusturPoint, true, Utility.ScalePixels(18));
        }
        
      };
      // The caps keep start plus end from exceeding the offset curve length, and never fall below
      // zero.
      m_distanceFromStartUpDown.MaxValue = Math.Max(0.0, curveLength - m_node.DistanceFromEnd);
      m_distanceFromEndUpDown.MaxValue = Math.Max(0.0, curveLength - m_node.DistanceFromStart);
      m_doc.Views.Redraw();
    }
    /// <summary>
    /// Kind is set only for the distance and number radios, so intersection mode keeps the previous
    /// Kind. The count is truncated to an int, and the offset is stored as the stepper's
    /// non-negative value.
    /// </summary>
    private void WriteBackNode()
    {
      m_node.DistanceBetweenObj = m_distanceBetweenDecUpDown.Value;
      m_node.ObjectCount = (int)m_numberOfDecUpDown.Value;
      m_node.DistanceFromStart = m_distanceFromStartUpDown.Value;
      m_node.DistanceFromEnd = m_distanceFromEndUpDown.Value;
      m_node.ScaleX = m_scaleXUpDown.Value;
      m_node.ScaleY = m_scaleYUpDown.Value;
      m_node.OffsetValue = m_offsetValueUpDown.Value;
      if (m_radioDistance.Checked)
        m_node.Kind = DecorationNode.Sort.Distance;
      if (m_radioNumber.Checked)
        m_node.Kind = DecorationNode.Sort.Number;
      m_node.HalfStartEndDistance = m_halfStartEndChk.Checked.GetValueOrDefault();
    }
    private void OnOkButtonClick(object sender, EventArgs e)
    {
      WriteBackNode();
      DialogResult = DialogResult.Ok;
      Close();
    }

    /// <summary>
    /// Start picking is limited to the part of the offset curve before the end distance, and end
    /// picking to the part after the start distance.
    /// </summary>
    private void PickPoint(object sender, EventArgs e)
    {
      PatternNodePushButton((snd, evt) =>
      {
        Curve curveGeo = m_offsetCurve;
        double length, length2;
        bool doPlace = true;
        Interval domainToUse = default(Interval);
        var offset = curveGeo.GetLength();

        if (sender == m_distanceFromStartBtn)
        {
          // If the end distance already covers the whole length (within 0.01), nothing is left to
          // pick.
          if (Math.Abs((m_node.DistanceFromEnd - offset)) < 0.01)
            doPlace = false;
          // Converts the arc length to a curve parameter for the trim interval.
          curveGeo.LengthParameter(curveGeo.GetLength() - m_node.DistanceFromEnd, out length2);
          domainToUse = new Interval(curveGeo.Domain.Min, length2);
        }
        else
        {
          if (Math.Abs((m_node.DistanceFromStart - offset)) < 0.01)
            doPlace = false;
          curveGeo.LengthParameter(m_node.DistanceFromStart, out length);
          domainToUse = new Interval(length, curveGeo.Domain.Max);
        }
        if (!doPlace)
          return;

        var trim = curveGeo.Trim(domainToUse);
        using (var go = new GetPoint())
        {
          go.Constrain(trim, false);
          if (sender == m_distanceFromStartBtn)
            go.SetCommandPrompt(I18n.Tr("Pick the point to start from"));
          else
            go.SetCommandPrompt(I18n.Tr("Pick the point where to end"));
          
          if (go.Get() != Rhino.Input.GetResult.Point)
            return;

          Point3d pt = go.Point();
          double to;
          
          // The parameter is taken on the full offset curve, so the lengths below are measured
          // from its start.
          curveGeo.ClosestPoint(pt, out to);
          if (sender == m_distanceFromStartBtn)
          {
            // The start is the arc length up to the pick, capped by the stepper maximum.
            m_node.DistanceFromStart = Math.Min((double)m_distanceFromStartUpDown.MaxValue, 
              curveGeo.GetLength(new Interval(curveGeo.Domain.Min, to)));
          }
          else if (curveGeo.IsClosed && to <= curveGeo.Domain.Min)
          {
            // On a closed curve, a pick at or before the domain start is the seam, so the end
            // distance is zero.
            m_node.DistanceFromEnd = 0.0;
          }
          else
          {
            // The end is the total length minus the length up to the pick; with length 20 and a
            // pick at length 14, the end is 6.
            m_node.DistanceFromEnd = Math.Min((double)m_distanceFromEndUpDown.MaxValue, curveGeo.GetLength() - curveGeo.GetLength(new Interval(curveGeo.Domain.Min, to)));
          }
        }
        // The steppers are updated under the flag so their ValueChanged handlers skip, and then a
        // single preview runs.
        m_inhibitEvents = true;
        m_distanceFromStartUpDown.Value = m_node.DistanceFromStart;
        m_distanceFromEndUpDown.Value = m_node.DistanceFromEnd;
        m_inhibitEvents = false;
        OnPreview(sender, e);
      });
    }

    /// <summary>
    /// Runs when the offset curve has become shorter than start plus end.
    /// </summary>
    void CheckOffset()
    {
      double offset = m_offsetCurve.GetLength();

      if (offset < m_node.DistanceFromEnd + m_node.DistanceFromStart)
      {
        // If the start alone reaches the length, start takes the whole length and end becomes 0.
        if(offset <= m_node.DistanceFromStart)
        {
          m_inhibitEvents = true;
          m_distanceFromEndUpDown.Value = 0.0;
          m_distanceFromStartUpDown.Value = offset;
        }
        else
        {
          // Otherwise end becomes length - start - 5; with length 30, start 10 and end 25, that is
          // 15. This branch leaves events enabled, so the stepper's ValueChanged runs a nested
          // OnPreview.
          m_distanceFromEndUpDown.Value = offset - m_node.DistanceFromStart - 5;
        }
        m_inhibitEvents = false;
      }
    }

    /// <summary>
    /// A zero offset returns the input curve itself. Otherwise the curve is offset in world XY with
    /// tolerance 0.01 and sharp corners, and the first result is used. If the offset fails, the
    /// error is logged and the input curve is returned.
    /// </summary>
    Curve GetOffset(Curve curveToOffset)
    {
      if (m_offsetValueUpDown.Value != 0.0)
      {
        var offsetValue = m_node.Flip ? -m_offsetValueUpDown.Value : m_offsetValueUpDown.Value;
        Curve[] curo = curveToOffset.Offset(Plane.WorldXY, (double)offsetValue, 0.01, CurveOffsetCornerStyle.Sharp);
        if (curo != null)
          curveToOffset = curo[0];
        else
          Logger.Error("Offset isn't possible");
      }
      return curveToOffset;
    }

    private void OnUseHalfDistanceFromStartEndChange(object sender, EventArgs e)
    {
      if (m_inhibitEvents)
        return;
      ApplyHalfDistanceFromStartEnd(sender, e);
    }

    /// <summary>
    /// In number mode with half distance, start and end are each set to half of one spacing,
    /// rounded to 2 decimals. For example, length 12 and count 4 give a spacing of 3, so both
    /// become 1.5.
    /// </summary>
    private void ApplyHalfDistanceFromStartEnd(object sender, EventArgs e)
    {
      m_offsetCurve = GetOffset(m_targetCurve);
      RefreshFormState();
      if (sender == m_offsetValueUpDown)
        m_offsetCurve = GetOffset(m_targetCurve);
      if (m_radioNumber.Checked)
      {
        if (m_halfStartEndChk.Checked.Value)
        {
          var offsetLength = m_offsetCurve.GetLength();
          offsetLength = offsetLength / m_numberOfDecUpDown.Value;
          m_inhibitEvents = true;
          m_distanceFromStartUpDown.Value = Math.Round(offsetLength / 2, 2);
          m_distanceFromEndUpDown.Value = Math.Round(offsetLength / 2, 2);
          m_inhibitEvents = false;
        }
      }
      OnPreview(sender, e);
    }

    /// <summary>
    /// Start and end can be edited in distance mode or whenever half distance is off, since only
    /// then are they not derived from the count. The checkbox is disabled in distance mode.
    /// </summary>
    private void RefreshFormState()
    {
      m_distanceBetweenDecUpDown.Enabled = m_radioDistance.Checked;
      m_numberOfDecUpDown.Enabled = m_radioNumber.Checked;
      m_distanceFromStartUpDown.Enabled = m_radioDistance.Checked || !m_halfStartEndChk.Checked.Value;
      m_distanceFromEndUpDown.Enabled = m_radioDistance.Checked || !m_halfStartEndChk.Checked.Value;
      m_distanceFromStartBtn.Enabled = m_radioDistance.Checked || !m_halfStartEndChk.Checked.Value;
      m_distanceFromEndBtn.Enabled = m_radioDistance.Checked || !m_halfStartEndChk.Checked.Value;
      m_halfStartEndChk.Enabled = !m_radioDistance.Checked;
    }

    /// <summary>
    /// Builds three columns: the method group, the start/end group, and the property group with OK
    /// beneath it.
    /// </summary>
    private void InitializeComponent()
    {
      Resizable = false;
      Padding = EtoUtils.DialogPadding;
      MinimumSize = new Size(200, 70);

      //Layout: METHODBOX
      m_radioDistance = new RadioButton();
      m_radioIntersect = new RadioButton();
      m_radioNumber = new RadioButton();
      m_distanceBasedIcon = new ImageView() { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_stab_distance_based_24) };
      m_numberBasedIcon = new ImageView() { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_stab_count_based_24) };
      m_isectBasedIcon = new ImageView() { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_deco_isect_24) };
      m_distanceBetweenDecUpDown = new CustomEtoNumericStepper { DecimalPlaces = 2, Increment = IncrementUpDown, MinValue = 0.0, TabIndex = 0 };
      m_numberOfDecUpDown = new CustomEtoNumericStepper { DecimalPlaces = 0, Increment = 1, MinValue = 0.0 };
      m_isectBtn = new Button() { Text = "Pick" };
      m_methodBox = new GroupBox
      {
        Padding = new Padding(0, EtoUtils.ControlSpacing, 0, 0)
        ,
        Content = new TableLayout
        {
          Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
          Rows =
          {
            new TableRow(m_distanceBasedIcon, m_radioDistance, EtoUtils.NonStretchableInRow(m_distanceBetweenDecUpDown)),
            new TableRow(m_numberBasedIcon, m_radioNumber, EtoUtils.NonStretchableInRow(m_numberOfDecUpDown)),
            new TableRow(m_isectBasedIcon, m_radioIntersect, EtoUtils.NonStretchableInRow(m_isectBtn))
          }
        }
      };

      //Layuout: STARTENDBOX
      m_distanceFromStartIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Icons.ic_stab_offset_from_start_24) };
      Panel distanceFromStartPanel = new Panel { Content = m_distanceFromStartIcon, BackgroundColor = Colors.LightGreen, Padding = 2 };
      m_distanceFromEndIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Icons.ic_stab_offset_from_end_24) };
      Panel distanceFromEndPanel = new Panel { Content = m_distanceFromEndIcon, BackgroundColor = Colors.Coral, Padding = 2 };
      m_distanceFromStartUpDown = new CustomEtoNumericStepper { Increment = IncrementUpDown, DecimalPlaces = 2, MinValue = 0.0 };
      m_distanceFromEndUpDown = new CustomEtoNumericStepper { Increment = IncrementUpDown, DecimalPlaces = 2, MinValue = 0.0 };
      m_distanceFromStartBtn = new Button { Style = "dflt-dlg-sq-btn", Image = EtoUtils.ToEto(Hires_Icons.ic_pickon_curve_position_24) };
      m_distanceFromEndBtn = new Button { Style = "dflt-dlg-sq-btn", Image = EtoUtils.ToEto(Hires_Icons.ic_pickon_curve_position_24) };

      m_halfStartEndChk = new CheckBox { Text = "Use half distance" };

      m_distanceBox = new GroupBox
      {
        Padding = new Padding(0, EtoUtils.ControlSpacing, 0, 0),
        Content = new TableLayout
        {
          Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
          Rows =
          {
            new TableRow(new TableLayout
            {
              Spacing = new Size(EtoUtils.ControlSpacing, 0),
              Rows =
              {
                new TableRow(distanceFromStartPanel, EtoUtils.NonStretchableInRow(m_distanceFromStartUpDown), EtoUtils.NonStretchableInRow(m_distanceFromStartBtn)),
                new TableRow(distanceFromEndPanel, EtoUtils.NonStretchableInRow(m_distanceFromEndUpDown), EtoUtils.NonStretchableInRow(m_distanceFromEndBtn))
              }
            }),
            TableLayout.Horizontal(EtoUtils.ControlSpacing, m_halfStartEndChk, null)
          },
        }
      };

      //Layuout: PROPERTYBOX
      m_scaleXIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_gimp_line_H_scale_24) };
      m_scaleYIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_gimp_line_V_scale_24) };
      m_scaleXUpDown = new CustomEtoNumericStepper { Increment = IncrementUpDown, DecimalPlaces = 2, MinValue = 0.0 };
      m_scaleYUpDown = new CustomEtoNumericStepper { Increment = IncrementUpDown, DecimalPlaces = 2, MinValue = 0.0 };

      m_offsetIcon = new ImageView { Style = "dflt-dlg-icon", Image = EtoUtils.ToEto(Hires_Icons.ic_stab_offset_24) };
      m_offsetValueUpDown = new CustomEtoNumericStepper { Increment = IncrementUpDown, DecimalPlaces = 2, MinValue = 0.0 };

      m_flipBtn = new Button { Style = "dflt-dlg-sq-btn", Image = EtoUtils.ToEto(Hires_Icons.ic_staboffset_flip_24) };
      m_flipGeometryBtn = new Button { Style = "dflt-dlg-sq-btn", Image = EtoUtils.ToEto(Hires_Icons.ic_notch_flip) };

      m_propertyBox = new GroupBox
      {
        Padding = new Padding(0, EtoUtils.ControlSpacing, 0, 0)
        ,
        Content = new TableLayout
        {
          Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
          Rows =
          {
            new TableRow(new TableLayout {
              Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
              Rows =
              {
                new TableRow(m_scaleXIcon, EtoUtils.NonStretchableInRow(m_scaleXUpDown)),
                new TableRow(m_scaleYIcon, EtoUtils.NonStretchableInRow(m_scaleYUpDown))
              }
            }, new TableLayout {
              Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
              Rows =
              {
                TableLayout.Horizontal(EtoUtils.ControlSpacing, m_offsetIcon, EtoUtils.NonStretchableInRow(m_offsetValueUpDown)),
                TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_flipBtn, m_flipGeometryBtn)
              }
            }
            )
          }
        }
      };

      m_okBtn = new Button() { Text = "OK" };
      Content = TableLayout.Horizontal(EtoUtils.ControlSpacing, m_methodBox, m_distanceBox,
        new TableLayout
        {
          Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
          Rows =
          {
            m_propertyBox,
            TableLayout.Horizontal(null, m_okBtn)
          }
        });
    }
  }
}
