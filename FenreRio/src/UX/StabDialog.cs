/*
 * Edits a StabNode's placement settings along its parent curve and previews the result live in the
 * Rhino viewports. The constructor loads the node into the controls, builds an offset copy of the
 * curve, runs one preview, then wires the handlers. Most edits pass through
 * ApplyHalfDistanceFromStartEnd, which refreshes enabled states, may rebuild the offset curve or
 * recompute the end distances, and then calls OnPreview. OnPreview writes the control values back
 * into the node, asks the node for its geometry and installs a DynamicDraw callback. The
 * m_inhibitEvents flag is raised around code that sets controls itself, so those changes do not
 * re-enter the preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using Rhino.Geometry;
using IxdeTo;
using Rhino.UI;

namespace FenreRio.UX
{
  /// <summary>
  /// Holds the node being edited, its parent curve and an offset copy of it; the remaining fields
  /// are the controls built in InitializeComponent.
  /// </summary>
  public class StabDialog : PatternNodeEtoDialog
  {
    private Rhino.RhinoDoc m_doc;
    private IxdeTo.StabNode m_node;
    private Curve m_targetCurve;
    /// <summary>
    /// Serves three purposes: the offset tolerance, a small gap that keeps trim intervals from
    /// collapsing, and the comparison threshold in PickPoint.
    /// </summary>
    private const double Tolerance = 0.01;
    /// <summary>
    /// While true, OnPreview, the radio handlers and the half-distance checkbox handler return at
    /// once.
    /// </summary>
    private bool m_inhibitEvents;

    /// <summary>
    /// The target curve offset by the offset stepper, with the node's Flip and Reverse applied. It
    /// is rebuilt on flip, reverse and offset changes, and used for trimming, picking and
    /// half-distance math.
    /// </summary>
    Curve m_offsetCurve;

    private GroupBox m_methodBox;
    private RadioButton m_distanceRadio;
    private ImageView m_distanceImage;
    private RadioButton m_numberRadio;
    private ImageView m_numberImage;
    private CustomEtoNumericStepper m_distanceBetweenStabStepper;
    private CustomEtoNumericStepper m_numberOfStabStepper;
    private GroupBox m_distanceBox;
    private ImageView m_distanceFromStartImage;
    private CustomEtoNumericStepper m_distanceFromStartStepper;
    private Button m_distanceFromStartBtn;
    private ImageView m_distanceFromEndImage;
    private CustomEtoNumericStepper m_distanceFromEndStepper;
    private Button m_distanceFromEndBtn;
    private CheckBox m_halfStartEndChk;
    private GroupBox m_propertyBox;
    private ImageView m_offsetImage;
    private CustomEtoNumericStepper m_offsetStepper;
    private Button m_flipBtn;
    private Button m_reverseBtn;
    private ImageView m_diameterImage;
    private CustomEtoNumericStepper m_diameterStepper;
    private Button m_okBtn;

    public StabDialog(IxdeTo.StabNode node)
    {
      m_node = node;
      m_doc = m_node.GetDoc();
      m_targetCurve = m_node.GetParentGeometry("", true);
      InitializeComponent();
      LocalizeForm();
      m_inhibitEvents = true;
      FillForm();
      m_inhibitEvents = false;
      // Must come after FillForm, because GetOffset reads the offset stepper's value.
      m_offsetCurve = GetOffset(m_targetCurve);
      // With half distance on, the start and end distances are recomputed from the loaded count
      // before the first preview. This call also runs OnPreview.
      if (m_halfStartEndChk.Checked == true)
      {
        ApplyHalfDistanceFromStartEnd(m_halfStartEndChk, null);
      }

      MapEvents();
      SetupIcons();
      // Preview once before the stepper handlers are attached, so the viewport shows the node as
      // loaded.
      OnPreview(null, null);
      // Spacing, end-distance and diameter changes go straight to the preview. Count and offset
      // changes go through ApplyHalfDistanceFromStartEnd, because they alter the derived distances
      // or the offset curve.
      m_distanceBetweenStabStepper.ValueChanged += (s, e) => OnPreview(s, e);
      m_distanceFromStartStepper.ValueChanged += (s, e) => OnPreview(s, e);
      m_distanceFromEndStepper.ValueChanged += (s, e) => OnPreview(s, e);
      m_diameterStepper.ValueChanged += (s, e) => OnPreview(s, e);

      m_distanceRadio.CheckedChanged += new EventHandler<EventArgs>(RadioDistanceCheckedChanged);
      m_numberRadio.CheckedChanged += new EventHandler<EventArgs>(RadioNumberCheckedChanged);
      m_distanceFromStartBtn.Click += new EventHandler<EventArgs>(PickPoint);
      m_distanceFromEndBtn.Click += new EventHandler<EventArgs>(PickPoint);
      m_halfStartEndChk.CheckedChanged += new EventHandler<EventArgs>(OnUseHalfDistanceFromStartEndChange);
      m_numberOfStabStepper.ValueChanged += (s, e) => ApplyHalfDistanceFromStartEnd(s, e);
      m_flipBtn.Click += new EventHandler<EventArgs>(OnFlipButtonClick);
      m_reverseBtn.Click += new EventHandler<EventArgs>(OnReverseButtonClick);
      m_offsetStepper.ValueChanged += (s, e) => ApplyHalfDistanceFromStartEnd(s, e);
      m_okBtn.Click += new EventHandler<EventArgs>(OnOkButtonClick);
    }
    public override void SetDefaultButton()
    {
      DefaultButton = m_okBtn;
    }

    protected override void SafeOnShown()
    {
      m_numberRadio.Focus();
    }

    void SetupIcons()
    {
      m_distanceImage.Image = Icons.ic_stab_distance_based_24.ToEto();
      m_numberImage.Image = Icons.ic_stab_count_based_24.ToEto();
      m_distanceFromStartImage.Image = Icons.ic_stab_offset_from_start_24.ToEto();
      m_distanceFromEndImage.Image = Icons.ic_stab_offset_from_end_24.ToEto();
      m_distanceFromStartBtn.Image = Icons.ic_pickon_curve_position_24.ToEto();
      m_distanceFromEndBtn.Image = Icons.ic_pickon_curve_position_24.ToEto();
      m_offsetImage.Image = Icons.ic_stab_offset_24.ToEto();
      m_diameterImage.Image = Icons.ic_stab_radius_24.ToEto();
      m_flipBtn.Image = Icons.ic_stab_offset_flip_24.ToEto();
      m_reverseBtn.Image = Icons.ic_stab_reverse_24.ToEto();
    }

    /// <summary>
    /// Only the newly checked radio acts, so switching method triggers one update rather than two.
    /// </summary>
    void RadioDistanceCheckedChanged(Object sender, EventArgs e)
    {
      if (m_inhibitEvents) return;
      if (m_distanceRadio.Checked == true)
      {
        ApplyHalfDistanceFromStartEnd(sender, e);
      }
    }
    void RadioNumberCheckedChanged(Object sender, EventArgs e)
    {
      if (m_inhibitEvents) return;
      if (m_numberRadio.Checked == true)
      {
        ApplyHalfDistanceFromStartEnd(sender, e);
      }
    }

    /// <summary>
    /// Replaces the default texts set in InitializeComponent with translated ones.
    /// </summary>
    protected void LocalizeForm()
    {
      Title = IxdeTo.I18n.Tr("Stab Properties");
      m_methodBox.Text = IxdeTo.I18n.Tr("Method");
      m_distanceRadio.ToolTip = IxdeTo.I18n.Tr("Distance method");
      m_distanceImage.ToolTip = IxdeTo.I18n.Tr("Distance method");
      m_numberRadio.ToolTip = IxdeTo.I18n.Tr("Number method");
      m_numberImage.ToolTip = IxdeTo.I18n.Tr("Number method");
      m_distanceBetweenStabStepper.ToolTip = IxdeTo.I18n.Tr("Distance between stabs");
      m_numberOfStabStepper.ToolTip = IxdeTo.I18n.Tr("Number of stabs");

      m_distanceBox.Text = IxdeTo.I18n.Tr("Distance From");
      m_distanceFromStartStepper.ToolTip = IxdeTo.I18n.Tr("Distance from start");
      m_distanceFromStartImage.ToolTip = IxdeTo.I18n.Tr("Distance from start");
      m_distanceFromEndStepper.ToolTip = IxdeTo.I18n.Tr("Distance from end");
      m_distanceFromEndImage.ToolTip = IxdeTo.I18n.Tr("Distance from end");
      m_distanceFromStartBtn.ToolTip = IxdeTo.I18n.Tr("Pick distance from start (W)");
      m_distanceFromEndBtn.ToolTip = IxdeTo.I18n.Tr("Pick distance from end (E)");

      m_propertyBox.Text = IxdeTo.I18n.Tr("Stab Properties");
      m_offsetStepper.ToolTip = IxdeTo.I18n.Tr("Offset value");
      m_offsetImage.ToolTip = IxdeTo.I18n.Tr("Offset value");
      m_diameterStepper.ToolTip = IxdeTo.I18n.Tr("Diameter");
      m_diameterImage.ToolTip = IxdeTo.I18n.Tr("Diameter");
      m_flipBtn.ToolTip = IxdeTo.I18n.Tr("Flip (T)");
      m_reverseBtn.ToolTip = IxdeTo.I18n.Tr("Reverse direction") + " (R)";
      m_halfStartEndChk.Text = IxdeTo.I18n.Tr("Use half distance");

    }
    protected override void FillForm()
    {
      double length = m_targetCurve.GetLength();
      double max;
      if (length < double.MinValue)
        max = double.MinValue;
      else if (length > double.MaxValue)
        max = double.MaxValue;
      else
        max = length;
      m_distanceBetweenStabStepper.Value = m_node.DistanceBetweenObj;
      m_numberOfStabStepper.Value = m_node.ObjectCount;
      m_distanceFromStartStepper.MaxValue = max;
      // Start is capped at the curve length and end at the length left after start, so the loaded
      // values never overlap. For example, length 10, start 7 and end 5 give end 3.
      m_distanceFromStartStepper.Value = Math.Min(m_node.DistanceFromStart, length);
      double startOffset = m_distanceFromStartStepper.Value;
      m_distanceFromEndStepper.MaxValue = max;
      m_distanceFromEndStepper.Value = Math.Min(m_node.DistanceFromEnd, length - startOffset);
      // The node stores a radius but the dialog shows a diameter; WriteBackNode halves it again.
      m_diameterStepper.Value = m_node.Radius * 2.0;
      // Only the magnitude is shown; the offset side comes from the node's Flip flag in GetOffset.
      m_offsetStepper.Value = Math.Abs(m_node.OffsetValue);
      // Any Kind other than these two leaves both radios as they are.
      switch (m_node.Kind)
      {
        case IxdeTo.MultiObjectNode.Sort.Distance:
          m_distanceRadio.Checked = true; m_numberRadio.Checked = false; break;
        case IxdeTo.MultiObjectNode.Sort.Number:
          m_numberRadio.Checked = true; m_distanceRadio.Checked = false; break;
      }
      m_halfStartEndChk.Checked = m_node.HalfStartEndDistance;
      RefreshFormState();
    }

    protected override void MapEvents()
    {
      // These keys match the letters shown in the tooltips.
      MapKey(Keys.W, () => m_distanceFromStartBtn.PerformClick());
      MapKey(Keys.E, () => m_distanceFromEndBtn.PerformClick());
      MapKey(Keys.T, () => m_flipBtn.PerformClick());
      MapKey(Keys.R, () => m_reverseBtn.PerformClick());
      MapKey(Keys.Enter, () => m_okBtn.PerformClick());
      //Map right mouse button to OK.  too convenient to pass up
      MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick());
    }

    void OnPreview(object sender, EventArgs evt)
    {
      if (m_inhibitEvents) return;
      // A new offset curve may be shorter than start plus end distance. It is only checked when
      // the offset stepper caused the call.
      if (sender == m_offsetStepper)
        CheckOffset();
      // The node must hold the current control values before CreateGeometry is asked for the
      // stabs.
      WriteBackNode();
      Curve curveGeo = m_targetCurve;
      List<Curve> geometrytodraw = m_node.CreateGeometry(curveGeo);
      //Note: we use m_offsetCurve rather than m_targetCurve for this because it includes the offset.
      curveGeo = m_offsetCurve;
      double curveLength = curveGeo.GetLength();
      double distanceFromEnd = m_node.DistanceFromEnd;
      // On a closed curve with both distances zero, the start and end points coincide. Pulling the
      // end back by Tolerance keeps the trim from being empty.
      if (m_node.DistanceFromStart == 0 && m_node.DistanceFromEnd == 0 && curveGeo.IsClosed)
        distanceFromEnd = Tolerance;
      Point3d startPoint = curveGeo.PointAtLength(m_node.DistanceFromStart);
      Point3d endPoint = curveGeo.PointAtLength(curveLength - distanceFromEnd);
      double t0, t1;
      // Trim works on parameters, so both points are converted back to curve parameters.
      curveGeo.ClosestPoint(startPoint, out t0);
      curveGeo.ClosestPoint(endPoint, out t1);

      Rhino.Geometry.Interval domain = curveGeo.Domain;
      domain.T0 = t0;
      domain.T1 = t1;
      // Equal parameters would give a zero-width interval, so T1 is widened slightly.
      if (t0 == t1)
        domain.T1 = t1 + Tolerance;

      curveGeo = curveGeo.Trim(domain);

      // The closure captures the points, the trimmed curve and the stab list from this call. It
      // reads the radio, stepper and checkbox states live on every redraw.
      DynamicDraw.DrawFunc = (e) =>
      {
        System.Drawing.Color previewColor = IxdeTo.NodeSettings.PreviewColor;
        e.Display.DrawPoint(startPoint, System.Drawing.Color.LightGreen);
        e.Display.DrawPoint(endPoint, System.Drawing.Color.Red);
        if (curveGeo != null)
          e.Display.DrawCurve(curveGeo, previewColor);
        foreach (Curve content in geometrytodraw)
        {
          e.Display.DrawCurve(content, previewColor);
        }
        Curve line = m_offsetCurve;
        double length = (line.Domain.Max - line.Domain.Min) / 60;
        double param = line.Domain.Min;
        // Draws the whole offset curve as 60 dotted pieces of equal parameter width, not equal
        // length. For example, domain 0 to 30 gives steps of 0.5.
        for (int i = 0; i < 60; ++i)
        {
          e.Display.DrawDottedLine(line.PointAt(param), line.PointAt(param + length), previewColor);
          param += length;
        }
        // The spacing label appears only in Number mode and only when there are at least two
        // stabs.
        if (m_numberRadio.Checked && geometrytodraw.Count >= 2 && curveGeo != null)
        {
          double minparamater = 0, maxparamater = 0;
          // For a closed curve with two stabs and zero end distances, the whole trimmed curve is
          // used. Otherwise the span runs between the projected centres of the first two stab
          // circles.
          if (m_targetCurve.IsClosed && geometrytodraw.Count == 2 && m_distanceFromStartStepper.Value == 0 && m_distanceFromEndStepper.Value == 0)
          {
            minparamater = curveGeo.Domain.Min;
            maxparamater = curveGeo.Domain.Max;
          }
          else
          {
            Circle circle, fcircle;
            geometrytodraw[0].TryGetCircle(out circle);
            geometrytodraw[1].TryGetCircle(out fcircle);
            curveGeo.ClosestPoint(circle.Center, out minparamater);
            curveGeo.ClosestPoint(fcircle.Center, out maxparamater);
          }
          var trimDomain = curveGeo.Domain;
          trimDomain.T0 = minparamater;
          trimDomain.T1 = maxparamater;
          var newcurve = curveGeo.Trim(trimDomain);
          if (newcurve != null)
            e.Display.DrawCurve(newcurve, IxdeTo.NodeSettings.PreviewColor, IxdeTo.Utility.ScalePixels(2));
          //Diaply custom text at middle curve to show the distance between each selected geometry
          double mStep = (maxparamater + minparamater) / 2;
          Rhino.Geometry.Vector3d tagent = curveGeo.TangentAt(mStep);
          double cosine = Math.Atan(tagent.Y / tagent.X);
          double vessel = Math.PI / 2 - cosine;
          Point3d posPoint = curveGeo.PointAt(mStep);
          double length1 = 5; //offsetLength
          Point3d textPoint = new Point3d(posPoint);
          textPoint += new Point3d(-length1 * Math.Cos(vessel), length1 * Math.Sin(vessel), 0);
          double lengthBetweenTwo = 0;
          // With half distance, spacing is the offset length divided by the count: 100 and 4 give
          // 25.00. Without it, spacing is the trimmed length over count minus one: 90 and 4 give
          // 30.00.
          if (m_halfStartEndChk.Checked == true)
          {
            lengthBetweenTwo = curveLength / m_numberOfStabStepper.Value;
          }
          else
          {
            lengthBetweenTwo = curveGeo.GetLength() / (m_numberOfStabStepper.Value - 1d);
          }
          string distbetweenContent = Math.Round(lengthBetweenTwo, 2).ToString("F2");
          e.Display.Draw2dText(distbetweenContent, IxdeTo.NodeSettings.PreviewColor, textPoint, true, IxdeTo.Utility.ScalePixels(18));
        }
      };
      // Each end stepper's maximum is the length left after the other distance, never below zero.
      // For example, length 10 and end 4 allow a start of up to 6.
      m_distanceFromStartStepper.MaxValue = Math.Max(0, curveLength - m_node.DistanceFromEnd);
      m_distanceFromEndStepper.MaxValue = Math.Max(0, curveLength - m_node.DistanceFromStart);
      // The redraw invokes the DrawFunc installed above.
      m_doc.Views.Redraw();
    }
    /// <summary>
    /// The count is truncated to an int and the diameter halved. A null checkbox state counts as
    /// false.
    /// </summary>
    void WriteBackNode()
    {
      m_node.DistanceBetweenObj = m_distanceBetweenStabStepper.Value;
      m_node.ObjectCount = (int)m_numberOfStabStepper.Value;
      m_node.DistanceFromStart = m_distanceFromStartStepper.Value;
      m_node.DistanceFromEnd = m_distanceFromEndStepper.Value;
      m_node.Radius = m_diameterStepper.Value * 0.5;
      m_node.OffsetValue = m_offsetStepper.Value;
      // If neither radio is checked, Kind keeps its previous value.
      if (m_distanceRadio.Checked == true)
        m_node.Kind = IxdeTo.MultiObjectNode.Sort.Distance;
      if (m_numberRadio.Checked == true)
        m_node.Kind = IxdeTo.MultiObjectNode.Sort.Number;
      m_node.HalfStartEndDistance = m_halfStartEndChk.Checked == true;
    }
    void OnOkButtonClick(object sender, EventArgs e)
    {
      WriteBackNode();
      DialogResult = DialogResult.Ok;
      Close();
    }
    /// <summary>
    /// Toggles the node flag directly, since no control holds it. The offset curve is rebuilt
    /// before distances and preview are recomputed.
    /// </summary>
    void OnFlipButtonClick(object sender, EventArgs e)
    {
      m_node.Flip = !m_node.Flip;
      m_offsetCurve = GetOffset(m_targetCurve);
      ApplyHalfDistanceFromStartEnd(sender, e);
    }
    void OnReverseButtonClick(object s, EventArgs e)
    {
      m_node.Reverse = !m_node.Reverse;
      m_offsetCurve = GetOffset(m_targetCurve);
      ApplyHalfDistanceFromStartEnd(s, e);
    }
    /// <summary>
    /// Lets the user set one end distance by picking on the offset curve. The pick is limited to
    /// the stretch not already taken by the other distance.
    /// </summary>
    void PickPoint(object sender, EventArgs e)
    {
      Curve baseCurve = m_offsetCurve;
      double param;
      bool isvalid = true;
      var newdomain = new Rhino.Geometry.Interval();
      var curvelength = baseCurve.GetLength();
      // A start pick ranges from the curve start to where the end distance begins. If the end
      // distance spans the whole curve within Tolerance, nothing is left to pick.
      if (sender == m_distanceFromStartBtn)
      {
        if (Math.Abs(m_node.DistanceFromEnd - curvelength) < Tolerance)
          isvalid = false;
        // LengthParameter turns the arc length into the curve parameter used for the trim
        // interval.
        baseCurve.LengthParameter(baseCurve.GetLength() - m_node.DistanceFromEnd, out param);
        newdomain = new Rhino.Geometry.Interval(baseCurve.Domain.Min, param);
      }
      else
      {
        if (Math.Abs(m_node.DistanceFromStart - curvelength) < Tolerance)
          isvalid = false;
        baseCurve.LengthParameter(m_node.DistanceFromStart, out param);
        newdomain = new Rhino.Geometry.Interval(param, baseCurve.Domain.Max);
      }
      if (!isvalid)
        return;
      Curve selectableCurve = baseCurve.Trim(newdomain);
      // The picking runs inside a callback passed to PatternNodePushButton, and the distances are
      // applied afterwards.
      PatternNodePushButton(new EventHandler<EventArgs>((snd, args) =>
      {
        using (Rhino.Input.Custom.GetPoint gp = new Rhino.Input.Custom.GetPoint())
        {
          gp.Constrain(selectableCurve, false);
          if (sender == m_distanceFromStartBtn)
            gp.SetCommandPrompt(IxdeTo.I18n.Tr("Pick the point to start from"));
          else
            gp.SetCommandPrompt(IxdeTo.I18n.Tr("Pick the point where to end"));
          // A cancel or any non-point result leaves both distances unchanged.
          if (gp.Get() != Rhino.Input.GetResult.Point)
            return;
          Point3d picked = gp.Point();
          double t;
          baseCurve.ClosestPoint(picked, out t);
          // The start distance is the arc length from the curve start to the pick, capped at the
          // stepper maximum.
          if (sender == m_distanceFromStartBtn)
            m_node.DistanceFromStart = Math.Min((double)m_distanceFromStartStepper.MaxValue, baseCurve.GetLength(new Rhino.Geometry.Interval(baseCurve.Domain.Min, t)));
          else
          {
            // On a closed curve, a pick at the domain start is the seam and counts as zero end
            // distance. Otherwise the end distance is total length minus length to the pick: 50
            // and 35 give 15.
            if (baseCurve.IsClosed && t <= baseCurve.Domain.Min)
              m_node.DistanceFromEnd = 0;
            else
              m_node.DistanceFromEnd = Math.Min((double)m_distanceFromEndStepper.MaxValue, baseCurve.GetLength() - baseCurve.GetLength(new Rhino.Geometry.Interval(baseCurve.Domain.Min, t)));
          }
        }
        // The steppers are set with events inhibited, so their ValueChanged previews return early;
        // one explicit preview follows.
        m_inhibitEvents = true;
        m_distanceFromStartStepper.Value = m_node.DistanceFromStart;
        m_distanceFromEndStepper.Value = m_node.DistanceFromEnd;
        m_inhibitEvents = false;
        OnPreview(sender, e);
      }));
    }
    /// <summary>
    /// If the offset curve is shorter than start plus end, the steppers are adjusted. OnPreview
    /// then writes them into the node. For example, length 20, start 8 and end 15 give end 7.
    /// </summary>
    void CheckOffset()
    {
      var curveLength = m_offsetCurve.GetLength();
      if (curveLength < m_node.DistanceFromEnd + m_node.DistanceFromStart)
      {
        m_inhibitEvents = true;
        // When start alone reaches the length, start becomes the full length and end becomes zero.
        if (curveLength <= m_node.DistanceFromStart)
        {
          m_distanceFromEndStepper.Value = 0;
          m_distanceFromStartStepper.Value = curveLength;
        }
        else
          m_distanceFromEndStepper.Value = curveLength - m_node.DistanceFromStart - 5;
        m_inhibitEvents = false;
      }
    }

    /// <summary>
    /// Returns a duplicate of the curve when the offset is zero or the offset fails. Otherwise it
    /// returns the first curve of a sharp-cornered offset in the WorldXY plane.
    /// </summary>
    Curve GetOffset(Curve curveToOffset)
    {
      Curve curve = curveToOffset.DuplicateCurve();
      if (m_offsetStepper.Value != 0)
      {
        // Flip negates the distance; reversing the copy first also swaps the side Offset uses.
        // Reverse only affects the result when the offset is nonzero.
        double distance = m_node.Flip ? -m_offsetStepper.Value : m_offsetStepper.Value;
        Rhino.Geometry.Curve curvetooffset = curveToOffset.DuplicateShallow() as Rhino.Geometry.Curve;
        if (m_node.Reverse)
          curvetooffset.Reverse();
        Curve[] offsetCurve = curvetooffset.Offset(Rhino.Geometry.Plane.WorldXY, distance, Tolerance, Rhino.Geometry.CurveOffsetCornerStyle.Sharp);
        if (offsetCurve != null)
          curve = offsetCurve[0];
        else
          IxdeTo.Logger.Warning("Offset isn't possible");
      }
      return curve;
    }

    void OnUseHalfDistanceFromStartEndChange(object sender, EventArgs e)
    {
      if (m_inhibitEvents)
        return;
      ApplyHalfDistanceFromStartEnd(sender, e);
    }

    /// <summary>
    /// Called by most controls; it finishes with a preview.
    /// </summary>
    void ApplyHalfDistanceFromStartEnd(object sender, EventArgs e)
    {
      // Runs first so radio exclusivity and enabled states match before anything is computed.
      RefreshFormState();
      if (sender == m_offsetStepper)
        m_offsetCurve = GetOffset(m_targetCurve);      
      // In Number mode with half distance, each end gets half the spacing. Length 100 and count 4
      // give spacing 25, so start and end are both 12.5.
      if (m_numberRadio.Checked)
      {
        if (m_halfStartEndChk.Checked == true)
        {
          double getlength = m_offsetCurve.GetLength();
          getlength = getlength / m_numberOfStabStepper.Value;
          m_inhibitEvents = true;
          m_distanceFromStartStepper.Value = Math.Round(getlength / 2, 2);
          m_distanceFromEndStepper.Value = Math.Round(getlength / 2, 2);
          m_inhibitEvents = false;
        }
      }
      OnPreview(sender, e);
    }

    /// <summary>
    /// Distance mode enables spacing, end steppers and pick buttons, and disables count and the
    /// checkbox. Number mode enables count and the checkbox, and enables the end controls only when
    /// half distance is off, since they are computed otherwise.
    /// </summary>
    void RefreshFormState()
    {
      bool enableDistanceFromStartEnd = m_halfStartEndChk.Checked == true;
      m_distanceBetweenStabStepper.Enabled = m_distanceRadio.Checked;
      m_distanceFromStartStepper.Enabled = m_distanceRadio.Checked || enableDistanceFromStartEnd == false;
      m_distanceFromEndStepper.Enabled = m_distanceRadio.Checked || enableDistanceFromStartEnd == false;
      m_distanceFromStartBtn.Enabled = m_distanceRadio.Checked || enableDistanceFromStartEnd == false;
      m_distanceFromEndBtn.Enabled = m_distanceRadio.Checked || enableDistanceFromStartEnd == false;
      m_numberOfStabStepper.Enabled = !m_distanceRadio.Checked;
      m_halfStartEndChk.Enabled = !m_distanceRadio.Checked;
      if (m_distanceRadio.Checked)
        m_numberRadio.Checked = false;
      if (m_numberRadio.Checked)
        m_distanceRadio.Checked = false;
    }

    /// <summary>
    /// Lays out three group boxes side by side with OK below them on the right. The number radio
    /// takes the distance radio as its controller, so the two form one group. The count stepper's
    /// minimum of 1 keeps the division by count in ApplyHalfDistanceFromStartEnd off zero.
    /// </summary>
    private void InitializeComponent()
    {

      Title = "Stab properties";
      MinimumSize = new Size(300, 100);

      Padding = 4;
      m_methodBox = new GroupBox { Text = "Method", ID = "m_methodBox" };
      m_distanceRadio = new RadioButton { ID = "m_distanceRadio" };
      m_numberRadio = new RadioButton(m_distanceRadio) { ID = "m_numberRadio" };
      m_distanceImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_distanceImage" };
      m_numberImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_numberImage" };
      m_distanceBetweenStabStepper = new CustomEtoNumericStepper { MinValue = 0.1, Increment = 0.1, DecimalPlaces = 2, ID = "m_distanceBetweenStabStepper" };
      m_numberOfStabStepper = new CustomEtoNumericStepper { MinValue = 1, Increment = 1, DecimalPlaces = 0, ID = "m_numberOfStabStepper" };
      m_methodBox.Content = new TableLayout
      {
        Padding = 4,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          TableLayout.Horizontal(EtoUtils.ControlSpacing, m_distanceRadio, m_distanceImage, m_distanceBetweenStabStepper),
          TableLayout.Horizontal(EtoUtils.ControlSpacing,m_numberRadio, m_numberImage, m_numberOfStabStepper),
          null,
        },
      };
      m_distanceBox = new GroupBox { Text = "Distance from", ID = "m_distanceBox" };
      m_distanceFromStartImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_distanceFromStartImage" };
      m_distanceFromEndImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_distanceFromEndImage" };
      m_distanceFromStartStepper = new CustomEtoNumericStepper { MinValue = 0, Increment = 0.1, DecimalPlaces = 2, ID = "m_distanceFromStartStepper" };
      m_distanceFromEndStepper = new CustomEtoNumericStepper { MinValue = 0, Increment = 0.1, DecimalPlaces = 2, ID = "m_distanceFromEndStepper" };
      m_distanceFromStartBtn = new Button { Style = "dflt-dlg-sq-btn", ID = "m_distanceFromStartBtn" };
      m_distanceFromEndBtn = new Button { Style = "dflt-dlg-sq-btn", ID = "m_distanceFromEndBtn" };
      m_halfStartEndChk = new CheckBox { Text = "Use half distance", ID = "m_halfStartEndChk" };
      m_distanceBox.Content = new TableLayout
      {
        Padding = 4,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          TableLayout.Horizontal(EtoUtils.ControlSpacing, m_distanceFromStartImage, m_distanceFromStartStepper, m_distanceFromStartBtn),
          TableLayout.Horizontal(EtoUtils.ControlSpacing, m_distanceFromEndImage, m_distanceFromEndStepper, m_distanceFromEndBtn),
          m_halfStartEndChk,
        },
      };
      m_propertyBox = new GroupBox { Text = "Stab properties", ID = "m_propertyBox" };
      m_offsetImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_offsetImage" };
      m_offsetStepper = new CustomEtoNumericStepper { MinValue = 0, Increment = 0.1, DecimalPlaces = 2, ID = "m_offsetStepper" };
      m_flipBtn = new Button { Style = "dflt-dlg-sq-btn", ID = "m_flipBtn" };
      m_reverseBtn = new Button { Style = "dflt-dlg-sq-btn", ID = "m_reverseBtn" };
      m_diameterImage = new ImageView { Style = "dflt-dlg-icon", ID = "m_diameterImage" };
      m_diameterStepper = new CustomEtoNumericStepper { MinValue = 0.1, Increment = 0.1, DecimalPlaces = 2, ID = "m_diameterStepper" };
      m_propertyBox.Content = new TableLayout
      {
        Padding = 4,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          TableLayout.Horizontal(EtoUtils.ControlSpacing, m_offsetImage, m_offsetStepper, m_flipBtn),
          TableLayout.Horizontal(EtoUtils.ControlSpacing, m_diameterImage, m_diameterStepper, m_reverseBtn),
          null,
        },
      };
      m_okBtn = new Button { Text = "OK", ID = "m_okBtn" };
      Content = new TableLayout
      {
        Padding = 4,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          TableLayout.Horizontal(EtoUtils.ControlSpacing, m_methodBox, m_distanceBox, m_propertyBox),
          TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_okBtn),
        },
      };
    }
  }
}
