/*
 * Edits an annotation node's cell width and height, row and logo row counts and text height
 * through numeric steppers, with a live table preview in the Rhino views. The constructor builds
 * the controls, localizes them, loads the node's values and maps shortcut keys, and only then
 * wires the steppers. After that, every stepper change writes all values back to the node,
 * rebuilds its text entities and installs a new DynamicDraw function. The position button runs a
 * two-point pick that moves the node by the vector between the points. OK writes the values back
 * once more and closes with DialogResult.Ok.
 */
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Commands;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenreRio.UX
{
  /// <summary>
  /// Dialog for AnnotationNode
  /// </summary>
  public class AnnotationDialog : PatternNodeEtoDialog
  {
    AnnotationNode m_node;
    RhinoDoc m_doc;
    List<TextEntity> m_textEntities;

    GroupBox m_groupBox;
    ImageView m_widthIcon;
    CustomEtoNumericStepper m_widthStepper;
    ImageView m_rowIcon;
    CustomEtoNumericStepper m_rowStepper;
    ImageView m_textIcon;
    CustomEtoNumericStepper m_textStepper;
    ImageView m_heightIcon;
    CustomEtoNumericStepper m_heightStepper;
    ImageView m_logoIcon;
    CustomEtoNumericStepper m_logoStepper;
    ImageView m_positionIcon;
    Button m_positionBtn;
    Button m_okBtn;

    /// <summary>
    /// Dialog constructor
    /// </summary>
    /// <param name="node">The node the dialog will reflect changes on</param>
    public AnnotationDialog(AnnotationNode node)
    {
      m_node = node;
      m_doc = node.GetDoc();
      // Text entities are built at the origin; the node's position is passed separately whenever
      // the table preview is drawn.
      m_textEntities = node.CreateText(Point3d.Origin);

      InitializeComponent();

      ID = "AnnotationDialog";
      LocalizeForm();
      FillForm();
      MapEvents();

      // Live UI updates
      m_heightStepper.ValueChanged += OnPreview;
      m_widthStepper.ValueChanged += OnPreview;
      m_rowStepper.ValueChanged += OnPreview;
      m_textStepper.ValueChanged += OnPreview;
      m_logoStepper.ValueChanged += OnPreview;
      m_positionBtn.Click += PickPosition;
      m_okBtn.Click += OnOkButtonClick;

      // Draws the first preview at once; OnPreview never reads its sender or args, so nulls are
      // fine.
      OnPreview(null, null);
    }

    /// <summary>
    /// Sets the default button, to be called after PatternNodeDialog.Create()
    /// </summary>
    public override void SetDefaultButton()
    {
      DefaultButton = m_okBtn;
    }

    protected override void FillForm()
    {
      m_widthIcon.Image = UXUtils.GetEtoBitmap("ic_measure_24", false);
      m_heightIcon.Image = UXUtils.GetEtoBitmap("ic_measure_y_24", false);
      m_rowIcon.Image = UXUtils.GetEtoBitmap("ic_pannel_view_mode_list", false);
      m_logoIcon.Image = UXUtils.GetEtoBitmap("ic_logo_24", false);
      m_textIcon.Image = UXUtils.GetEtoBitmap("ic_text_24", false);
      m_positionIcon.Image = UXUtils.GetEtoBitmap("ic_object_move_24", false);
      m_positionBtn.Image = UXUtils.GetEtoBitmap("ic_pickon_curve_position_24", false);

      m_heightStepper.Value = m_node.Height;
      m_widthStepper.Value = m_node.Width;
      m_textStepper.Value = m_node.TextHeight;
      // Row and logo counts are ints shown in steppers with zero decimal places; WriteBackNode
      // casts them back to int.
      m_rowStepper.Value = m_node.RowCount;
      m_logoStepper.Value = m_node.LogoRowCount;
    }

    #region Setup UI

    /// <summary>
    /// Sets the form title and the button names using the User's Rhino locale
    /// </summary>
    protected void LocalizeForm()
    {
      Title = I18n.Tr("Annotation properties");
      m_groupBox.Text = I18n.Tr("Distance from");
      m_okBtn.Text = I18n.Tr("OK");
      string tHeight = I18n.Tr("Cell height");
      m_heightIcon.ToolTip = tHeight;
      m_heightStepper.ToolTip = tHeight;
      string tWidth = I18n.Tr("Cell width");
      m_widthIcon.ToolTip = tWidth;
      m_widthStepper.ToolTip = tWidth;
      string tRows = I18n.Tr("Row count");
      m_rowIcon.ToolTip = tRows;
      m_rowStepper.ToolTip = tRows;
      string tText = I18n.Tr("Text height");
      m_textIcon.ToolTip = tText;
      m_textStepper.ToolTip = tText;
      string tLogo = I18n.Tr("Logo height");
      m_logoIcon.ToolTip = tLogo;
      m_logoStepper.ToolTip = tLogo;
      // The "(T)" suffix advertises the T shortcut that MapEvents maps to the position button.
      string tPosition = I18n.Tr("Set position") + " (T)";
      m_positionIcon.ToolTip = tPosition;
      m_positionBtn.ToolTip = tPosition;
    }

    /// <summary>
    /// Initializes the dialog components.
    /// </summary>
    private void InitializeComponent()
    {
      Title = "Annotation properties";
      MinimumSize = new Eto.Drawing.Size(300, 100);
      Padding = 8;

      m_groupBox = new GroupBox { Text = "Distance from" };

      m_widthIcon = new ImageView { Style = "dflt-dlg-icon" };
      m_widthStepper = new CustomEtoNumericStepper { DecimalPlaces = 2, MinValue = 0.1, Increment = 0.1, MaxValue = float.MaxValue };

      m_heightIcon = new ImageView { Style = "dflt-dlg-icon" };
      m_heightStepper = new CustomEtoNumericStepper { DecimalPlaces = 2, MinValue = 0.1, Increment = 0.1, MaxValue = float.MaxValue };

      m_rowIcon = new ImageView { Style = "dflt-dlg-icon" };
      m_rowStepper = new CustomEtoNumericStepper { DecimalPlaces = 0, MinValue = 1, Increment = 1, MaxValue = 100 };

      m_logoIcon = new ImageView { Style = "dflt-dlg-icon" };
      m_logoStepper = new CustomEtoNumericStepper { DecimalPlaces = 0, MinValue = 1, Increment = 1, MaxValue = 100 };

      m_textIcon = new ImageView { Style = "dflt-dlg-icon" };
      m_textStepper = new CustomEtoNumericStepper { DecimalPlaces = 2, MinValue = 0.1, Increment = 0.1, MaxValue = float.MaxValue };

      m_positionIcon = new ImageView { Style = "dflt-dlg-icon" };
      m_positionBtn = new Button { Style = "dflt-dlg-center-img-btn" };

      m_okBtn = new Button { Text = "OK" };
      var groupContent = new TableLayout(
        new TableRow(
          m_widthIcon,
          m_widthStepper,
          m_rowIcon,
          m_rowStepper,
          m_textIcon,
          m_textStepper
        ),
        new TableRow(
          m_heightIcon,
          m_heightStepper.NonStretchableInRow(),
          m_logoIcon,
          m_logoStepper.NonStretchableInRow(),
          m_positionIcon,
          new TableCell(m_positionBtn, false)
        ))
      {
        Spacing = new Eto.Drawing.Size(4, 4),
        Padding = 4,
      };
      m_groupBox.Content = groupContent;

      Content = new TableLayout
      {
        Spacing = new Eto.Drawing.Size(4, 4),
        Rows =
        {
          m_groupBox,
          TableLayout.Horizontal(4, null, m_okBtn),
        },
      };
    }

    #endregion

    #region UI Callbacks

    /// <summary>
    /// Key mappings
    /// </summary>
    protected override void MapEvents()
    {
      // T starts the position pick, while Space and the alternate mouse button act as OK, which
      // writes back and closes.
      MapKey(Keys.T, () =>
      {
        m_positionBtn.PerformClick();
      });
      MapKey(Keys.Space, () =>
      {
        m_okBtn.PerformClick();
      });
      MapMouseButton(MouseButtons.Alternate, () =>
      {
        m_okBtn.PerformClick();
      });
    }

    /// <summary>
    /// Called When a parameter has changed on the UI, simulate the computation
    /// and draw the preview to screen
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnPreview(object sender, EventArgs e)
    {
      // Writing first means the preview uses the current stepper values and freshly built text
      // entities.
      WriteBackNode();

      // The lambda captures this local, so it keeps the entity list from this update even after a
      // later WriteBackNode replaces the field; m_node.Position is still read each time it draws.
      var pointSets = m_textEntities;
      DynamicDraw.DrawFunc = evt => AnnotationCreateCmd.DrawTablePreview(evt, m_node, m_node.Position, pointSets);
      m_doc.Views.Redraw();
    }

    private void WriteBackNode()
    {
      m_node.Height = m_heightStepper.Value;
      m_node.Width = m_widthStepper.Value;
      m_node.TextHeight = m_textStepper.Value;
      // The casts truncate the double stepper values, so 3.0 becomes 3.
      m_node.RowCount = (int)m_rowStepper.Value;
      m_node.LogoRowCount = (int)m_logoStepper.Value;
      // Rebuilding on every write keeps the text entities in step with the new sizes and counts.
      m_textEntities = m_node.CreateText(Point3d.Origin);
    }

    private void PickPosition(object sender, EventArgs evt)
    {
      PatternNodePushButton((snd, e) =>
      {
        using (GetPoint getPt = new GetPoint())
        {
          getPt.SetCommandPrompt(I18n.Tr("Pick the point to move from"));
          // Any result other than a point, such as a cancel, leaves the position unchanged.
          if (getPt.Get() != GetResult.Point)
          {
            return;
          }
          Point3d firstPt = getPt.Point();
          getPt.SetCommandPrompt(I18n.Tr("Pick the point to move to"));
          // While the second point is picked, an arrow and a shifted table are drawn; for a first
          // point (0,0,0) and cursor (5,2,0), the table appears at Position + (5,2,0).
          getPt.DynamicDraw += (sndr, args) =>
          {
            args.Display.DrawArrow(new Line(firstPt, args.CurrentPoint), NodeSettings.PreviewColor);
            AnnotationCreateCmd.DrawTablePreview(args, m_node, m_node.Position + (args.CurrentPoint - firstPt), m_textEntities);
          };
          if (getPt.Get() != GetResult.Point)
          {
            return;
          }
          Point3d secondPt = getPt.Point();
          // The node is translated by the picked vector rather than placed at the second point.
          m_node.Position += secondPt - firstPt;
        }
        m_doc.Views.Redraw();
      });
    }

    /// <summary>
    /// Called when the "OK" button is clicked, writes the values back to the node and sets the exit state to DialogResult.Ok
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnOkButtonClick(object sender, EventArgs e)
    {
      // Writing again makes sure the node holds the stepper values at the moment the dialog
      // closes.
      WriteBackNode();

      DialogResult = DialogResult.Ok;
      Close();
    }

    #endregion
  }
}
