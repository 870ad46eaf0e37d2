/*
 * Edits the diameter, offset and offset direction of one or more stab-on-intersection nodes while
 * showing a live circle preview. The constructor snapshots every node, and each stepper change or
 * flip writes the new values straight into the nodes and redraws through OnPreview. Closing
 * without OK restores all snapshots, which undoes those live edits. With exactly one node the user
 * may also pick different curves. The chosen curve ids and intersection index are held in
 * m_baseCurves and m_nuIsectIdx, used by the preview, and committed to the node's ancestors only
 * in OnOkButtonClick.
 */
using System;
using System.Collections.Generic;

using Rhino;
using Rhino.Display;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;
using Rhino.UI;

using Eto.Forms;
using Eto.Drawing;

using IxdeTo;


namespace FenreRio.UX
{
  public class StabIntersectionDialog : PatternNodeEtoDialog
  {
    /// <summary>
    /// Copied from the first node at start and set again from the steppers by OnOkButtonClick, with
    /// Radius being half the displayed diameter.
    /// </summary>
    public double Radius;
    public double Offset;

    private RhinoDoc m_doc;
    private List<StabIntersectionNode> m_nodes;
    /// <summary>
    /// Candidate (parent curve, intersecting curve) ids for the single-node case; when several
    /// nodes are edited it stays at its default and nothing reads it.
    /// </summary>
    private (Guid, Guid) m_baseCurves;
    private GroupBox m_propertiesBox;
    private ImageView m_radiusImage;
    private CustomEtoNumericStepper m_diameterStepper;
    private ImageView m_offsetImage;
    private CustomEtoNumericStepper m_offsetStepper;
    private Button m_flipBtn;
    private Button m_changeCurvesBtn;
    private Button m_okBtn;
    private List<Snapshot> m_stabSnapshots = new List<Snapshot>();
    /// <summary>
    /// Intersection index chosen by picking; -1 means the node keeps its current IsectIndex.
    /// </summary>
    private int m_nuIsectIdx = -1;


    public StabIntersectionDialog(List<StabIntersectionNode> node, RhinoDoc doc)
    {
      m_doc = doc;
      m_nodes = node;

      // Initial stepper values come only from the first node; the other nodes take these values on
      // the first preview at the end of the constructor.
      Radius = node[0].Radius;
      Offset = node[0].Offset;

      // InitializeComponent must run first because the following calls use the controls it
      // creates.
      InitializeComponent();
      LocalizeForm();
      FillForm();
      MapEvents();
      SetupIcons();

      // Snapshot
      foreach(var n in m_nodes)
      {
        // Snapshots are taken before the first OnPreview, which already writes stepper values into
        // the nodes, so Restore brings them back to their state before the dialog opened.
        m_stabSnapshots.Add(Snapshot.Create(n));
      }

      // Diameter
      m_diameterStepper.ValueChanged += (s, e) => OnPreview(s, e);

      // OK
      m_okBtn.Click += OnOkButtonClick;

      // Offset
      m_offsetStepper.ValueChanged += (s, e) => OnPreview(s, e);
      m_flipBtn.Click += delegate (object sender, EventArgs evt)
      {
        foreach(var n in m_nodes)
        {
          // Moves each node to the next direction value in 0..3 and wraps around, e.g. 2 becomes 3
          // and 3 becomes (3+1)%4 = 0.
          int offset = (int) n.OffsetDir + 1;
          offset %= 4;
          n.OffsetDir = (StabIntersectionNode.OffsetDirection) offset;
        }
        OnPreview(null, null);
      };

      // Change intersecting curve
      if(node.Count == 1)
      {
        m_changeCurvesBtn.Enabled = true;
        m_changeCurvesBtn.Visible = true;
        // Retargeting is offered only for a single node; the candidate pair starts as that node's
        // current parent and intersecting object.
        m_baseCurves = (node[0].ParentObjectId, node[0].IntersectingObject);
      }
      else
      {
        m_changeCurvesBtn.Enabled = false;
        m_changeCurvesBtn.Visible = false;
      }
      m_changeCurvesBtn.Click += ChangeIntersectionClick;

      // Draws the preview once before any user input.
      OnPreview(null, null);
    }

    public override void SetDefaultButton()
    {
      DefaultButton = m_okBtn;
    }

    private void SetupIcons()
    {
      m_radiusImage.Image = Icons.ic_stab_radius_24.ToEto();
      m_offsetImage.Image = Icons.ic_stab_offset_24.ToEto();
      m_flipBtn.Image = Icons.ic_stab_offset_flip_24.ToEto();
      m_changeCurvesBtn.Image = Icons.ic_pickon_curve_position_24.ToEto();
    }

    protected override void OnClosed(EventArgs e)
    {
      base.OnClosed(e);
      // Any close whose result is not Ok restores the snapshots, undoing the radius, offset,
      // direction and index written during preview.
      if(DialogResult != DialogResult.Ok)
      {
        foreach(var sn in m_stabSnapshots)
        {
          sn.Restore();
        }
      }
    }

    protected void LocalizeForm()
    {
      Title = I18n.Tr("Stab on intersections");

      m_propertiesBox.Text = I18n.Tr("Stab on intersections");

      m_diameterStepper.ToolTip = I18n.Tr("Diameter");
      m_radiusImage.ToolTip = I18n.Tr("Diameter");

      m_offsetStepper.ToolTip = I18n.Tr("Offset");
      m_offsetImage.ToolTip = I18n.Tr("Offset");

      m_flipBtn.ToolTip = I18n.Tr("Flip (T)");

      m_changeCurvesBtn.ToolTip = I18n.Tr("Move stab to different curves");
    }

    protected override void FillForm()
    {
      // The stepper shows a diameter, so a radius of 1.5 appears as 3.00.
      m_diameterStepper.Value = Radius * 2;
      m_offsetStepper.Value = Offset;
    }

    protected override void MapEvents()
    {
      // Backspace and the alternate mouse button both act as OK, and T acts as the flip button.
      MapKey(
        Keys.Backspace, () =>
        {
          m_okBtn.PerformClick();
        }
      );
      MapMouseButton(
        MouseButtons.Alternate, () =>
        {
          m_okBtn.PerformClick();
        }
      );
      MapKey(
        Keys.T, () =>
        {
          m_flipBtn.PerformClick();
        }
      );
    }

    /// <summary>
    /// Retargets the single node to other curves in up to two picks and records the outcome in
    /// m_baseCurves and m_nuIsectIdx; the node's ancestors are only replaced on OK.
    /// </summary>
    protected void ChangeIntersectionClick(object s, EventArgs e)
    {
      var node = m_nodes[0];

      PatternNodePushButton(delegate (object snd, EventArgs evt)
      {
        m_doc.Objects.UnselectAll();
        using(var go = new CustomGetObject(m_doc))
        {
          go.SetCommandPrompt(I18n.Tr("Select the new curves for the intersection"));
          go.AcceptNothing(true);
          var go_result = go.Get();
          if(go_result != Rhino.Input.GetResult.Object)
          {
            return;
          }

          var ro = go.Obj;
          var rc = ro.Geometry as Curve;

          Curve baseCurve = null;
          Curve base2Curve;
          if(rc != null)
          {
            // First tries the picked curve as the new intersecting curve against the current
            // parent curve, using the pick parameter to choose the intersection.
            base2Curve = NodeRegistry.Get(m_doc, m_baseCurves.Item1).GetCachedCurve();
            var params_ = FastIntersection.GetIntersectionIndex(base2Curve, rc, go.SelectionParam);
            if(ro.Id != node.ParentObjectId && params_ != -1)
            {
              m_nuIsectIdx = params_;
              m_baseCurves.Item2 = ro.Id;
              baseCurve = base2Curve;
            }
            else
            {
              // Otherwise tries the picked curve as the new parent against the current
              // intersecting curve.
              var base3Curve = NodeRegistry.Get(m_doc, m_baseCurves.Item2).GetCachedCurve();
              params_ = FastIntersection.GetIntersectionIndex(rc, base3Curve, go.SelectionParam);
              if(ro.Id != node.IntersectingObject && params_ != -1)
              {
                m_nuIsectIdx = params_;
                m_baseCurves.Item1 = ro.Id;
                baseCurve = base3Curve;
              }
            }
          }
          // If one side was replaced and the new pair intersects, one pick is enough and the
          // second prompt is skipped.
          if((baseCurve != null)
            && FastIntersection.CurveCurve(rc, baseCurve, out var cvi))
          {
            return; 
          }
          else
          {
            // Otherwise the preview is refreshed and a second curve is requested, so the two picks
            // form the whole new pair.
            m_doc.Objects.UnselectAll();
            OnPreview(null, null);
          }

          go_result = go.Get();
          if(go_result == Rhino.Input.GetResult.Nothing)
          {
            return;
          }
          else if(go_result == Rhino.Input.GetResult.Object)
          {
            var ro2 = go.Obj;
            baseCurve = ro2.Geometry as Curve;
            // The index is measured between the first and second picked curves; -1 means they
            // don't meet, and the original pair is restored.
            var params_ = FastIntersection.GetIntersectionIndex(rc, baseCurve, go.SelectionParam);
            if(params_ == -1)
            {
              RhinoApp.WriteLine(I18n.Tr("The two selected curves don't intersect"));
              m_baseCurves.Item1 = node.ParentObjectId;
              m_baseCurves.Item2 = node.IntersectingObject;
              return;
            }
            else
            {
              m_nuIsectIdx = params_;
              m_baseCurves.Item1 = ro.Id;
              m_baseCurves.Item2 = ro2.Id;
              return;
            }
          }

          // Restore the original curves
          m_baseCurves.Item1 = node.ParentObjectId;
          // Reached when the second prompt returns neither Nothing nor an object.
          m_baseCurves.Item2 = node.IntersectingObject;
        }
      });

      // Redraws with whatever pair and index the picking left.
      OnPreview(null, null);
    }

    protected virtual void OnPreview(object sender, EventArgs evt)
    {
      // The draw delegate below captures this list, so each call replaces the previous preview
      // entirely.
      List<Curve> circles = new List<Curve>();
      // With one node the circle is built from the candidate curves in m_baseCurves instead of the
      // node's stored ancestors, so a retarget shows before OK.
      if(m_nodes.Count == 1)
      {
        (Guid, Guid) curves = m_baseCurves;

        var node = m_nodes[0];
        var pn = NodeRegistry.Get(m_doc, curves.Item1);
        var isectparent = NodeRegistry.Get(m_doc, curves.Item2);
        node.Radius = (double) m_diameterStepper.Value * 0.5;
        node.Offset = (double) m_offsetStepper.Value;
        if(m_nuIsectIdx != -1) node.IsectIndex = m_nuIsectIdx;

        // Only a valid circle is converted to a curve and drawn; an invalid result leaves the
        // preview empty.
        var node_result = node.CreateCircleGeometry(pn.GetCachedCurve(), isectparent.GetCachedCurve());
        if(node_result.IsValid)
        {
          var circle_curve = NurbsCurve.CreateFromCircle(node_result);
          circles.Add(circle_curve);
        }
      }
      else
      {
        foreach(var node in m_nodes)
        {
          node.Radius = (double) m_diameterStepper.Value * 0.5;
          node.Offset = (double) m_offsetStepper.Value;

          // Several nodes use their own stored geometry, and a null result is left out of the
          // preview.
          var node_result = node.CreateGeometry();
          if(node_result != null)
          {
            circles.Add(node_result);
          }
        }
      }

      DynamicDraw.DrawFunc =
        delegate (DrawEventArgs e)
        {
          var prevCol = NodeSettings.PreviewColor;
          foreach(var c in circles)
          {
            e.Display.DrawCurve(c, prevCol);
          }
        };

      m_doc.Views.Redraw();
    }

    void OnOkButtonClick(object sender, EventArgs e)
    {
      Radius = m_diameterStepper.Value * 0.5;
      Offset = m_offsetStepper.Value;

      if(m_nodes.Count == 1)
      {
        // Change intersecting object
        (Guid, Guid) curves = m_baseCurves;

        var node = m_nodes[0];
        // Each side is replaced only if its chosen id still resolves to a document object; a
        // missing object leaves that ancestor unchanged.
        var baseObject = m_doc.Objects.Find(curves.Item1);
        if(baseObject != null)
        {
          var baseNode = NodeRegistry.Get(m_doc, node.ParentObjectId);
          var newBaseNode = NodeRegistry.AcquireNode(m_doc, baseObject);
          // The node behind the old parent id is swapped for the node acquired for the chosen
          // curve.
          m_nodes[0].ReplaceAncestorWithoutEvaluation(baseNode, newBaseNode);
        }

        var baseObject2 = m_doc.Objects.Find(curves.Item2);
        if(baseObject2 != null)
        {
          var baseNode2 = NodeRegistry.Get(m_doc, node.IntersectingObject);
          var newBaseNode2 = NodeRegistry.AcquireNode(m_doc, baseObject2);
          node.ReplaceAncestorWithoutEvaluation(baseNode2, newBaseNode2);
        }

        // The picked index is stored after both ancestors are swapped.
        if(m_nuIsectIdx != -1)
        {
          node.IsectIndex = m_nuIsectIdx;
        }
      }

      DialogResult = DialogResult.Ok;
      Close();
    }

    /// <summary>
    /// Builds the controls with fixed English text; LocalizeForm, called next by the constructor,
    /// then replaces the title, group caption and tooltips.
    /// </summary>
    private void InitializeComponent()
    {
      Title = "Stab on intersections";
      MinimumSize = new Size(150, 100);
      Padding = 4;

      m_propertiesBox = new GroupBox
      {
        Text = "Stab properties",
        ID = "m_propertiesBox"
      };
      m_radiusImage = new ImageView
      {
        Style = "dflt-dlg-icon",
        ID = "m_radiusImage"
      };
      m_diameterStepper = new CustomEtoNumericStepper
      {
        MinValue = 0.1,
        DecimalPlaces = 2,
        Increment = 0.1,
        ID = "m_diameterStepper"
      };
      m_offsetImage = new ImageView
      {
        Style = "dflt-dlg-icon",
        ID = "m_offsetImage"
      };
      m_offsetStepper = new CustomEtoNumericStepper
      {
        DecimalPlaces = 2,
        Increment = 0.1,
        ID = "m_offsetStepper"
      };
      m_flipBtn = new Button
      {
        ImagePosition = ButtonImagePosition.Overlay,
        Style = "dflt-dlg-sq-btn",
        ID = "m_flipBtn"
      };
      m_changeCurvesBtn = new Button
      {
        ImagePosition = ButtonImagePosition.Overlay,
        Style = "dflt-dlg-sq-btn",
        ID = "m_pickBtn"
      };
      m_okBtn = new Button
      {
        Text = "OK",
        ID = "m_okBtn"
      };

      m_propertiesBox.Content = new TableLayout
      {
        Padding = 4,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          new TableRow
          {
            Cells = { m_radiusImage, new TableCell(m_diameterStepper, true), new TableCell((Control) null, false) }
          },
          new TableRow
          {
            Cells = { m_offsetImage, new TableCell(m_offsetStepper, true), m_flipBtn }
          }
        }
      };

      var layout = new TableLayout();
      layout.Padding = 4;
      layout.Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);
      layout.Rows.Add(new TableRow(m_propertiesBox));

      var buttons = new TableLayout();
      buttons.Rows.Add(new TableRow(m_changeCurvesBtn, null, m_okBtn));
      layout.Rows.Add(buttons);

      Content = layout;
    }
  }
}
