/*
 * A modal Eto dialog for setting a reference length and width and a target length and width for a
 * set of document curves, either by typing values or by picking two points in a Rhino viewport.
 * FillForm seeds all four steppers from the XY extents of the supplied bounding box. A change to
 * any stepper rebuilds a scale transform about the box centre through
 * ScalePatternCmd.ComputeTransformation and installs a preview that draws transformed copies of
 * the curves. The caller reads the four public size fields, which OK overwrites with the stepper
 * values.
 */
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace FenreRio.UX
{
  public class ScalePatternDialog : PatternNodeEtoDialog
  {
    #region attributes

    RhinoDoc m_doc;
    BoundingBox m_bbox;
    List<Guid> m_guids = new List<Guid>();
    /// <summary>
    /// These hold the rounded bounding-box extents from FillForm until OK replaces them with the
    /// stepper values.
    /// </summary>
    public double OriginLen;
    public double OriginWid;
    public double TargetLen;
    public double TargetWid;

    Label m_lengthLbl;
    Label m_widthLbl;
    Label m_column1;
    Label m_column2;
    CustomEtoNumericStepper m_refLenUpDown;
    CustomEtoNumericStepper m_refWidUpDown;
    Button m_pickLenBtn;
    Button m_pickWidBtn;
    Label m_units1;
    Label m_units2;
    ImageView m_arrow1;
    ImageView m_arrow2;
    CustomEtoNumericStepper m_targetLenUpDown;
    CustomEtoNumericStepper m_targetWidUpDown;
    Button m_pickTargetLen;
    Button m_pickTargetWid;
    Label m_units3;
    Label m_units4;
    GroupBox m_setSizeGbox;
    Button m_okBtn;

    /// <summary>
    /// Shared width applied to all four numeric steppers so the two rows line up.
    /// </summary>
    int m_updDownWidth = 80;

    #endregion attributes

    public ScalePatternDialog(RhinoDoc doc, List<Guid> guids, BoundingBox bbox)
    {
      m_doc = doc;
      m_guids = guids;
      m_bbox = bbox;

      // The controls must exist before FillForm writes their values. Events are attached last, so
      // seeding the steppers does not trigger a preview rebuild.
      InitializeComponent();
      FillForm();
      MapEvents();
    }

    public override void SetDefaultButton()
    {
      DefaultButton = m_okBtn;
    }

    protected override void MapEvents()
    {
      m_pickLenBtn.Click += OnPickDistanceClick;
      m_pickWidBtn.Click += OnPickDistanceClick;
      m_pickTargetLen.Click += OnPickDistanceClick;
      m_pickTargetWid.Click += OnPickDistanceClick;
      m_targetLenUpDown.ValueChanged += OnDistanceChanged;
      m_targetWidUpDown.ValueChanged += OnDistanceChanged;
      m_refLenUpDown.ValueChanged += OnDistanceChanged;
      m_refWidUpDown.ValueChanged += OnDistanceChanged;
      m_okBtn.Click += OnOkClick;
    }

    protected override void FillForm()
    {
      // Length is the X extent and width the Y extent, rounded to two decimals. A box from X 0 to
      // 10.456 gives a length of 10.46.
      var length = Math.Round(m_bbox.Max.X - m_bbox.Min.X, 2);
      var width = Math.Round(m_bbox.Max.Y - m_bbox.Min.Y, 2);

      OriginLen = length;
      OriginWid = width;
      TargetLen = length;
      TargetWid = width;

      m_refLenUpDown.Value = length;
      m_refWidUpDown.Value = width;
      m_targetLenUpDown.Value = length;
      m_targetWidUpDown.Value = width;
    }

    void OnDistanceChanged(object sender, EventArgs e)
    {
      // The transform is computed once here and captured by the draw delegate, so each redraw
      // reuses it until the next stepper change.
      var trans = ScalePatternCmd.ComputeTransformation(m_refLenUpDown.Value, m_refWidUpDown.Value, m_targetLenUpDown.Value, m_targetWidUpDown.Value, m_bbox.Center);

      DynamicDraw.DrawFunc = delegate (DrawEventArgs args)
      {
        foreach (var guid in m_guids)
        {
          var revObj = Utility.FindObject(m_doc, guid);
          // Each draw works on a duplicate, so the document geometry itself is never transformed
          // by the preview.
          var dupGeo = revObj.Geometry.Duplicate();
          var flag = dupGeo.Transform(trans);
          if (flag)
            args.Display.DrawCurve(dupGeo as Curve, NodeSettings.PreviewColor);
        }
      };
      m_doc.Views.Redraw();
    }

    void OnPickDistanceClick(object sender, EventArgs e)
    {
      // The stored preview is switched off while points are picked, so it does not overlap the
      // live drawing of the pick.
      DynamicDraw.Enabled = false;
      m_doc.Views.Redraw();

      PatternNodePushButton(delegate (object s, EventArgs args)
      {
        Point3d firstPoint;

        var crossColor = Color.WhiteSmoke;

        using (var getPoint = new GetPoint())
        {
          getPoint.SetCommandPrompt(I18n.Tr("Please select the point to start the measurement from"));

          getPoint.DynamicDraw += delegate (object sndr, GetPointDrawEventArgs evt)
          {
            UXUtils.DrawCrosshair(evt.Viewport, evt.CurrentPoint, crossColor, evt.Display);
          };

          if (getPoint.Get() != GetResult.Point)
            return;

          firstPoint = getPoint.Point();
        }

        Point3d secondPoint;

        using (var getPoint = new GetPoint())
        {
          // Length buttons constrain the second point to a line along X through the first point,
          // and width buttons to a line along Y. The measured distance is therefore purely
          // horizontal or vertical.
          if (sender == m_pickLenBtn || sender == m_pickTargetLen)
            getPoint.Constrain(firstPoint, new Point3d(firstPoint.X + 1, firstPoint.Y, 0));
          else
            getPoint.Constrain(firstPoint, new Point3d(firstPoint.X, firstPoint.Y + 1, 0));

          getPoint.SetCommandPrompt(I18n.Tr("Please select the point to end the measurement"));
          // The base point makes Rhino draw its tracking line from the first pick.
          getPoint.SetBasePoint(firstPoint, true);

          getPoint.DynamicDraw += delegate (object sndr, GetPointDrawEventArgs evt)
          {
            UXUtils.DrawCrosshair(evt.Viewport, evt.CurrentPoint, crossColor, evt.Display);

            WriteDynamicDistance(evt, firstPoint);

            // Only target picks get a live preview of the resulting scale. Reference picks show
            // just the distance.
            if (sender == m_pickTargetLen || sender == m_pickTargetWid)
              DrawDynamicTrans(evt, sender, firstPoint.DistanceTo(evt.CurrentPoint));
          };

          if (getPoint.Get() != GetResult.Point)
            return;

          secondPoint = getPoint.Point();
        }

        var distance = firstPoint.DistanceTo(secondPoint);
 
        // The final else covers m_pickTargetWid by elimination, since only the four pick buttons
        // are wired to this handler.
        if (sender == m_pickLenBtn)
          m_refLenUpDown.Value = distance;

        else if (sender == m_pickWidBtn)
          m_refWidUpDown.Value = distance;

        else if (sender == m_pickTargetLen)
          m_targetLenUpDown.Value = distance;

        else
          m_targetWidUpDown.Value = distance;

        DynamicDraw.Enabled = true;
        m_doc.Views.Redraw();
      });
    }

    void OnOkClick(object sender, EventArgs e)
    {
      OriginLen = m_refLenUpDown.Value;
      OriginWid = m_refWidUpDown.Value;
      TargetLen = m_targetLenUpDown.Value;
      TargetWid = m_targetWidUpDown.Value;

      DialogResult = DialogResult.Ok;
      Close();
    }

    void WriteDynamicDistance(GetPointDrawEventArgs evt, Point3d fst)
    {
      var dynamicColor = NodeSettings.PreviewColor;
      evt.Display.DrawLine(fst, evt.CurrentPoint, dynamicColor);
      var distance = fst.DistanceTo(evt.CurrentPoint);
      // The distance is shown with three decimals, followed by the document unit name.
      var units = $"{distance:F3} {RhinoDoc.ActiveDoc.GetUnitSystemName(true, false, true, true)}";
      
      var pt = evt.Viewport.ScreenToClient(System.Windows.Forms.Cursor.Position);
      // The label sits 10 pixels right of and 20 pixels above the cursor, in viewport client
      // coordinates.
      var textLocation = new Point2d(pt.X + 10, pt.Y - 20);

      evt.Display.DrawPoint(fst, dynamicColor);
      evt.Display.Draw2dText(units, Color.White, textLocation, false, Utility.ScalePixels(16), "Arial bold");
    }

    /// <summary>
    /// Substitutes the distance being picked for the matching target value and keeps the other
    /// three stepper values, so the yellow curves show the scale that the pick would produce.
    /// </summary>
    void DrawDynamicTrans(GetPointDrawEventArgs evt, object sender, double distance)
    {
      var trans = default(Transform);

      if (sender == m_pickTargetLen)
        trans = ScalePatternCmd.ComputeTransformation(
          m_refLenUpDown.Value,
          m_refWidUpDown.Value,
          distance,
          m_targetWidUpDown.Value,
          m_bbox.Center
          );

      else if (sender == m_pickTargetWid)
        trans = ScalePatternCmd.ComputeTransformation(
          m_refLenUpDown.Value,
          m_refWidUpDown.Value,
          m_targetLenUpDown.Value,
          distance,
          m_bbox.Center
          );

      foreach (var guid in m_guids)
      {
        var revObj = Utility.FindObject(m_doc, guid);
        var dupGeo = revObj.Geometry.Duplicate();
        var flag = dupGeo.Transform(trans);
        if (flag)
          evt.Display.DrawCurve(dupGeo as Curve, Color.Yellow);
      }
    }

    /// <summary>
    /// Each of the two rows reads: label, colon, reference stepper, units, pick button, arrow,
    /// target stepper, units, pick button. OK is the only button, and it is the one that sets
    /// DialogResult.
    /// </summary>
    void InitializeComponent()
    {
      Title = "Resize pattern";
      Padding = EtoUtils.DialogPadding;

      m_lengthLbl = EtoUtils.CreateLabel(I18n.Tr("Length"), 21);
      m_widthLbl = EtoUtils.CreateLabel(I18n.Tr("Width"), 21);

      m_refLenUpDown = EtoUtils.CreateNumericUpDown(2, 0.1);
      m_refLenUpDown.Width = m_updDownWidth;
      m_refWidUpDown = EtoUtils.CreateNumericUpDown(2, 0.1);
      m_refWidUpDown.Width = m_updDownWidth;

      m_units1 = EtoUtils.CreateLabel(m_doc.GetUnitSystemName(true, false, true, true), 21);
      m_units2 = EtoUtils.CreateLabel(m_doc.GetUnitSystemName(true, false, true, true), 21);

      m_column1 = new Label { Text = ":" };
      m_column2 = new Label { Text = ":" };

      m_pickLenBtn = EtoUtils.CreateSquareButton(22);
      m_pickLenBtn.Image = UXUtils.GetEtoBitmap("ic_pickon_curve_position_24");
      m_pickWidBtn = EtoUtils.CreateSquareButton(22);
      m_pickWidBtn.Image = UXUtils.GetEtoBitmap("ic_pickon_curve_position_24");

      m_arrow1 = new ImageView();
      m_arrow2 = new ImageView();
      m_arrow1.Image = UXUtils.GetEtoBitmap("ic_node_move_right_24");
      m_arrow2.Image = UXUtils.GetEtoBitmap("ic_node_move_right_24");

      m_targetLenUpDown = EtoUtils.CreateNumericUpDown(2, 0.1);
      m_targetLenUpDown.Width = m_updDownWidth;
      m_targetWidUpDown = EtoUtils.CreateNumericUpDown(2, 0.1);
      m_targetWidUpDown.Width = m_updDownWidth;
      m_pickTargetLen = EtoUtils.CreateSquareButton(22);
      m_pickTargetLen.Image = UXUtils.GetEtoBitmap("ic_pickon_curve_position_24");
      m_pickTargetWid = EtoUtils.CreateSquareButton(22);
      m_pickTargetWid.Image = UXUtils.GetEtoBitmap("ic_pickon_curve_position_24");

      m_units3 = EtoUtils.CreateLabel(m_doc.GetUnitSystemName(true, false, true, true), 21);
      m_units4 = EtoUtils.CreateLabel(m_doc.GetUnitSystemName(true, false, true, true), 21);

      var resizePatternTable = new TableLayout();
      resizePatternTable.Height = -1;
      resizePatternTable.Width = -1;
      resizePatternTable.Padding = EtoUtils.LayoutPadding;
      resizePatternTable.Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);

      resizePatternTable.Rows.Add(new TableRow(new TableCell[]
      {
        m_lengthLbl,
        m_column1,
        m_refLenUpDown,
        m_units1,
        EtoUtils.NonStretchableInRow(m_pickLenBtn),
        m_arrow1,
        m_targetLenUpDown,
        m_units2,
        EtoUtils.NonStretchableInRow(m_pickTargetLen)
      })
      { ScaleHeight = false });

      resizePatternTable.Rows.Add(new TableRow(new TableCell[]
      {
        m_widthLbl,
        m_column2,
        m_refWidUpDown,
        m_units3,
        EtoUtils.NonStretchableInRow(m_pickWidBtn),
        m_arrow2,
        m_targetWidUpDown,
        m_units4,
        EtoUtils.NonStretchableInRow(m_pickTargetWid)
      })
      { ScaleHeight = false });

      m_setSizeGbox = EtoUtils.CreateGroupBox(resizePatternTable, I18n.Tr("Set scale"));
      m_setSizeGbox.Padding = 0;

      m_okBtn = EtoUtils.CreateButton(75, 22);
      m_okBtn.Text = I18n.Tr("OK");

      var okCancelButtons = new TableLayout
      {
        Rows =
        {
          new TableRow(
            null, m_okBtn
          )
        }
      };

      Content = new TableLayout
      {
        Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          m_setSizeGbox,
          okCancelButtons
        }
      };
    }
  }
}
