/*
 * Shows a dialog that edits a print box node: where it is anchored on its parent curve, how far it
 * sits from that point, its rotation and scale, and which text lines it prints. The constructor
 * copies the node's placement into working fields, builds and fills the controls, then wires the
 * handlers. The two pick buttons run interactive point picks that change those fields. Each change
 * goes through OnPreview, which writes the fields back to the node and hands its rebuilt curve to
 * DynamicDraw. OK writes the placement and the checkbox flags to the node, then closes.
 */
using System;
using System.Drawing;
using System.IO;

using Eto.Drawing;
using Eto.Forms;

using netDxf;

using Rhino;
using Rhino.Collections;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.ApplicationSettings;

using IxdeTo;
using IxdeTo.Parts;
using IxdeTo.Grade;
using Rhino.UI;

namespace FenreRio.UX
{
  /// <summary>
  /// Working copies of the placement live in the fields below; the pick handlers change them, and
  /// WriteBackNode pushes them into the node.
  /// </summary>
  public class PrintBoxDialog : PatternNodeEtoDialog
  {
    private PrintBoxNode m_node;
    private RhinoDoc     m_doc;
    private bool         m_isEdit; // edit mode
    /// <summary>
    /// The curve the anchor point lies on; both pick handlers evaluate and constrain picks against
    /// it.
    /// </summary>
    protected Curve      m_targetCurve;
    /// <summary>
    /// Normalized curve parameter of the anchor (0 = start of the domain, 1 = end), so it holds
    /// whatever the curve's real domain is.
    /// </summary>
    protected double     m_anchorPtParam;
    /// <summary>
    /// Angle in radians from the world X axis, measured in the world XY plane.
    /// </summary>
    protected double     m_rotation;
    /// <summary>
    /// Offset vector from the anchor point on the curve to the box position.
    /// </summary>
    protected Vector3d   m_distance;
    private   PartManager m_partMan;
    private Label            m_scaleLbl;
    private CustomEtoNumericStepper m_scaleFactorUpDown;
    private Button             m_pickBtn;
    private Button             m_anchorPointBtn;
    private GroupBox           m_generalBox;
    private GroupBox           m_textBox;
    private CheckBox           m_modelChk;
    private CheckBox           m_partNameChk;
    private CheckBox           m_dateChk;
    private CheckBox           m_areaChk;
    private CheckBox           m_perimeterChk;
    private CheckBox           m_sizeChk;
    private TextBox            m_areaTxt;
    private TextBox            m_perimeterTxt;
    private TextBox            m_modelTxt;
    private TextBox            m_sizeTxt;
    private TextBox            m_partNameTxt;
    private TextBox            m_dateTxt;
    private Button             m_okBtn;

    /// <summary>
    /// InitializeComponent must run first because the other steps touch its controls. ValueChanged
    /// is hooked after FillForm, so loading the stored scale does not start a preview. The final
    /// OnPreview shows the starting geometry.
    /// </summary>
    public PrintBoxDialog(PrintBoxNode node, bool isEdit = false)
    {
      m_node          = node;
      m_doc           = Utility.GetDocFromId(node.DocId);
      m_isEdit        = isEdit;
      m_partMan       = PartManager.AcquireFromDoc(m_doc);
      m_targetCurve   = node.GetParentGeometry();
      m_anchorPtParam = node.AnchorPointParam;
      m_rotation      = node.Rotation;
      m_distance      = node.GetDistance();

      InitializeComponent();
      FillForm();
      LocalizeForm();
      MapEvents();

      m_scaleFactorUpDown.ValueChanged += (s, evt) => OnPreview();
      m_okBtn.Click   += OnOk;
      m_pickBtn.Click += OnPickPosition;
      m_anchorPointBtn.Click += OnPickAnchor;
      OnPreview();
    }

    public override void SetDefaultButton()
    {
      DefaultButton = m_okBtn;
    }

    protected override void FillForm()
    {
      m_scaleFactorUpDown.Value = m_node.ScaleFactor;

      // The model name is the document file name without its extension, e.g. "Shirt.3dm" gives
      // "Shirt".
      m_modelTxt.Text    = Path.GetFileNameWithoutExtension(m_doc.Name);

      var unitSystemName = m_doc.GetUnitSystemName(true, false, false, true);

      // Joins the parent object's part names with ", " and then trims the trailing separator, e.g.
      // Front and Back give "Front, Back".
      var partNames = NodeRegistry.Get(m_doc, m_node.ParentObjectId).GetPartNames();
      foreach (var partName in partNames)
      {
        m_partNameTxt.Text += partName + ", ";
      }
      m_partNameTxt.Text = m_partNameTxt.Text.TrimEnd(',', ' ');

      // Area and perimeter come from the node's first part name, or else from the first active
      // part. If neither gives a PatternPart, both boxes stay empty.
      var defaultPartNames = m_node.GetPartNames();
      PatternPart defaultPart = null;
      if (defaultPartNames.Length > 0)
      {
        defaultPart = m_partMan.Get(defaultPartNames[0]) as PatternPart;
      }
      else
      {
        var activeParts = m_partMan.GetActiveParts();
        if (activeParts.Count > 0)
        {
          defaultPart = activeParts[0];
        }
      }

      if (defaultPart != null)
      {
        // Three decimals in invariant culture, with "2" appended to the unit name, e.g. an area of
        // 12.3456 in mm shows "12.346 mm2".
        m_areaTxt.Text      = $"{defaultPart.Area.ToInvariantString("F3")} {unitSystemName}" + "2";
        m_perimeterTxt.Text = $"{defaultPart.Peripheral.ToInvariantString("F3")} {unitSystemName}";
      }

      var processor = GradeProcessor.FromDoc(m_doc);
      // The size text is set only when the grade table is valid; otherwise it stays empty.
      if (processor.IsTableValid())
      {
        m_sizeTxt.Text = processor.Table.SampleSizeName;
      }

      // Date and time of opening the dialog, in the current culture's short formats, joined by a
      // space.
      var now = DateTime.Now;
      m_dateTxt.Text = now.ToShortDateString() + " ";
      m_dateTxt.Text += now.ToShortTimeString();

      m_partNameChk.Checked = m_node.PrintPartName;
      m_modelChk.Checked    = m_node.PrintModelName;
      m_areaChk.Checked     = m_node.PrintArea;
      m_perimeterChk.Checked = m_node.PrintPeripheral;
      m_dateChk.Checked      = m_node.PrintDate;
      m_sizeChk.Checked      = m_node.PrintSize;
    }

    private void LocalizeForm()
    {
      // Replaces the English captions set in InitializeComponent with translated ones.
      Title = I18n.Tr("Print box");
      m_generalBox.Text = I18n.Tr("General");
      m_textBox.Text = I18n.Tr("Text");
      m_modelChk.Text = I18n.Tr("Model name");
      m_partNameChk.Text = I18n.Tr("Part name");
      m_dateChk.Text = I18n.Tr("Date");
      m_areaChk.Text = I18n.Tr("Area");
      m_perimeterChk.Text = I18n.Tr("Peripheral");
      m_sizeChk.Text = I18n.Tr("Size");
      m_pickBtn.ToolTip = I18n.Tr("Pick position of the print box");
      m_anchorPointBtn.ToolTip = I18n.Tr("Pick anchor point");
      m_modelChk.ToolTip = I18n.Tr("Print model name");
      m_partNameChk.ToolTip = I18n.Tr("Print part names. Only one of them will be written during export");
      m_dateChk.ToolTip = I18n.Tr("Print date");
      m_areaChk.ToolTip = I18n.Tr("Print area of the part");
      m_perimeterChk.ToolTip = I18n.Tr("Print perimeter of the part");
      m_sizeChk.ToolTip = I18n.Tr("Print size");
    }

    protected override void MapEvents()
    {
      // T starts the position-and-rotation pick.
      MapKey(Keys.T, () =>
      {
        m_pickBtn.PerformClick();
      });
      // Enter and the alternate mouse button both confirm, just like pressing OK.
      MapKey(Keys.Enter, () =>
      {
        m_okBtn.PerformClick();
      });
      MapMouseButton(MouseButtons.Alternate, () =>
      {
        m_okBtn.PerformClick();
      });
    }

    /// <summary>
    /// Moves the anchor along the curve but keeps the box where it is. The old box position is the
    /// old anchor plus m_distance, and the new distance is that position minus the new anchor.
    /// Example: anchor (0,0,0) with distance (10,5,0) puts the box at (10,5,0). A new anchor at
    /// (4,0,0) gives distance (6,5,0). Rotation is left unchanged.
    /// </summary>
    private void OnPickAnchor(object sender, EventArgs e)
    {
      Point3d anchorPt = Point3d.Unset;
      Point3d oldEndPosition = Point3d.Unset;

      PatternNodePushButton((snd, args) =>
      {
        var oldAnchorPoint = m_node.GetAnchorPoint();
        // ParameterAt turns the stored normalized value into a real parameter, e.g. 0.25 on domain
        // [0,20] gives 5.
        oldEndPosition = m_targetCurve.PointAt(m_targetCurve.Domain.ParameterAt(m_anchorPtParam)) + m_distance;
        using (var gp = new GetPoint())
        {
          gp.SetCommandPrompt(I18n.Tr("Please select new anchor point"));
          // Constraining to the curve keeps the picked point on it, so the closest-point lookup
          // below lands on that point.
          gp.Constrain(m_targetCurve, false);
          gp.DynamicDraw += (obj, evt) =>
          {
            var curPt = evt.CurrentPoint;
            var translation = new Vector3d(oldEndPosition - curPt);
            var curve = m_node.CreateGeometry(curPt, translation, m_rotation);
            var previewColor = IxdeTo.NodeSettings.PreviewColor;
            // Draw the move distance.
            var moveLine = new Line(curPt, translation);
            // Line from the candidate anchor to the fixed box position, i.e. the distance that
            // would be stored.
            evt.Display.DrawLine(moveLine, previewColor);
            evt.Display.DrawPoint(oldAnchorPoint, previewColor);
            evt.Display.DrawCurve(curve, previewColor);
          };
          if (gp.Get() != GetResult.Point)
          {
            return;
          }
          anchorPt = gp.Point();
        }
      });

      // If the pick was cancelled, anchorPt stays Point3d.Unset and oldEndPosition may be Unset
      // too; nothing is changed then.
      if (!anchorPt.IsValid || !oldEndPosition.IsValid)
      {
        return;
      }
      m_targetCurve.ClosestPoint(anchorPt, out var t);
      m_anchorPtParam = m_targetCurve.Domain.NormalizedParameterAt(t);
      m_distance = oldEndPosition - anchorPt;
      OnPreview();
    }

    /// <summary>
    /// Two picks in a row: first the box position, previewed with rotation 0, then a direction from
    /// that position that sets the rotation. Cancelling either pick leaves every field unchanged.
    /// </summary>
    private void OnPickPosition(object sender, EventArgs e)
    {
      var pickPoint = Point3d.Unset;
      var point = Point3d.Unset;
      var currentDistance = Vector3d.Zero;

      PatternNodePushButton((snd, args) =>
      {
        using (var gp = new GetPoint())
        {
          gp.SetCommandPrompt(I18n.Tr("Please select the position of the print box"));
          gp.DynamicDraw += (obj, evt) =>
          {
            var curPt = evt.CurrentPoint;
            var translation = new Vector3d(curPt - m_node.GetAnchorPoint());
            var previewColor = IxdeTo.NodeSettings.PreviewColor;
            var curve = m_node.CreateGeometry(m_anchorPtParam, translation, 0);
            evt.Display.DrawPoint(m_node.GetAnchorPoint(), previewColor);
            evt.Display.DrawCurve(curve, previewColor);
          };
          if (gp.Get() != GetResult.Point)
          {
            return;
          }
          pickPoint = gp.Point();
        }
        // Offset from the node's current anchor to the first picked point; the rotation preview
        // and the final m_distance both use it.
        currentDistance = new Vector3d(pickPoint - m_node.GetAnchorPoint());
        using (var gp1 = new GetPoint())
        {
          // The second pick is drawn from the first point, so the rotation preview follows the
          // cursor around it.
          gp1.SetBasePoint(pickPoint, true);
          gp1.SetCommandPrompt(I18n.Tr("Please select the rotation of the print box"));
          gp1.DynamicDraw += (obj, evt) =>
          {
            var curPt = evt.CurrentPoint;
            var refVec = new Vector3d(curPt - pickPoint);
            var angle = Vector3d.VectorAngle(Vector3d.XAxis, refVec, Plane.WorldXY);
            var curve = m_node.CreateGeometry(m_anchorPtParam, currentDistance, angle);
            var previewColor = IxdeTo.NodeSettings.PreviewColor;
            evt.Display.DrawPoint(m_node.GetAnchorPoint(), previewColor);
            evt.Display.DrawCurve(curve, previewColor);
          };
          if (gp1.Get() != GetResult.Point)
          {
            return;
          }
          point = gp1.Point();
        }
      });

      // If either pick was cancelled, point or pickPoint is still Point3d.Unset and nothing is
      // changed.
      if (!point.IsValid || !pickPoint.IsValid)
      {
        return;
      }
      var refVector = new Vector3d(point - pickPoint);
      // Example: position (10,0,0) and second point (10,5,0) give the vector (0,5,0), so the
      // rotation is π/2.
      m_rotation = Vector3d.VectorAngle(Vector3d.XAxis, refVector, Plane.WorldXY);
      m_distance = currentDistance;
      OnPreview();
    }

    private void FillAreaPeripheral(object sender, EventArgs evt)
    {
      var partNames = m_partNameTxt.Text?.Split(',');
      if (partNames == null || partNames.Length < 1)
      {
        return;
      }
      string partName = partNames[0].Trim();
      var part = m_partMan.Get(partName) as PatternPart;
      var unitSystemName = m_doc.GetUnitSystemName(true, false, false, true);
      m_areaTxt.Text = $"{part.Area.ToInvariantString("F3")} {unitSystemName}" + "2";
      m_perimeterTxt.Text = $"{part.Peripheral.ToInvariantString("F3")} {unitSystemName}";
    }

    /// <summary>
    /// Called both by the preview and by OK, so the node holds the edited placement as soon as any
    /// preview runs.
    /// </summary>
    private void WriteBackNode()
    {
      // The print box scale is a whole number, and the stepper offers whole numbers only, so the
      // cast loses nothing.
      m_node.ScaleFactor     = (int)m_scaleFactorUpDown.Value;
      m_node.AnchorPointParam = m_anchorPtParam;
      m_node.Rotation        = m_rotation;
      m_node.Distance        = m_distance;
    }

    private void OnPreview()
    {
      WriteBackNode();
      m_doc.Views.Redraw();
      // Builds the geometry from the values just written back, so the preview always matches the
      // node's current state.
      DynamicDraw.CurveToDraw = m_node.CreateGeometry();
      if (m_isEdit)
      {
        // Edit mode draws the preview green and thicker.
        DynamicDraw.DrawColor = System.Drawing.Color.Green;
        DynamicDraw.CurveThickness = 2;
      }
      m_doc.Views.Redraw();
    }

    private void OnOk(object sender, EventArgs evt)
    {
      WriteBackNode();
      // The checkbox flags reach the node only here; the preview writes placement and scale alone.
      m_node.PrintModelName    = m_modelChk.Checked.Value;
      m_node.PrintPartName     = m_partNameChk.Checked.Value;
      m_node.PrintSize         = m_sizeChk.Checked.Value; 
      m_node.PrintArea         = m_areaChk.Checked.Value;
      m_node.PrintPeripheral   = m_perimeterChk.Checked.Value;
      m_node.PrintDate         = m_dateChk.Checked.Value;
      DialogResult             = DialogResult.Ok;
      Close();
    }

    /// <summary>
    /// MinValue 2 with Increment 1 and no decimals limits the scale to whole numbers from 2 up. The
    /// null rows around the stepper are scaling spacers that centre it vertically next to the
    /// buttons. The variable t3 is reused for the text table, and the leading null cell pushes OK
    /// to the right.
    /// </summary>
    private void InitializeComponent()
    {
      MinimumSize = new Eto.Drawing.Size(280, 200);
      Resizable  = false;
      Padding    = EtoUtils.DialogPadding;

      m_scaleLbl = new Label() { Text = "Scale factor" };
      m_scaleFactorUpDown = new CustomEtoNumericStepper()
      {
        DecimalPlaces = 0,
        Increment     = 1,
        MinValue      = 2
      };
      m_pickBtn = new Button() {Style = "dflt-dlg-sq-btn"};
      m_pickBtn.Image = Icons.ic_pickon_curve_position_24.ToEto();

      m_anchorPointBtn = new Button() { Style = "dflt-dlg-sq-btn" };
      m_anchorPointBtn.Image = Icons.ic_pick_on_curve__24.ToEto();

      var t4 = new TableLayout();
      t4.Rows.Add(null);
      t4.Rows.Add(new TableRow(new TableCell(m_scaleFactorUpDown, true) { ScaleWidth = true }));
      t4.Rows.Add(null);

      var t4Cell = new TableCell(t4, true) { ScaleWidth = true };
      var t3 = TableLayout.Horizontal(EtoUtils.ControlSpacing,
        m_scaleLbl, t4Cell,
        m_anchorPointBtn,
        new TableCell(m_pickBtn, false) { ScaleWidth = false }
      );

      m_generalBox = new GroupBox() { Content = t3, Text = "General" };

      m_modelChk      = new CheckBox() { Text = "Model name" };
      m_partNameChk   = new CheckBox() { Text = "Part name" };
      m_sizeChk       = new CheckBox() { Text = "Size" };
      m_areaChk       = new CheckBox() { Text = "Area" };
      m_perimeterChk  = new CheckBox() { Text = "Peripheral" };
      m_dateChk       = new CheckBox() { Text = "Date" };

      m_modelTxt = new TextBox() { Enabled = false };
      m_partNameTxt = new TextBox() { Enabled = false };
      m_sizeTxt   = new TextBox() { Enabled = false };
      m_areaTxt   = new TextBox() { Enabled = false };
      m_perimeterTxt = new TextBox() { Enabled = false };
      m_dateTxt      = new TextBox() { Enabled = false };
      
      m_textBox = new GroupBox() { Text = "Text" };
      
      t3 = new TableLayout()
      {
        Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing)
      };
      t3.Rows.Add(new TableRow(m_modelChk, m_modelTxt));
      t3.Rows.Add(new TableRow(m_partNameChk, m_partNameTxt));
      t3.Rows.Add(new TableRow(m_sizeChk, m_sizeTxt));
      t3.Rows.Add(new TableRow(m_areaChk, m_areaTxt));
      t3.Rows.Add(new TableRow(m_perimeterChk, m_perimeterTxt));
      t3.Rows.Add(new TableRow(m_dateChk, m_dateTxt));
      m_textBox.Content = t3;

      m_okBtn = EtoUtils.CreateButton(75, 22);
      m_okBtn.Text = "OK";
      var t1 = new TableLayout();
      t1.Rows.Add(m_generalBox);
      t1.Rows.Add(m_textBox);
      t1.Rows.Add(TableLayout.Horizontal(null, m_okBtn));
      Content = t1;
    }
  }
}
