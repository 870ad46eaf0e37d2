/*
 * Runs a dialog where the user chooses, for each pattern part, where the cuts along its boundaries
 * start. Selecting a part in the top grid shows the part and zooms to it. The lower grid then
 * lists one numbered entry per cut curve, and the nested display conduit draws the boundary
 * intersection points and the coloured cut curves with arrows. The add button runs an interactive
 * point-picking loop over each boundary of the part, where every two picks set one cut. Before a
 * node's first change, a snapshot of it is stored in Snapshots. OK only closes the dialog when
 * each boundary's cuts join into one closed curve, and closing re-hides preview-only parts and
 * restores the initial view.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using IxdeTo;
using IxdeTo.Parts;
using System.ComponentModel;


namespace FenreRio.UX
{
  public class StartCuttingPointDialog: PatternNodeEtoDialog
  {
    private RhinoDoc m_doc;
    private List<PatternPart> m_parts;

    /// <summary>
    /// Caches intersection points per boundary RhinoId. GetBoundaryIntersections fills it, and no
    /// code here ever removes an entry.
    /// </summary>
    private Dictionary<Guid, List<Point3d>> m_bdryIsectPoints = new Dictionary<Guid, List<Point3d>>();
    /// <summary>
    /// Holds parts that were hidden before being selected for preview. They are hidden again on the
    /// next selection change and on closing.
    /// </summary>
    private List<PatternPart> m_partsToHide = new List<PatternPart>();
    /// <summary>
    /// Holds at most one snapshot per node RhinoId, taken before that node's first cutting change
    /// in this dialog.
    /// </summary>
    private List<Snapshot> m_snaps = new List<Snapshot>();
    public List<Snapshot> Snapshots
    {
      get { return m_snaps; }
    }
    private CuttingPointPreviewConduit m_conduit;
    /// <summary>
    /// OnClosing zooms back to this box.
    /// </summary>
    private BoundingBox m_initialBBox;


    // UI elements
    private const int CutsImageSize = 24;
    private const int ButtonSize = 30;

    private const int PartsPadding = 10;
    private const int CutsPadding = 10;

    GroupBox m_groupBox;
    CustomGridCollection<GridImageListItem> m_partsListBox;
    CustomGridCollection<GridImageListItem> m_cutsList;
    Button m_addPointBtn;
    Button m_deletePointBtn;
    Button m_okBtn;


    public StartCuttingPointDialog(RhinoDoc doc, List<PatternPart> parts)
    {
      m_parts = parts;
      m_doc = doc;

      // This is captured before any selection zooms the viewport, so it reflects the user's
      // original view.
      m_initialBBox = m_doc.Views.ActiveView.ActiveViewport.GetFrustumBoundingBox();

      m_conduit = new CuttingPointPreviewConduit(doc);
     
      InitializeComponent();
      LocalizeForm();
      FillForm();
      MapEvents();

      m_addPointBtn.Click += OnSetCuttingPoint;
      // Stays disabled until OnPartListSelectionChanged sees a selected part.
      m_addPointBtn.Enabled = false;

      m_partsListBox.AllowMultiSelection = false;
      m_cutsList.AllowMultiSelection = false;
      m_deletePointBtn.Click += OnDeleteClick;

      // Double-clicking a part runs the same handler as the add button.
      m_partsListBox.MouseDoubleClick += OnSetCuttingPoint;
      m_partsListBox.SelectedItemsChanged += OnPartListSelectionChanged;

      m_okBtn.Click += OnOkClicked;


      // Only OnOkClicked sets Ok, so closing the dialog any other way reports Cancel.
      this.DialogResult = DialogResult.Cancel;
    }


    public override void SetDefaultButton()
    {
      this.DefaultButton = m_okBtn;
    }
    protected override void MapEvents()
    {
      // Insert clicks OK, so it goes through the same cut validation.
      MapKey(Keys.Insert, () => m_okBtn.PerformClick());
    }

    protected override void FillForm()
    {
      // Items are added in m_parts order, so a grid index is also an index into m_parts. The
      // selection, add and delete handlers rely on this.
      PartThumbnailOptions options = new PartThumbnailOptions(Utility.ScalePixels(NodeSettings.PartIconSize));
      foreach (PatternPart part in m_parts)
      {
        // Fill the list box items.
        GridImageListItem item = new GridImageListItem(part.Name, EtoUtils.ToEto(part.GetThumbnailFast(options)));
        m_partsListBox.AddItem(item);
      }
    }

    protected override void OnLoadComplete(EventArgs e)
    {
      base.OnLoadComplete(e);

      // Disable auto-size to maintain fixed size.
      this.AutoSize = false;
    }


    protected void LocalizeForm()
    {
      // Window title
      this.Title = I18n.Tr("Cutting point");

      // Labels
      m_groupBox.Text = I18n.Tr("Parts");

      // Buttons.
      m_okBtn.Text = I18n.Tr("OK");
    }


    /// <summary>
    /// Builds the parts grid, the add and delete buttons, the cuts grid and the OK button. Each
    /// item's ImageView gets the ID m_image_{index}, which updateItem uses to find and refresh the
    /// image. A cut item's label is coloured with ACI index index + 1, the same rule the conduit
    /// uses for curve i, so each list entry matches its drawn curve.
    /// </summary>
    void InitializeComponent()
    {
      this.ID = "StartCuttingPointDialog";
      this.MinimumSize = new Eto.Drawing.Size(400, 600);
      this.Padding = 10;
      this.AutoSize = true;

      // Builds a part item: thumbnail above its name.
      Func<ObservableCollection<GridImageListItem>, int, Control> createPartItem =
        (coll, index) =>
        {
          ImageView image = new ImageView
          {
            ID = $"m_image_{index}",
            Image = coll[index].Image,
            Width = coll[index].Image.Width,
            Height = coll[index].Image.Height
          };
          Label label = new Label
          {
            Text = coll[index].Text,
            Height = 28,
            Width = coll[index].Image.Width
          };
          int itemPadding = 4;
          int itemSpacing = 4;
          Panel panel = new Panel();
          panel.Size = new Eto.Drawing.Size(
            2 * itemPadding + itemSpacing + image.Width,
            2 * itemPadding + itemSpacing + image.Height + label.Height);
          panel.Content = new TableLayout
          {
            Padding = itemPadding,
            Spacing = new Eto.Drawing.Size(itemSpacing, itemSpacing),
            Rows = { image, label }
          };
          return panel;
        };

      // Refreshes the image of an existing item.
      Action<Control, ObservableCollection<GridImageListItem>, int> updateItem =
        (ctrl, coll, index) =>
        {
          Panel panel = ctrl as Panel;
          if (panel == null)
            return;
          panel.FindChild<ImageView>($"m_image_{index}").Image = coll[index].Image;
        };

      m_partsListBox = new CustomGridCollection<GridImageListItem>(
        new List<GridImageListItem>(), createPartItem, updateItem);
      m_partsListBox.Size = new Eto.Drawing.Size(400, 400);
      m_partsListBox.TabIndex = 0;
      m_partsListBox.ID = "m_partsListBox";

      m_addPointBtn = EtoUtils.CreateSquareButton(ButtonSize, null);
      m_addPointBtn.Image = EtoUtils.ToEto(Icons.ic_add_24);
      m_addPointBtn.ID = "m_addPointBtn";

      m_deletePointBtn = EtoUtils.CreateSquareButton(ButtonSize, null);
      m_deletePointBtn.Image = EtoUtils.ToEto(Icons.ic_delete_24);

      // Builds a cut item: icon above its number, coloured like the preview.
      Eto.Drawing.Size cutItemSize = new Eto.Drawing.Size(44, 68);
      Func<ObservableCollection<GridImageListItem>, int, Control> createCutItem =
        (coll, index) =>
        {
          System.Drawing.Color color = Utility.GetColorFromAciIndex(index + 1);
          ImageView image = new ImageView
          {
            ID = $"m_image_{index}",
            Image = coll[index].Image,
            Width = coll[index].Image.Width,
            Height = coll[index].Image.Height
          };
          Label label = new Label
          {
            Text = coll[index].Text,
            TextAlignment = TextAlignment.Center,
            BackgroundColor = EtoUtils.ToEto(color),
            TextColor = EtoUtils.ToEto(Utility.GetForeColorFromBack(color)),
            Height = 28,
            Width = coll[index].Image.Width
          };
          Panel panel = new Panel();
          panel.Size = cutItemSize;
          panel.Content = new TableLayout
          {
            Padding = 10,
            Spacing = new Eto.Drawing.Size(1, 1),
            Rows = { image, label }
          };
          return panel;
        };

      m_cutsList = new CustomGridCollection<GridImageListItem>(
        new List<GridImageListItem>(), createCutItem, updateItem);
      m_cutsList.Size = new Eto.Drawing.Size(400, 100);
      m_cutsList.TabIndex = 0;

      TableLayout groupLayout = new TableLayout();
      groupLayout.Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);
      groupLayout.Rows.Add(new TableRow(new TableCell[] { m_partsListBox }) { ScaleHeight = true });
      groupLayout.Rows.Add(TableLayout.Horizontal(EtoUtils.ControlSpacing,
        new TableCell[] { m_addPointBtn, m_deletePointBtn, null }));
      groupLayout.Rows.Add(m_cutsList);

      m_groupBox = new GroupBox();
      m_groupBox.Text = I18n.Tr("Parts");
      m_groupBox.Content = groupLayout;

      m_okBtn = new Button();
      m_okBtn.Text = I18n.Tr("OK");
      m_okBtn.ID = "m_okBtn";

      TableLayout layout = new TableLayout();
      layout.Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);
      layout.Rows.Add(new TableRow(new TableCell[] { m_groupBox }) { ScaleHeight = true });
      layout.Rows.Add(new TableRow(new TableCell[] {
        TableLayout.Horizontal(new TableCell[] { null, m_okBtn }) }));

      this.Content = layout;
      this.Resizable = true;
    }


    void OnSetCuttingPoint(object sender, EventArgs e)
    {
      // Does nothing without a selected part.
      if (m_partsListBox.SelectedIndices.Count == 0)
        return;

      // The whole picking session is passed as a delegate to PatternNodePushButton.
      PatternNodePushButton(
        delegate(object s, EventArgs ev)
        {
          int selectedIndex = m_partsListBox.SelectedIndex;

          PatternPart part = m_parts[selectedIndex];
          part.IsVisible = true;

          List<BoundaryNode> boundaries = new List<BoundaryNode>(part.GetBoundaries());

          System.Drawing.Color previewColor = NodeSettings.PreviewColor;

          // With no boundaries it returns early, skipping the final redraw and refresh.
          if (boundaries.Count == 0)
          {
            RhinoApp.WriteLine("This part does not contain any boundary");
            return;
          }

          // Each boundary is selected alone so the user can see which one is being edited.
          foreach (BoundaryNode boundary in boundaries)
          {
            m_doc.Objects.UnselectAll();
            m_doc.Objects.Select(boundary.RhinoId);
            bool isSingleClosedCurve = boundary.IsLyingOnSingleClosedCurve();
            if (isSingleClosedCurve)
            {
              // Cancelling here returns from the whole delegate, so later boundaries are not
              // visited.
              if (MessageBox.Show(
                  I18n.Tr("This boundary lies on a single closed curve. Moving its cutting point implies to change the underlying curve's seam.") +
                  "\n" +
                  I18n.Tr("Proceed?"),
                  I18n.Tr("Changing curve seam"), MessageBoxButtons.OKCancel, MessageBoxType.Warning, MessageBoxDefaultButton.OK) == DialogResult.Cancel)
                return;
            }

            // The conduit is cleared so only this boundary's intersection points are shown while
            // picking.
            m_conduit.Reset();

            List<Point3d> intersectionPoints = GetBoundaryIntersections(boundary);
            m_conduit.CuttingPoints.AddRange(intersectionPoints);
            m_doc.Views.Redraw();

            using (GetPoint gp = new GetPoint())
            {
              gp.SetCommandPrompt("Select start cutting point");
              // Pressing Enter (Nothing) ends picking for this boundary and moves on to the next
              // one.
              gp.AcceptNothing(true);


              Curve bdryCurve = boundary.GetCachedCurve();
              double length = bdryCurve.GetLength();

              // Picks are constrained to the boundary curve, and its intersections are added as
              // snap points.
              gp.Constrain(bdryCurve, false);


              foreach (Point3d p in intersectionPoints)
                gp.AddSnapPoint(p);

              // Holds the start and end of the pending pick pair. Both stay Unset until picked.
              Point3d[] pts = new Point3d[] { Point3d.Unset, Point3d.Unset };
              gp.DynamicDraw += (obj, evt) =>
              {
                // On a single closed curve with one intersection, any point on the curve can start
                // a cut, so the marker follows the cursor.
                if (isSingleClosedCurve && intersectionPoints.Count == 1)
                {
                  // Figure a preview point on closed curve under mouse moving.
                  double t;
                  if (boundary.GetCachedCurve().ClosestPoint(
                              evt.CurrentPoint, out t, 0.001))
                    evt.Display.DrawPoint(evt.CurrentPoint,
                        PointStyle.X, 5,
                        m_conduit.SelectedPointColor);
                }
                else
                {
                  // Otherwise the marker snaps to the nearest known intersection within 20.
                  Point3d isect = boundary.GetNearestIsectPoint(
                    evt.CurrentPoint, 20, intersectionPoints);

                  if (isect != Point3d.Unset)
                  {
                    evt.Display.DrawPoint(isect,
                        PointStyle.X, 5,
                        m_conduit.SelectedPointColor);
                  }
                }
                // If first point is set.
                if (pts[0].IsValid)
                {
                  double t0;
                  bdryCurve.ClosestPoint(pts[0], out t0);
                  
                  // For a closed curve the preview is only an arrow at the first point.
                  // ReverseClosedCurve decides its direction from the first point's parameter and
                  // the cursor's parameter.
                  if (isSingleClosedCurve)
                  {
                    // Draw first point.
                    evt.Display.DrawPoint(pts[0],
                        PointStyle.X, 5,
                        m_conduit.SelectedPointColor);

                    // Check if cutting direction should be reversed. 
                    double t1;
                    bdryCurve.ClosestPoint(evt.CurrentPoint, out t1);

                    Vector3d tangent = bdryCurve.TangentAt(t0);
                    if (boundary.ReverseClosedCurve(bdryCurve, t0, t1))
                      tangent.Reverse();

                    double wptToScreen;
                    evt.Viewport.GetWorldToScreenScale(
                      pts[0], out wptToScreen);
                    // Dividing by pixels per world unit keeps the arrow about 60 pixels long at
                    // any zoom. For example, at 2 pixels per unit the arrow is 30 units long.
                    double len = ArrowLenFactor / wptToScreen;
                    evt.Display.DrawArrow(
                      new Line(pts[0], pts[0] + tangent * len), previewColor, 20, 0);

                  }
                  else
                  {
                    // Let's find a nice intersection point near mouse.
                    Point3d isectPt =
                      boundary.GetNearestIsectPoint(evt.CurrentPoint, 20);
                    // Without an intersection near the cursor, no cut preview is drawn.
                    if (!isectPt.IsValid) // If not -> get out.
                      return;

                    double t;
                    if (!bdryCurve.ClosestPoint(isectPt, out t, 0.1)) // If not -> get out.
                      return;
                    // Calculate new cutting preview curve.
                    bool playedOnClosedCurve;
                    // A null preview curve means nothing is drawn for this frame.
                    Curve curve = BoundaryNode.GetNewPreviewCurve(
                      t0, t,
                      evt.CurrentPoint, bdryCurve,
                      out playedOnClosedCurve);
                    
                    // Render preview.
                    Line arrowLine = curve != null ? m_conduit.GetArrowLine(curve) : Line.Unset;

                    if (curve != null){
                      evt.Display.DrawCurve(curve, previewColor, Utility.ScalePixels(3));
                      evt.Display.DrawArrow(arrowLine, previewColor, m_conduit.ArrowLen, 0);
                    }
                  }
                }
              };

              bool loop = false;
              // Flips after every accepted point, so picks alternate between start and end.
              bool isFirstPoint = true;
              gp.AcceptNothing(true);
              GetResult result = gp.Get();

              while (result != GetResult.Nothing)
              {
                gp.AcceptNothing(true);
                {
                    
                  // Cancel aborts the whole delegate after clearing the selection.
                  if (result == GetResult.Cancel)
                  {
                    m_doc.Views.Redraw();
                    m_doc.Objects.UnselectAll();
                    return;
                  }
                  else if (result != GetResult.Point)
                  {
                    // Any result other than a point or Cancel ends picking for this boundary.
                    loop = true;
                    break;
                  }
                  
                  if (isFirstPoint)
                  {
                    // On a closed curve the start is taken as picked. Otherwise it is moved to the
                    // nearest intersection.
                    if (isSingleClosedCurve)
                      pts[0] = gp.Point();
                    else
                      pts[0] = boundary.GetNearestIsectPoint(gp.Point(), 20);
                  }
                  else
                  {
                    pts[1] = gp.Point();

                    List<Snapshot> snapshots = m_snaps;

                    PatternNode nodeToUndo = boundary;
                    // On a single closed curve, the snapshot is taken of the base curve node under
                    // the start point, which requires the boundary to be a ChainCurveNode.
                    if (isSingleClosedCurve)
                    {
                      double t = 0;
                      nodeToUndo =
                        ((ChainCurveNode)boundary).GetBaseCurveNodeForPoint(
                          pts[0], out t);
                    }

                    // Only the first change to a node is snapshotted, so its earliest state is
                    // kept.
                    if (snapshots.Find(x => x.Node.RhinoId == nodeToUndo.RhinoId) == null)
                        snapshots.Add(Snapshot.Create(nodeToUndo));

                    // The node is re-evaluated only when the cutting info was accepted.
                    if (boundary.SetCuttingInfo(pts[0], pts[1], 20))
                      boundary.EvaluateNode();

                    RefreshCutsUI(part);

                    if (isSingleClosedCurve)
                    {
                      // Little bug in rendering. We have to keep only first cutting point,
                      // and refresh view.
                      m_conduit.CuttingPoints.Clear();
                      m_conduit.CuttingPoints.Add(pts[0]);
                      m_doc.Views.Redraw();
                    }

                    // Clears the pair so the next pick starts a new cut.
                    pts[0] = pts[1] = Point3d.Unset;
                  }
                  isFirstPoint = !isFirstPoint;
                }

                result = gp.Get();
              }
            }
           
          }

          m_doc.Views.Redraw();
          // Rebuilds the conduit and grid for all boundaries once picking ends.
          RefreshCutsUI(part);
        });

    }


    void OnPartListSelectionChanged(object sender, EventArgs e)
    {
      m_addPointBtn.Enabled = m_partsListBox.SelectedIndices.Count != 0;


      // Restores the hidden state of the previously previewed part before handling the new
      // selection.
      foreach (PatternPart hiddenPart in m_partsToHide)
        hiddenPart.IsVisible = false;
      m_partsToHide.Clear();
      // When there is no selection refrech UI and returns.
      if (m_partsListBox.SelectedIndices.Count == 0)
      {
        m_conduit.Reset();
        m_conduit.Enabled = false;
        m_cutsList.ClearDataStore();
        m_doc.Views.Redraw();
        return;
      }

      int selectedIndex = m_partsListBox.SelectedIndex;

      PatternPart part = m_parts[selectedIndex];
      // Only parts that were hidden are recorded, so parts that were already visible stay visible.
      if (!part.IsVisible)
        m_partsToHide.Add(part);

      part.IsVisible = true;


      RefreshCutsUI(part);

      BoundingBox bbox = part.GetBoundingBox();

      m_doc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(bbox);
    }


    /// <summary>
    /// Rebuilds the conduit and the cuts grid from the boundaries' current state. AllCutData and
    /// the grid get entries in the same order, so entry i has the same colour in both. Each item's
    /// Tag holds a (boundary, cut index) pair for OnDeleteClick. Numbers restart at 1 for each
    /// boundary, so two boundaries can both show a cut "1".
    /// </summary>
    void RefreshCutsUI(PatternPart part)
    {
      List<BoundaryNode> boundaries = part.GetBoundaries();
      m_doc.Objects.UnselectAll();

      m_conduit.Reset();
      m_cutsList.ClearDataStore();
      foreach (BoundaryNode boundary in boundaries)
      {
        boundary.RefreshCutDataPreviews();
        m_conduit.CuttingPoints.AddRange(GetBoundaryIntersections(boundary));

        List<Curve> cuts = boundary.GetAllCutCurves();

        for (int i = 0; i < cuts.Count; i++)
        {
          var tuple = Tuple.Create(boundary, i);
          m_conduit.AllCutData.Add(tuple);

          GridImageListItem item = new GridImageListItem((i + 1).ToString(), 
            EtoUtils.ToEto(Icons.ic_boundary_seam_32));
          item.Tag = tuple;
          m_cutsList.AddItem(item);
        }

        // Selects the first cut entry whenever the grid has any items.
        if (m_cutsList.Items.Count > 0)
          m_cutsList.SelectedIndices?.Add(0);
      }


      m_conduit.Enabled = true;
      m_doc.Views.Redraw();
    }


    void OnDeleteClick(object s, EventArgs e)
    {
      if (m_cutsList.SelectedIndex < 0)
        return;

      if (m_cutsList.SelectedItems.Count == 0)
        return;

      // The Tag holds the (boundary, index) pair that RefreshCutsUI set.
      var tuple = m_cutsList.SelectedItems[0].Tag as Tuple<BoundaryNode, int>;
      if (tuple == null)
        return;


      tuple.Item1.RemoveCuttingStartAt(tuple.Item2);


      // Rebuilds using the part that is currently selected in the parts grid.
      int selectedIndex = m_partsListBox.SelectedIndex;
      PatternPart part = m_parts[selectedIndex];
      RefreshCutsUI(part);
    }


    /// <summary>
    /// For each boundary that has cuts, its non-null cut curves are joined and must form exactly
    /// one closed curve. For example, three cuts meeting end to end around a loop pass, but a gap
    /// leaves two pieces and fails. The break exits only the boundary loop, so the message names
    /// the last failing part.
    /// </summary>
    protected void OnOkClicked(object sender, EventArgs evt)
    {
      string invalidPart = "";
      foreach (IxdeTo.Parts.PatternPart part in m_parts)
      {        
        foreach (var boundary in part.GetBoundaries())
        {
          var curves = boundary.GetAllCutCurves();
          if (curves.Count > 0)
          {
            List<Curve> c = new List<Curve>();
            foreach (Curve curve in curves)
            {
              if (curve != null)
                c.Add(curve);
            }
            var joinedS = GeometryUtility.JoinCurves(c);
            if (joinedS == null || joinedS.Length != 1)
            {
              invalidPart = part.Name;
              break;
            }
            else if (!joinedS[0].IsClosed)
            {
              invalidPart = part.Name;
              break;
            }

          }
        }        
      }
      if (!string.IsNullOrEmpty(invalidPart))
      {
        MessageBox.Show(I18n.Tr("The cuts of some boundary in") + " " + invalidPart + " " + I18n.Tr("does not cover all boundary, please fix it"), I18n.Tr("Invalid cuts"), MessageBoxButtons.OK, MessageBoxType.Error);
        return;
      }
      // This is the only path that sets Ok.
      this.DialogResult = DialogResult.Ok;
      this.Close();

    }


    /// <summary>
    /// Re-hides preview-only parts, turns off the conduit and restores the view captured in the
    /// constructor.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
      foreach (PatternPart part in m_partsToHide)
        part.IsVisible = false;
      m_conduit.Reset();
      m_conduit.Enabled = false;

      m_doc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(m_initialBBox);
    }


    /// <summary>
    /// Computes a boundary's intersections once and then returns the same cached list. Callers that
    /// change the list therefore change the cache.
    /// </summary>
    List<Point3d> GetBoundaryIntersections(BoundaryNode boundary)
    {
      if (!m_bdryIsectPoints.ContainsKey(boundary.RhinoId))
      {
        // Compute the boundary intersections once and cache them.
        m_bdryIsectPoints.Add(boundary.RhinoId,
          new List<Point3d>(boundary.GetAllIntersections()));
      }

      return m_bdryIsectPoints[boundary.RhinoId];
    }

    /// <summary>
    /// The on-screen arrow length in pixels for the closed-curve preview.
    /// </summary>
    const double ArrowLenFactor = 60.0;
    /// <summary>
    /// Dynamic conduit to show preview of cutting points and cuts.
    /// </summary>
    internal class CuttingPointPreviewConduit : ZalmedexDisplayConduit
    {
      public List<Point3d> CuttingPoints = new List<Point3d>();

      /// <summary>
      /// Stores (boundary, cut index) pairs instead of curves. The curve is looked up at draw time,
      /// so the drawing follows the current cut geometry.
      /// </summary>
      public List<Tuple<BoundaryNode, int>> AllCutData =
                new List<Tuple<BoundaryNode, int>>();

      readonly int m_thickness = Utility.ScalePixels(5);
      public readonly int ArrowLen = 35;

      public System.Drawing.Color SelectedPointColor = System.Drawing.Color.Blue;

      public CuttingPointPreviewConduit(RhinoDoc doc) : base(doc)
      {


      }

      /// <summary>
      /// Places the arrow halfway along the first C1-smooth span of the curve. For example, on a
      /// curve of length 10 with a kink at length 4, the arrow sits at length 2, and without a kink
      /// it sits at 5. The returned line is only 0.01 of the tangent long: it gives position and
      /// direction, and DrawArrow's size argument sets the arrowhead size.
      /// </summary>
      public Line GetArrowLine(Curve curve)
      {
        // Get next discontinuity from start.
        double tBeg = 0;
        double tEnd;
        double middle = 0;
        if (curve.GetNextDiscontinuity(Continuity.C1_continuous,
            curve.Domain.Min, curve.Domain.Max, out tEnd))
        {
          // Use the middle of the first smooth segment.
          middle = curve.GetLength(new Interval(curve.Domain.Min, tEnd)) * 0.5;


        }
        else
        {
          middle = curve.GetLength() * 0.5;
        }

        // Get middle length/parametre of curve part.
        double tMiddle;
        curve.LengthParameter(middle, out tMiddle);

        // Get arrow tangent point and tangent at this poit.
        Vector3d tangent = curve.TangentAt(tMiddle) * 0.01;

        // Build preview aroow.
        return new Line(curve.PointAt(tMiddle), tangent);
      }


      protected override void PostDrawObjects(DrawEventArgs e)
      {
        // Skips drawing for views of other documents.
        if (!IsValidDoc(e))
          return;

        // Draw cutting points.
        foreach (Point3d pt in CuttingPoints)
          e.Display.DrawPoint(pt,
              PointStyle.X, m_thickness, NodeSettings.PreviewColor);

        for (int i = 0; i < AllCutData.Count; i++)
        {
          var tuple = AllCutData[i];
          Curve curve = tuple.Item1.GetAllCutCurves()[tuple.Item2];

          if (curve != null)
          {
            // Uses the same ACI colour rule as the cuts grid items.
            System.Drawing.Color color = Utility.GetColorFromAciIndex(i + 1);
            // Draw cutting curves.
            e.Display.DrawCurve(curve, color, m_thickness);

            // Draw arrow.
            Line arrow = GetArrowLine(curve);
            Point3d mid = curve.PointAtStart;

            e.Display.DrawArrow(arrow, color, ArrowLen, 0);

            // The dot at the arrow tip shows the cut's number within its boundary, counting from
            // 1.
            e.Display.DrawDot(arrow.To, (tuple.Item2+1).ToString(), color, Utility.GetForeColorFromBack(color));
          }
        }

      }

      /// <summary>
      /// Called before every rebuild so old points and cuts are not drawn twice.
      /// </summary>
      public void Reset()
      {
        AllCutData.Clear();
          CuttingPoints.Clear();
      }
    }

  }
}
