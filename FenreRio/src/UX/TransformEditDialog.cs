/*
 * Lets the user scale, translate or rotate a set of transform-like nodes through buttons or the S,
 * T and R keys, with Backspace confirming. The draw delegate set in the constructor reads
 * m_transformData.CurrentXform on every redraw, so any change the TransformUtils calls make to
 * that shared object shows in the preview. A cancelled or failed operation closes the dialog with
 * a Cancel result, while OK only sets the result and closes.
 */
using System;
using System.Collections.Generic;

using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Geometry;

using Eto.Drawing;
using Eto.Forms;

using IxdeTo;


namespace FenreRio.UX
{
  public class TransformEditDialog: PatternNodeEtoDialog
  {
    private RhinoDoc m_doc;
    private List<ITransformLike> m_nodes = new List<ITransformLike>();
    private TransformUtils.Data m_transformData;

    private GroupBox m_mainBox;
    private Button m_scaleBtn;
    private Button m_translateBtn;
    private Button m_rotateBtn;
    private Button m_okBtn;


    public TransformEditDialog(RhinoDoc doc, TransformUtils.Data transformData, List<ITransformLike> nodes)
    {
      ID = "TransformEditDialog";
      m_doc = doc;
      m_transformData = transformData;
      m_nodes = nodes;
      InitializeComponent();
      LocalizeForm();
      FillForm();
      MapEvents();

      // Geometry is rebuilt on each redraw from every node and the current transform, and drawn 3
      // pixels thick in the preview color.
      DynamicDraw.DrawFunc = delegate (DrawEventArgs args)
      {
        foreach(var node in m_nodes)
        {
          var nodeGeos = node.CreateGeometryList(m_transformData.CurrentXform);
          foreach(var geo in nodeGeos)
          {
            args.Display.DrawCurve(geo, NodeSettings.PreviewColor, 3);
          }
        }
      };
    }

    public override void SetDefaultButton()
    {
      DefaultButton = m_okBtn;
    }

    void LocalizeForm()
    {
      Title = I18n.Tr("Edit Transform curve");

      m_okBtn.Text = I18n.Tr("OK");

      m_scaleBtn.ToolTip = I18n.Tr("Scale") + " (S)";
      m_translateBtn.ToolTip = I18n.Tr("Translate") + " (T)";
      m_rotateBtn.ToolTip = I18n.Tr("Rotate") + " (R)";
    }

    protected override void MapEvents()
    {
      m_scaleBtn.Click += OnScaleClicked;
      m_translateBtn.Click += OnTranslateClicked;
      m_rotateBtn.Click += OnRotateClicked;
      m_okBtn.Click += OnOkClicked;

      MapKey(Keys.S, delegate () { m_scaleBtn.PerformClick(); });
      MapKey(Keys.T, delegate () { m_translateBtn.PerformClick(); });
      MapKey(Keys.R, delegate () { m_rotateBtn.PerformClick(); });
      MapKey(Keys.Backspace, delegate () { m_okBtn.PerformClick(); });
    }

    protected override void FillForm()
    {
      m_scaleBtn.Image = UXUtils.GetEtoBitmap("ic_object-scale_24");
      m_translateBtn.Image = UXUtils.GetEtoBitmap("ic_object_move_24");
      m_rotateBtn.Image = UXUtils.GetEtoBitmap("ic_object_rotate_24");
    }

    void OnScaleClicked(object sender, EventArgs e)
    {
      PatternNodePushButton(delegate (object s, EventArgs evt)
      {
        // Scale and translation take m_nodes by ref, so the helper may replace the list the
        // preview draws; the rotation call cannot replace it.
        Result result = TransformUtils.ApplyScale(m_doc, m_transformData, ref m_nodes);
        // Cancel or Failure ends the whole dialog as cancelled; any other result keeps it open for
        // further edits.
        if(result == Rhino.Commands.Result.Cancel || result == Rhino.Commands.Result.Failure)
        {
          DialogResult = DialogResult.Cancel;
          Close();
        }
      });
    }
    void OnTranslateClicked(object sender, EventArgs e)
    {
      PatternNodePushButton(delegate (object s, EventArgs evt)
      {
        Result result = TransformUtils.ApplyTranslation(m_doc, m_transformData, ref m_nodes);
        if(result == Rhino.Commands.Result.Cancel || result == Rhino.Commands.Result.Failure)
        {
          DialogResult = DialogResult.Cancel;
          Close();
        }
      });
    }
    void OnRotateClicked(object sender, EventArgs e)
    {
      PatternNodePushButton(delegate (object s, EventArgs evt)
      {
        Result result = TransformUtils.ApplyRotations(m_doc, m_transformData, m_nodes);
        if(result == Rhino.Commands.Result.Cancel || result == Rhino.Commands.Result.Failure)
        {
          DialogResult = DialogResult.Cancel;
          Close();
        }
      });
    }
    void OnCancelClicked(object sender, EventArgs e)
    {
      DialogResult = DialogResult.Cancel;
      Close();
    }
    /// <summary>
    /// OK only sets the result and closes; nothing here resets the transform held in the shared
    /// data.
    /// </summary>
    void OnOkClicked(object sender, EventArgs e)
    {
      DialogResult = DialogResult.Ok;
      Close();
    }

    /// <summary>
    /// Builds the three tool buttons in one row above an OK button pushed right by the empty first
    /// cell; FillForm and LocalizeForm set their images and translated text later.
    /// </summary>
    private void InitializeComponent()
    {
      Title = "Edit Transform curve";
      MinimumSize = new Size(200, 50);
      Padding = 4;

      m_mainBox = new GroupBox
      {
        ID = "m_mainBox"
      };
      m_scaleBtn = new Button
      {
        ID = "m_scaleBtn",
        Style = "dflt-dlg-center-img-btn"
      };
      m_translateBtn = new Button
      {
        ID = "m_translateBtn",
        Style = "dflt-dlg-center-img-btn"
      };
      m_rotateBtn = new Button
      {
        ID = "m_rotateBtn",
        Style = "dflt-dlg-center-img-btn"
      };

      m_mainBox.Content = new TableLayout
      {
        Padding = 4,
        Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
        Rows =
        {
          new TableRow
          {
            Cells = { m_scaleBtn, m_translateBtn, m_rotateBtn }
          }
        }
      };

      m_okBtn = new Button
      {
        ID = "m_okBtn",
        Text = "OK"
      };

      var layout = new TableLayout();
      layout.Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);
      layout.Rows.Add(m_mainBox);

      var buttons = new TableLayout();
      buttons.Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);
      buttons.Rows.Add(new TableRow(null, m_okBtn));
      layout.Rows.Add(buttons);

      Content = layout;
    }
  }
}
