/*
 * Lets the user edit a size code node's scale factor, flip, mirror and position along a curve,
 * with a live preview of the result. The constructor copies the node's flip and mirror flags and
 * parent geometry, builds the controls, and resolves an optional boundary. It then wires the
 * buttons, keys and stepper so each change updates local state and calls OnPreview. OnPreview
 * writes the controls into the node through WriteBackNode and redraws, so the node changes before
 * OK is pressed. OnPickDistance runs an interactive point pick along the boundary or target curve,
 * then sets Distance and, if needed, the node's hint ancestor.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;

namespace FenreRio.UX;

#region Helper classes

/// <summary>
/// Pairs a curve with the pen used to draw it.
/// </summary>
class ColoredCurve
{
  public Curve Crv;
  public Rhino.Display.DisplayPen Clr;
  /// <summary>
  /// Builds a pen from the linetype and object colour of the document object found by id.
  /// </summary>
  public static Rhino.Display.DisplayPen Get(RhinoDoc doc, Guid id)
  {
    var obj = Utility.FindObject(doc, id);
    return Rhino.Display.DisplayPen.FromLinetype(doc.Linetypes[obj.Attributes.LinetypeIndex], obj.Attributes.ObjectColor, 1.0);
  }
}

#endregion

public class SizeCodeDialog : PatternNodeEtoDialog
{
  private RhinoDoc m_doc;
  private SizeCodeNode m_node;
  private Curve m_targetCurve;
  private BoundaryNode m_boundary;
  /// <summary>
  /// Working copies toggled by the flip and mirror buttons; WriteBackNode copies them into the
  /// node.
  /// </summary>
  private bool m_flip;
  private bool m_mirror;

  private GroupBox m_generalBox;
  private CustomEtoNumericStepper m_scaleFactorStepper;
  private ImageView m_scaleFactorImage;
  private Button m_pickBtn;
  private Button m_flipBtn;
  private Button m_mirrorBtn;

  private Button m_okBtn;

  public SizeCodeDialog(SizeCodeNode node)
  {
    m_node = node;
    m_doc = node.GetDoc();

    m_flip = node.Flip;
    m_mirror = node.Mirror;
    // Curve the size code is placed on when there is no boundary; a pick on a boundary replaces it
    // with the picked node's curve.
    m_targetCurve = m_node.GetParentGeometry("", true);

    InitializeComponent();
    m_boundary = NodeRegistry.Get<BoundaryNode>(m_doc, node.BoundaryId);
    // An invalid boundary is treated as absent, so picking falls back to the target curve.
    if (m_boundary != null && !m_boundary.IsValid)
    {
      m_boundary = null;
    }

    LocalizeForm();
    FillForm();
    MapEvents();

    // FillForm must run first: OnPreview writes the stepper value into the node, and an unfilled
    // stepper would overwrite ScaleFactor.
    OnPreview();

    m_flipBtn.Click += (sender, evt) =>
    {
      m_flip = !m_flip;
      PreviewDelegate();
    };

    m_mirrorBtn.Click += (sender, evt) =>
    {
      m_mirror = !m_mirror;
      PreviewDelegate();
    };

    m_scaleFactorStepper.ValueChanged += (sender, evt) => { PreviewDelegate(); };

    m_okBtn.Click += OnOk;
    m_pickBtn.Click += OnPickDistance;
  }

  public override void SetDefaultButton()  { DefaultButton = m_okBtn; }

  protected void LocalizeForm()
  {
    Title = I18n.Tr("Size code properties");

    m_generalBox.Text = I18n.Tr("Properties");
    m_scaleFactorStepper.ToolTip = I18n.Tr("Scale factor");
    m_pickBtn.ToolTip = I18n.Tr("Pick on the curve") + " (R)";
    m_flipBtn.ToolTip = I18n.Tr("Flip size code") + " (T)";
    m_mirrorBtn.ToolTip = I18n.Tr("Mirror size code") + " (E)";

    m_okBtn.Text = I18n.Tr("OK");
    m_okBtn.ToolTip = I18n.Tr("You can use right click or space to accept");
  }
  /// <summary>
  /// Shortcuts match the letters shown in the tooltips; right click and Space both accept.
  /// </summary>
  protected override void MapEvents()
  {
    MapKey(Keys.R, () => { m_pickBtn.PerformClick(); });
    MapKey(Keys.T, () => { m_flipBtn.PerformClick(); });
    MapKey(Keys.E, () => { m_mirrorBtn.PerformClick(); });
    MapKey(Keys.Space, () => { m_okBtn.PerformClick(); });
    MapMouseButton(MouseButtons.Alternate, () => { m_okBtn.PerformClick(); });
  }

  protected override void FillForm()
  {
    m_scaleFactorStepper.Value = m_node.ScaleFactor;

    m_scaleFactorImage.Image = Icons.ic_notch_width.ToEto();
    m_pickBtn.Image = Icons.ic_pick_on_curve__24.ToEto();
    m_flipBtn.Image = Icons.ic_notch_flip.ToEto();
    m_mirrorBtn.Image = Icons.ic_flip_horizontally_size_code_24.ToEto();
  }

  /// <summary>
  /// Called on every preview as well as on OK, so the node holds the dialog's values while it is
  /// open.
  /// </summary>
  protected void WriteBackNode()
  {
    m_node.ScaleFactor = (double)m_scaleFactorStepper.Value;
    m_node.Flip = m_flip;
    m_node.Mirror = m_mirror;
  }

  private void OnPickDistance(object sender, EventArgs evt)
  {
    PatternNode pickedHint = null;
    double hintT = 0.0;
    Point3d pickedPt = Point3d.Unset;
    // Dynamic drawing overwrites Distance for each cursor position, so the old value is restored
    // after the pick.
    var oldDistance = m_node.Distance;
    PatternNodePushButton((s,ppe) =>
    {
      var get_distance = true;
      while (get_distance)
      {
        using var gp = new GetPoint();
        gp.SetCommandPrompt(I18n.Tr("Pick the new point where to place the size code"));
        if (m_boundary != null)
        {
          gp.Constrain(m_boundary.GetCachedCurve(), false);
        }
        else
        {
          gp.Constrain(m_targetCurve, false);
        }
        gp.DynamicDraw += (obj, e) =>
        {
          Curve crv;
          double t;
          if (m_boundary != null)
          {
            var ctrl = m_boundary.GetNodeForPoint(e.CurrentPoint, out t);
            // No preview when the cursor is over no node or over this size code itself.
            if (ctrl == null || ctrl.RhinoId == m_node.RhinoId)
              return;
            crv = ctrl.GetCachedCurve();
          }
          else
          {
            crv = m_targetCurve;

            crv.ClosestPoint(e.CurrentPoint, out t);
          }
          // Distance is the arc length from the curve's domain start to t; with 30 units of curve
          // before the cursor, Distance is 30.
          m_node.Distance = crv.GetLength(new Interval(crv.Domain.Min, t));
          var nc = m_node.CreateGeometry(crv, "", m_flip);
          if (nc != null)
            e.Display.DrawCurve(nc, NodeSettings.PreviewColor);
        };

        if (gp.Get() == Rhino.Input.GetResult.Point)
        {
          pickedPt = gp.Point();
          if (m_boundary != null)
          {
            pickedHint = m_boundary.GetNodeForPoint(pickedPt, out hintT);
            if (pickedHint == null)
            {
              Logger.Error("Couldn't find hint");
              // Restarts the loop and asks for another point.
              continue;
            }
            if (pickedHint.RhinoId == m_node.RhinoId)
            {
              Logger.Error("Cannot place the size code on itself");
              continue;
            }
            m_targetCurve = pickedHint.GetCachedCurve();
          }
          else
          {
            pickedHint = m_node.GetParentNode();
            m_targetCurve.ClosestPoint(pickedPt, out hintT);
          }
          get_distance = false;
        }
        else
        {
          // Any result other than a point leaves pickedPt unset, so the method returns after
          // restoring Distance.
          pickedPt = Point3d.Unset;
          break;
        }
      }
    });
    m_node.Flip = m_flip;
    m_node.Distance = oldDistance;
    if (pickedPt == Point3d.Unset)
      return;

    var parentId = m_node.GetParentObject(m_doc).Id;
    // Same parent: only the distance along the current target curve changes.
    if (parentId == pickedHint.RhinoId)
    {
      m_node.Distance = m_targetCurve.GetLength(new Interval(m_targetCurve.Domain.Min, hintT));
    }
    else
    {
      var partNode = NodeRegistry.Get(m_doc, parentId);
      var newAnc = NodeRegistry.Get(m_doc, pickedHint.RhinoId);
      // Different node: the hint ancestor is swapped, and the distance is measured on the new
      // curve from the closest point to the pick. If the swap fails, only an error is logged.
      if (m_node.ReplaceHintAncestor(partNode, newAnc))
      {
        double t;
        m_targetCurve.ClosestPoint(pickedPt, out t);
        m_node.Distance = m_targetCurve.GetLength(new Interval(m_targetCurve.Domain.Min, t));
      }
      else
      {
        Logger.Error("New ancestor is not valid");
      }
    }
    OnPreview();
  }

  protected void PreviewDelegate(object sender = null, EventArgs evt = null)
  {
    OnPreview();
  }

  protected virtual void OnPreview()
  {
    WriteBackNode();

    // Uses the Flip value just written by WriteBackNode.
    DynamicDraw.CurveToDraw = m_node.CreateGeometry(m_targetCurve, "", m_node.Flip);
    m_doc.Views.Redraw();
  }

  private void OnOk(object sender, EventArgs evt)
  {
    WriteBackNode();
    DialogResult = DialogResult.Ok;
    Close();
  }

  /// <summary>
  /// The texts set here are replaced by LocalizeForm. The scale stepper allows 0 to 1000 in steps
  /// of 0.03 with two decimals.
  /// </summary>
  private void InitializeComponent()
  {
    Title = "Size code properties";
    MinimumSize = new Size(225, 100);
    Padding = 4;

    m_scaleFactorStepper = new CustomEtoNumericStepper
    {
      ID = nameof(m_scaleFactorStepper),
      DecimalPlaces = 2,
      Increment = 0.03,
      MinValue = 0.0,
      MaxValue = 1000.0
    };
    m_scaleFactorImage = new ImageView { ID = nameof(m_scaleFactorImage), Size = new Size(24, 24) };
    m_pickBtn = EtoUtils.CreateSquareButton(28);
    m_flipBtn = EtoUtils.CreateSquareButton(28);
    m_mirrorBtn = EtoUtils.CreateSquareButton(28);

    m_okBtn = new Button { ID = nameof(m_okBtn), Text = "OK" };
    m_generalBox = new GroupBox
    {
      ID = nameof(m_generalBox),
      Text = "Properties",
      Content = new StackLayout
      {
        Padding = 4,
        Spacing = 6,
        Orientation = Orientation.Horizontal,
        Items =
        {
          new StackLayoutItem(m_scaleFactorStepper),
          new StackLayoutItem(m_scaleFactorImage, VerticalAlignment.Center),
          new StackLayoutItem(m_pickBtn, VerticalAlignment.Center),
          new StackLayoutItem(m_flipBtn, VerticalAlignment.Center),
          new StackLayoutItem(m_mirrorBtn, VerticalAlignment.Center)
        }
      }
    };

    Content = new TableLayout
    {
      Padding = 4,
      Spacing = new Size(6, 6),
      Rows =
      {
        m_generalBox,
        TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_okBtn),
      }
    };
  }
}
