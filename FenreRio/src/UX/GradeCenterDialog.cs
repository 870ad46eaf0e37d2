/*
 * Runs a Rhino-hosted Eto dialog for editing one grade center. The constructor snapshots the
 * center's assigned base curves, builds and fills the controls, wires the events, and starts
 * drawing the center's relations in the viewports. Toolbar actions pick objects or points in the
 * model through PatternNodePushButton and change the document at once: assigning curves, setting
 * the master center, grade-like margin, and intersection parents. Sample size, increments,
 * per-size overrides and group are only written to the center by OnOkClicked. The nested SizeGrid
 * and GradeCenterSizeGridItem hold the per-size increments while they are being edited.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Convert = System.Convert;
using Point3d = Rhino.Geometry.Point3d;

#nullable disable
namespace FenreRio.UX
{
  public class GradeCenterDialog : PatternNodeEtoDialog
  {
    private GradeProcessor m_proc;
    /// <summary>
    /// Pre-edit snapshots of curves assigned to this center, keyed by Rhino object id; entries are
    /// added the first time a curve is assigned and removed when assignment fails.
    /// </summary>
    private Dictionary<Guid, Snapshot> m_assignedCrv;
    private GradeCenter m_center;
    private GradeTable m_table;
    private RhinoDoc m_doc;
    private const int m_squaredBtnSide = 30;
    private DropDown m_groupCombo;
    private Label m_groupLbl;
    private Button m_assignBtn;
    private Button m_changeMasterBtn;
    private Button m_gradeLikeMarginBtn;
    private Button m_pickIntersectionBtn;
    private Label m_lengthLbl;
    private Label m_widthLbl;
    private CustomEtoNumericStepper m_lengthUpDown;
    private CustomEtoNumericStepper m_widthUpDown;
    private CustomEtoNumericStepper m_lengthInc;
    private CustomEtoNumericStepper m_widthInc;
    private const int m_numUpDownWidth = 100;
    private Label m_units1;
    private Label m_units2;
    private GradeCenterDialog.SizeGrid m_overrideGrid;
    private Button m_okBtn;
    private CheckBox m_overrideCheck;
    private GroupBox m_overrideBox;
    private Button m_pickLengthBtn;
    private Button m_pickWidthBtn;
    private Label m_warningLbl;
    private ImageView m_warningPicBox;

    /// <summary>
    /// Exposes the snapshots collected at construction and during OnAssignCenter to the dialog's
    /// caller.
    /// </summary>
    public Dictionary<Guid, Snapshot> AssignedCurvesSnapshots => this.m_assignedCrv;

    public GradeCenterDialog(GradeCenter c, RhinoDoc doc)
    {
      this.m_center = c;
      this.m_proc = GradeProcessor.FromDoc(doc);
      this.m_table = this.m_proc.Table;
      this.m_doc = doc;
      this.m_assignedCrv = new Dictionary<Guid, Snapshot>();
      // Snapshots are taken before any control exists, so they record the curves' state before
      // this dialog changes anything; a repeated RhinoId here would make Dictionary.Add throw.
      foreach (BaseCurveNode baseCurveNode in this.m_proc.GetAssignedCurve(c.Name, false))
        this.m_assignedCrv.Add(baseCurveNode.RhinoId, Snapshot.Create(baseCurveNode));
      // Controls must be created first, because LocalizeForm, FillForm and MapEvents all
      // dereference the fields InitializeComponent sets.
      this.InitializeComponent();
      this.LocalizeForm();
      this.FillForm();
      this.MapEvents();
      // Intersection centers get their position from two curves, so the margin and master actions
      // are disabled for them; other centers hide the intersection button instead.
      if (c is IntersectionGradeCenter)
      {
        this.m_gradeLikeMarginBtn.Enabled = false;
        this.m_changeMasterBtn.Enabled = false;
      }
      else
        this.m_pickIntersectionBtn.Visible = false;
      // Installs the relation drawing so it is visible as soon as the dialog opens.
      this.DrawMasterArrow();
    }

    public override void SetDefaultButton() => this.DefaultButton = this.m_okBtn;

    protected override void SafeOnShown() => this.BringToFront();

    protected override void FillForm()
    {
      // The warning row is shown only while the processor reports zero curves for this center's
      // name; OnAssignCenter repeats this check after each assignment.
      bool noCurvesAssigned = this.m_proc.GetAssignedCurve(this.m_center.Name, false).Count == 0;
      this.m_warningLbl.Visible = noCurvesAssigned;
      this.m_warningPicBox.Visible = noCurvesAssigned;
      this.FillGradingTable();
      this.FillOverrideView();
      // The combo index equals the group index, so matching GradeLike selects that group; if no
      // name matches, nothing is selected.
      for (int index = 0; index < this.m_proc.Table.Groups.Count; ++index)
      {
        GradeGroup group = this.m_proc.Table.Groups[index];
        this.m_groupCombo.Items.Add(group.Name);
        if (this.m_center.GradeLike == group.Name)
          this.m_groupCombo.SelectedIndex = index;
      }
      // The blank entry is appended after all groups, at index Groups.Count, so choosing it passes
      // an empty name to SetGradeLike on OK.
      this.m_groupCombo.Items.Add("");
      this.Title = IxdeTo.I18n.Tr("Edit") + ": " + this.m_center.Name;
    }

    private void OnGradeLikeMarginClicked(object sender, EventArgs e) => this.PatternNodePushButton((EventHandler<EventArgs>) ((s, args) =>
    {
      // While the lock is held, only base curves should be pickable; the using block ends it even
      // when the pick is cancelled.
      using (IxdeTo.NodeLocker.LockNodesExceptBaseCurves(this.m_doc))
      {
        using (GetObject getObject = new GetObject())
        {
          // Pre-selection is disabled so the user must pick a curve now rather than reuse the
          // current selection.
          getObject.DisablePreSelect();
          // A cancel returns from the whole handler, so the redraw below is skipped.
          if (getObject.Get() != GetResult.Object)
            return;
          Rhino.DocObjects.ObjRef objRef = getObject.Object(0);
          if (!(IxdeTo.NodeRegistry.AcquireNode(this.m_doc, objRef.Object(), false) is BaseCurveNode node))
            RhinoApp.WriteLine(IxdeTo.I18n.Tr("Selected object is not a base curve node"));
          else if (!this.m_center.SetGradeLikeMargin(this.m_proc, node))
            MessageBox.Show(IxdeTo.I18n.Tr("Failed to assign the grade center"), IxdeTo.I18n.Tr("Assign center"), MessageBoxType.Error);
        }
      }
      this.m_doc.Views.Redraw();
    }));

    /// <summary>
    /// Called once by the constructor, after the controls exist.
    /// </summary>
    protected override void MapEvents()
    {
      this.m_assignBtn.Click += new EventHandler<EventArgs>(this.OnAssignCenter);
      this.m_changeMasterBtn.Click += new EventHandler<EventArgs>(this.OnChangeMaster);
      this.m_okBtn.Click += new EventHandler<EventArgs>(this.OnOkClicked);
      this.m_gradeLikeMarginBtn.Click += new EventHandler<EventArgs>(this.OnGradeLikeMarginClicked);
      // Toggling the checkbox enables or disables the sample length/width box; the checkbox itself
      // is kept enabled.
      this.m_overrideCheck.CheckedChanged += (EventHandler<EventArgs>) ((sender, e) =>
      {
        this.m_overrideBox.Enabled = Convert.ToBoolean((object) this.m_overrideCheck.Checked);
        this.m_overrideCheck.Enabled = true;
      });
      // Both pick buttons share one handler, which uses sender to choose the stepper to fill.
      this.m_pickLengthBtn.Click += new EventHandler<EventArgs>(this.PickDistanceOnModel);
      this.m_pickWidthBtn.Click += new EventHandler<EventArgs>(this.PickDistanceOnModel);
      this.m_pickIntersectionBtn.Click += new EventHandler<EventArgs>(this.PickIntersectionOnModel);
      // Keyboard shortcuts mirror the letters shown in the tooltips set by LocalizeForm.
      this.MapKey(Keys.W, (System.Action) (() => this.m_assignBtn.PerformClick()));
      this.MapKey(Keys.E, (System.Action) (() => this.m_gradeLikeMarginBtn.PerformClick()));
      this.MapKey(Keys.R, (System.Action) (() => this.m_changeMasterBtn.PerformClick()));
      this.MapKey(Keys.T, (System.Action) (() => this.m_pickIntersectionBtn.PerformClick()));
      this.MapKey(Keys.Enter, (System.Action) (() => this.m_okBtn.PerformClick()));
    }

    private void LocalizeForm()
    {
      this.m_pickIntersectionBtn.ToolTip = IxdeTo.I18n.Tr("Change the base curves for this intersection center") + " (T)";
      this.m_assignBtn.ToolTip = IxdeTo.I18n.Tr("Assign the curves to the current grading center") + " (W)";
      this.m_changeMasterBtn.ToolTip = IxdeTo.I18n.Tr("Change the master grading center") + " (R)";
      this.m_pickLengthBtn.ToolTip = IxdeTo.I18n.Tr("Pick the sample length");
      this.m_pickWidthBtn.ToolTip = IxdeTo.I18n.Tr("Pick the sample width");
      this.m_lengthUpDown.ToolTip = IxdeTo.I18n.Tr("Set sample length");
      this.m_widthUpDown.ToolTip = IxdeTo.I18n.Tr("Set sample width");
      this.m_lengthInc.ToolTip = IxdeTo.I18n.Tr("Set length increment");
      this.m_widthInc.ToolTip = IxdeTo.I18n.Tr("Set width increment");
      this.m_gradeLikeMarginBtn.ToolTip = IxdeTo.I18n.Tr("Set grade like margin") + " (E)";
    }

    private void OnAssignCenter(object sender, EventArgs args)
    {
      // Picked base curves get a SimpleAnchorRule for this center, picked grade points get this
      // center as their master, and visible curves that were assigned but left out of the pick are
      // reset to a default SimpleAnchorRule.
      this.PatternNodePushButton((EventHandler<EventArgs>) ((s, e) =>
      {
        int notBaseCurveCount = 0;
        int specificRuleCount = 0;
        RhinoDoc doc = this.m_doc;
        // Holds the visible curves currently assigned; each one re-picked is removed, so what
        // remains after the pick is the set the user dropped.
        List<Guid> guidList = new List<Guid>();
        doc.Objects.UnselectAll();
        foreach (BaseCurveNode baseCurveNode in this.m_proc.GetAssignedCurve(this.m_center.Name, false))
        {
          if (baseCurveNode.IsVisible)
            guidList.Add(baseCurveNode.RhinoId);
        }
        // Selecting the current assignment first shows the user which curves already belong to
        // this center before the pick starts.
        doc.Objects.Select((IEnumerable<Guid>) guidList);
        doc.Views.Redraw();
        List<BaseCurveNode> baseCurveNodeList = new List<BaseCurveNode>();
        List<Type> nodeTypes = new List<Type>()
        {
          typeof (BaseCurveNode),
          typeof (GradePointNode)
        };
        // Everything except base curves and grade points is locked during the pick.
        using (IxdeTo.NodeLocker.AllExceptThese(doc, nodeTypes))
        {
          using (GetObject getObject = new GetObject())
          {
            getObject.GeometryFilter = Rhino.DocObjects.ObjectType.Point | Rhino.DocObjects.ObjectType.Curve;
            getObject.SetCommandPrompt(IxdeTo.I18n.Tr("Please select the base curves to assign to the grade center"));
            // If AddToSelection reports failure, nothing is changed and focus returns to the
            // dialog.
            if (!this.AddToSelection(getObject))
            {
              this.Focus();
              return;
            }
            for (int index = 0; index < getObject.ObjectCount; ++index)
            {
              Rhino.DocObjects.RhinoObject rhinoObject = getObject.Object(index).Object();
              PatternNode patternNode = IxdeTo.NodeRegistry.AcquireNode(rhinoObject.Document, rhinoObject, false);
              if (patternNode != null)
              {
                BaseCurveNode node = patternNode as BaseCurveNode;
                GradePointNode gradePointNode = patternNode as GradePointNode;
                if (node != null)
                {
                  baseCurveNodeList.Add(node);
                  guidList.Remove(rhinoObject.Id);
                  // Curves with any rule other than SimpleAnchorRule are counted so the user can
                  // be asked before those rules are replaced.
                  if (!(node.AnchorRule is SimpleAnchorRule))
                    ++specificRuleCount;
                }
                if (gradePointNode != null)
                {
                  // A picked grade point makes its own center a dependant of this one; a refusal
                  // is reported only on the command line.
                  GradeCenter center = gradePointNode.GetCenter((GradeProcessor) null);
                  if (!center.SetMasterCenter(this.m_doc, this.m_center.Name))
                    RhinoApp.WriteLine(IxdeTo.I18n.Tr("Cannot assign master for center") + ": '" + center.Name + "'");
                }
              }
              else
              {
                // Objects that are not pattern nodes are deselected and counted, not processed.
                doc.Objects.Select(rhinoObject.Id, false);
                ++notBaseCurveCount;
              }
            }
          }
        }
        if (notBaseCurveCount > 0)
          RhinoApp.WriteLine(notBaseCurveCount.ToString() + IxdeTo.I18n.Tr(" objects that were selected are not base curves."));
        DialogResult dialogResult = DialogResult.Yes;
        // One answer covers every picked curve: answering No skips all of them, including curves
        // that only had a simple rule. Example: three curves picked, one with a specific rule,
        // answer No, and none of the three is reassigned.
        if (specificRuleCount > 0)
          dialogResult = MessageBox.Show(IxdeTo.I18n.Tr("Some lines have specific rules assigned, you want to overwrite them?"), IxdeTo.I18n.Tr("Assign center"), MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
        if (baseCurveNodeList.Count != 0)
        {
          bool noneUpper = true;
          bool assignFailed = false;
          foreach (BaseCurveNode baseCurveNode in baseCurveNodeList)
          {
            List<string> usedCenter = baseCurveNode.AnchorRule.GetUsedCenter();
            bool shouldAssign = dialogResult == DialogResult.Yes;
            // A curve whose rule already uses this center is never reassigned.
            foreach (string str in usedCenter)
            {
              if (this.m_center.Name == str)
                shouldAssign = false;
            }
            if (shouldAssign)
            {
              // The snapshot is only added when missing, so the earliest pre-edit state of a curve
              // is kept across repeated assignments.
              if (!this.m_assignedCrv.ContainsKey(baseCurveNode.RhinoId))
                this.m_assignedCrv.Add(baseCurveNode.RhinoId, Snapshot.Create(baseCurveNode));
              if (!baseCurveNode.AssignGradeAnchorRule(this.m_proc, new SimpleAnchorRule(this.m_center, (List<GradeAnchorPoint>) null)))
              {
                assignFailed = true;
                // On failure the snapshot is dropped and the curve deselected.
                this.m_assignedCrv.Remove(baseCurveNode.RhinoId);
                doc.Objects.Select(baseCurveNode.RhinoId, false);
              }
            }
            // Tracks whether any picked curve is upper, whether or not it was assigned.
            if (noneUpper && baseCurveNode.IsUpper)
              noneUpper = false;
          }
          // When none of the picked curves is upper and the processor has a sole center, this
          // center is made a dependant of that sole center.
          if (noneUpper && this.m_proc.SoleCenter != null)
            this.m_center.SetMasterCenter(this.m_doc, this.m_proc.SoleCenter.Name);
          if (assignFailed)
            MessageBox.Show(IxdeTo.I18n.Tr("Couldn't assign some curves to this center"), IxdeTo.I18n.Tr("Error"), MessageBoxType.Error);
        }
        // Curves left in guidList were assigned before but not re-picked; only those still visible
        // with a simple rule are reset.
        foreach (Guid guid in guidList)
        {
          Rhino.DocObjects.RhinoObject obj = IxdeTo.Utility.FindObject(doc, guid);
          if (IxdeTo.NodeRegistry.AcquireNode(doc, obj, false) is BaseCurveNode node && node.AnchorRule is SimpleAnchorRule && node.IsVisible)
            node.AssignGradeAnchorRule(this.m_proc, new SimpleAnchorRule());
        }
        bool noCurvesAssigned = this.m_proc.GetAssignedCurve(this.m_center.Name, false).Count == 0;
        this.m_warningLbl.Visible = noCurvesAssigned;
        this.m_warningPicBox.Visible = noCurvesAssigned;
        doc.Views.Redraw();
      }));
      // Returns keyboard focus to the dialog once the model interaction ends.
      this.Focus();
    }

    private void OnChangeMaster(object sender, EventArgs e)
    {
      // Declared outside the lambda so the pick loop can run until a point resolves to a center.
      GradeCenter newMaster = (GradeCenter) null;
      this.PatternNodePushButton((EventHandler<EventArgs>) ((s, args) =>
      {
        // The user's object snap modes are saved and replaced with point snapping, and each exit
        // path restores them.
        Rhino.ApplicationSettings.OsnapModes osnapModes = Rhino.ApplicationSettings.ModelAidSettings.OsnapModes;
        Rhino.ApplicationSettings.ModelAidSettings.OsnapModes = Rhino.ApplicationSettings.OsnapModes.Point;
        using (GetPoint getPoint = new GetPoint())
        {
          // Every center position is added as a snap point so clicks can land exactly on a center.
          foreach (GradeCenter center in this.m_proc.Centers)
            getPoint.AddSnapPoint(center.Position);
          getPoint.SetCommandPrompt(IxdeTo.I18n.Tr("Select the new master grade center"));
          // Clicks that GetCenter cannot resolve to a center re-prompt; any non-point result
          // cancels.
          while (newMaster == null)
          {
            if (getPoint.Get() != GetResult.Point)
            {
              Rhino.ApplicationSettings.ModelAidSettings.OsnapModes = osnapModes;
              return;
            }
            Point3d point = getPoint.Point();
            newMaster = this.m_proc.GetCenter(point, true);
          }
        }
        Rhino.ApplicationSettings.ModelAidSettings.OsnapModes = osnapModes;
        // SetMasterCenter returning false is reported as the target depending on this center.
        if (!this.m_center.SetMasterCenter(this.m_doc, newMaster.Name))
        {
          MessageBox.Show(IxdeTo.I18n.Tr("Target center depends on this one"), IxdeTo.I18n.Tr("Error"), MessageBoxType.Error);
        }
        else
        {
          // Reinstalls the relation drawing and redraws so the arrow follows the new master.
          this.DrawMasterArrow();
        }
      }));
    }

    private void FillGradingTable()
    {
      // Refreshes the cached table; with no table the grid keeps its empty data and default
      // headers.
      this.m_table = this.m_proc.Table;
      if (this.m_table == null)
        return;
      this.m_overrideGrid.Columns[0].HeaderText = IxdeTo.I18n.Tr("Size");
      this.m_overrideGrid.Columns[1].HeaderText = IxdeTo.I18n.Tr("Length increment");
      this.m_overrideGrid.Columns[2].HeaderText = IxdeTo.I18n.Tr("Width increment");
      // Builds one row per size from the table, with increments read from this center.
      this.m_overrideGrid.SetDataStore(this.m_table);
    }

    protected void OnOkClicked(object sender, EventArgs e)
    {
      // Closing happens first; the controls are still read afterwards to write their values to the
      // center.
      this.Close();
      this.m_center.IsOverride = Convert.ToBoolean((object) this.m_overrideCheck.Checked);
      // With override on, the steppers become the center's sample size and increment. With it off,
      // the table's upper sample values are copied only when the center has no valid sample size,
      // so valid stored values are kept.
      if (this.m_center.IsOverride)
      {
        this.m_center.SampleSizeDimension = new Point2d(this.m_lengthUpDown.Value, this.m_widthUpDown.Value);
        this.m_center.Increment = new Point2d(this.m_lengthInc.Value, this.m_widthInc.Value);
      }
      else if (!this.m_center.SampleSizeDimension.IsValid)
      {
        this.m_center.SampleSizeDimension = new Point2d(this.m_table.GetSampleSizeItem().UpperLength, this.m_table.GetSampleSizeItem().UpperWidth);
        this.m_center.Increment = new Point2d(this.m_table.UpperIncrease.X, this.m_table.UpperIncrease.Y);
      }
      // The DataStore is copied into a new list before the rows are walked.
      foreach (object obj in new List<object>((IEnumerable<object>) this.m_overrideGrid.DataStore))
      {
        GradeCenterDialog.GradeCenterSizeGridItem sizeGridItem = obj as GradeCenterDialog.GradeCenterSizeGridItem;
        string name = sizeGridItem.SizeName;
        double length = IxdeTo.TranslationExtensions.ToDouble((object) sizeGridItem.Length, double.NaN);
        double width = sizeGridItem.Width;
        Vector2d incrementForSize = this.m_center.GetIncrementForSize(name);
        // Only sizes whose grid values differ from the center's stored increment are written back.
        if (incrementForSize.X != length || incrementForSize.Y != width)
          this.m_center.SetIncrementForSize(name, IxdeTo.TranslationExtensions.ToDouble((object) length, double.NaN), width);
      }
      // A selected blank entry also passes here and is sent as an empty group name.
      if (this.m_groupCombo.SelectedValue != null)
        this.m_center.SetGradeLike(this.m_proc, this.m_groupCombo.SelectedValue.ToString());
      // Set last, after every change has been written to the center.
      this.DialogResult = DialogResult.Ok;
    }

    private void PickDistanceOnModel(object sender, EventArgs e) => this.PatternNodePushButton((EventHandler<EventArgs>) ((s, args) =>
    {
      // The start point is captured by the preview lambda of the second pick.
      Point3d first;
      using (GetPoint getPoint = new GetPoint())
      {
        getPoint.SetCommandPrompt(IxdeTo.I18n.Tr("Please select the point to start the measurement from"));
        if (getPoint.Get() != GetResult.Point)
          return;
        first = getPoint.Point();
      }
      Point3d point3d;
      using (GetPoint getPoint = new GetPoint())
      {
        getPoint.SetCommandPrompt(IxdeTo.I18n.Tr("Please select the point to end the measurement"));
        // The base point makes Rhino measure from the first point while the second is picked.
        getPoint.SetBasePoint(first, true);
        System.Drawing.Color previewColor = NodeSettings.PreviewColor;
        // Draws a rubber band from the start point with the live distance and document unit name
        // near the cursor, offset 10 px right and 20 px up; the distance uses three decimals, so
        // 12.3456 shows as 12.346.
        getPoint.DynamicDraw += (EventHandler<GetPointDrawEventArgs>) ((sndr, evt) =>
        {
          evt.Display.DrawLine(first, evt.CurrentPoint, previewColor);
          double currDist = first.DistanceTo(evt.CurrentPoint);
          string text = currDist.ToString("F3") + " " + this.m_doc.GetUnitSystemName(true, false, true, true);
          System.Drawing.Point point = evt.Viewport.ScreenToClient(System.Windows.Forms.Cursor.Position);
          Point2d point2d = new Point2d((double) (point.X + 10), (double) (point.Y - 20));
          evt.Display.DrawPoint(first, previewColor);
          evt.Display.Draw2dText(text, System.Drawing.Color.White, point2d, false, IxdeTo.Utility.ScalePixels(16), "Arial bold");
        });
        // A cancel at either pick leaves both steppers unchanged.
        if (getPoint.Get() != GetResult.Point)
          return;
        point3d = getPoint.Point();
      }
      double distance = first.DistanceTo(point3d);
      // The measured distance goes to the stepper matching the button that was pressed.
      if (sender == this.m_pickLengthBtn)
        this.m_lengthUpDown.Value = distance;
      else
      {
        if (sender != this.m_pickWidthBtn)
          return;
        this.m_widthUpDown.Value = distance;
      }
    }));

    private void PickIntersectionOnModel(object sender, EventArgs e) => this.PatternNodePushButton((EventHandler<EventArgs>) ((s, args) =>
    {
      bool flag = true;
      // Only intersection centers have two parent curves to replace.
      if (!(this.m_center is IntersectionGradeCenter center))
        return;
      RhinoDoc doc = this.m_doc;
      PatternNode[] patternNodeArray = new PatternNode[2];
      using (CustomGetObject getObject = new CustomGetObject(doc, Rhino.Commands.RunMode.Interactive))
      {
        getObject.ChangeGeometryFilter(Rhino.DocObjects.ObjectType.Curve);
        getObject.DisablePreSelect();
        getObject.EnableUnselectObjectsOnExit(true);
        for (int index = 0; index < 2; ++index)
        {
          if (index == 0)
            getObject.SetCommandPrompt(IxdeTo.I18n.Tr("Please select the first intersecting curve"));
          else
            getObject.SetCommandPrompt(IxdeTo.I18n.Tr("Please select the second intersecting curve"));
          GetResult result = getObject.Get();
          // Results other than an object or Cancel re-prompt for the same curve.
          while (result != GetResult.Object)
          {
            if (result == GetResult.Cancel)
              return;
            result = getObject.Get();
          }
          // The node for the picked curve may be null, which the check below reports.
          patternNodeArray[index] = getObject.GetNode(true);
        }
      }
      if (patternNodeArray[0] == null || patternNodeArray[1] == null)
      {
        RhinoApp.WriteLine(IxdeTo.I18n.Tr("The selected objects are not valid."));
      }
      else
      {
        GradeProcessor gradeProcessor = GradeProcessor.FromDoc(this.m_doc);
        // The current parents are looked up by the object ids stored on the center, so each old
        // parent can be swapped for its new pick.
        PatternNode node1 = NodeRegistry.Get(this.m_doc, center.FirstObjectId);
        PatternNode node2 = NodeRegistry.Get(this.m_doc, center.SecondObjectId);
        // The non-short-circuit & runs both reparent calls even if the first fails.
        bool reparented = gradeProcessor.ReparentIntersectionCenter(center, node1, patternNodeArray[0]) & gradeProcessor.ReparentIntersectionCenter(center, node2, patternNodeArray[1]);
        if (!(flag & reparented))
          RhinoApp.WriteLine(IxdeTo.I18n.Tr("Could not correctly change grade center intersection."));
        else
          gradeProcessor.RefreshConnectedIntersectionCenters(doc, patternNodeArray[0]);
        doc.Views.Redraw();
      }
    }));

    private void FillOverrideView()
    {
      ((CheckBox) this.m_overrideCheck).Checked = new bool?(this.m_center.IsOverride);
      this.m_overrideBox.Enabled = this.m_center.IsOverride;
      // The steppers show the center's own sample size only when override is on and the size is
      // valid; otherwise the table's sample size upper length and width are shown.
      if (this.m_center.IsOverride && this.m_center.SampleSizeDimension.IsValid)
      {
        this.m_lengthUpDown.Value = this.m_center.SampleSizeDimension.X;
        this.m_widthUpDown.Value = this.m_center.SampleSizeDimension.Y;
      }
      else
      {
        this.m_lengthUpDown.Value = this.m_table.GetSampleSizeItem().UpperLength;
        this.m_widthUpDown.Value = this.m_table.GetSampleSizeItem().UpperWidth;
      }
      // Unlike the sample size, the increments come from the center whenever they are valid,
      // regardless of the override flag.
      if (this.m_center.Increment.IsValid)
      {
        this.m_lengthInc.Value = this.m_center.Increment.X;
        this.m_widthInc.Value = this.m_center.Increment.Y;
      }
      else
      {
        this.m_lengthInc.Value = this.m_table.UpperIncrease.X;
        this.m_widthInc.Value = this.m_table.UpperIncrease.Y;
      }
    }

    private void DrawMasterArrow()
    {
      // DynamicDraw keeps this callback and runs it on each viewport redraw, drawing the relations
      // of this center from the processor's current state.
      this.DynamicDraw.DrawFunc = (CustomDrawDelegate) (e => IxdeTo.Grade.GradeCenter.DrawRelations(e.Display, this.m_proc, this.m_center));
      this.m_doc.Views.Redraw();
    }

    private void InitializeComponent()
    {
      this.Padding = (Padding) IxdeTo.EtoUtils.DialogPadding;
      this.m_groupCombo = IxdeTo.EtoUtils.CreateDropDown(120, 21, (List<object>) null);
      this.m_groupCombo.Height = 21;
      this.m_groupLbl = IxdeTo.EtoUtils.CreateLabel(IxdeTo.I18n.Tr("Group"), 21);
      this.m_assignBtn = IxdeTo.EtoUtils.CreateSquareButton(m_squaredBtnSide, (string) null);
      this.m_assignBtn.Image = UXUtils.GetEtoBitmap("ic_assign_curve_to_anchor_center", false);
      this.m_assignBtn.ImagePosition = ButtonImagePosition.Overlay;
      this.m_changeMasterBtn = IxdeTo.EtoUtils.CreateSquareButton(m_squaredBtnSide, (string) null);
      this.m_changeMasterBtn.Image = UXUtils.GetEtoBitmap("ic_change_master_grade_center", false);
      this.m_changeMasterBtn.ImagePosition = ButtonImagePosition.Overlay;
      this.m_gradeLikeMarginBtn = IxdeTo.EtoUtils.CreateSquareButton(m_squaredBtnSide, (string) null);
      this.m_gradeLikeMarginBtn.Image = UXUtils.GetEtoBitmap("ic_lock__distance__24", false);
      this.m_gradeLikeMarginBtn.ImagePosition = ButtonImagePosition.Overlay;
      this.m_pickIntersectionBtn = IxdeTo.EtoUtils.CreateSquareButton(m_squaredBtnSide, (string) null);
      this.m_pickIntersectionBtn.Image = UXUtils.GetEtoBitmap("ic_pick-point_24", false);
      this.m_pickIntersectionBtn.ImagePosition = ButtonImagePosition.Overlay;
      TableLayout tableLayout1 = new TableLayout()
      {
        Padding = new Padding(IxdeTo.EtoUtils.LayoutPadding, IxdeTo.EtoUtils.LayoutPadding, IxdeTo.EtoUtils.LayoutPadding, 0),
        Spacing = new Size(IxdeTo.EtoUtils.ControlSpacing, IxdeTo.EtoUtils.ControlSpacing),
        Rows = {
          new TableRow()
          {
            ScaleHeight = false,
            Cells = {
              (TableCell) IxdeTo.EtoUtils.NonStretchableInRow(this.m_groupCombo),
              (TableCell) this.m_groupLbl,
              (TableCell) null,
              (TableCell) this.m_pickIntersectionBtn,
              (TableCell) this.m_gradeLikeMarginBtn,
              (TableCell) this.m_assignBtn,
              (TableCell) this.m_changeMasterBtn
            }
          }
        }
      };
      this.m_overrideCheck = IxdeTo.EtoUtils.CreateCheckBox(21);
      this.m_overrideCheck.Checked = new bool?(true);
      this.m_overrideCheck.Text = IxdeTo.I18n.Tr("Override size table");
      this.m_overrideBox = IxdeTo.EtoUtils.CreateGroupBox((Control) null, (string) null);
      this.m_pickLengthBtn = IxdeTo.EtoUtils.CreateSquareButton(22, (string) null);
      this.m_pickLengthBtn.Image = UXUtils.GetEtoBitmap("ic_pickon_curve_position_24", false);
      this.m_pickLengthBtn.ImagePosition = ButtonImagePosition.Overlay;
      this.m_pickWidthBtn = IxdeTo.EtoUtils.CreateSquareButton(22, (string) null);
      this.m_pickWidthBtn.Image = UXUtils.GetEtoBitmap("ic_pickon_curve_position_24", false);
      this.m_pickWidthBtn.ImagePosition = ButtonImagePosition.Overlay;
      this.m_lengthUpDown = IxdeTo.EtoUtils.CreateNumericUpDown(2, 0.1);
      this.m_lengthUpDown.Width = m_numUpDownWidth;
      this.m_lengthLbl = IxdeTo.EtoUtils.CreateLabel(IxdeTo.I18n.Tr("Length"), 21);
      this.m_widthUpDown = IxdeTo.EtoUtils.CreateNumericUpDown(2, 0.1);
      this.m_widthUpDown.Width = m_numUpDownWidth;
      this.m_widthLbl = IxdeTo.EtoUtils.CreateLabel(IxdeTo.I18n.Tr("Width"), 21);
      this.m_lengthInc = IxdeTo.EtoUtils.CreateNumericUpDown(2, 0.1);
      this.m_widthInc = IxdeTo.EtoUtils.CreateNumericUpDown(2, 0.1);
      RhinoDoc docFromId = IxdeTo.Utility.GetDocFromId(this.m_proc.DocId);
      this.m_units1 = IxdeTo.EtoUtils.CreateLabel(docFromId.GetUnitSystemName(true, false, true, true), 21);
      this.m_units2 = IxdeTo.EtoUtils.CreateLabel(docFromId.GetUnitSystemName(true, false, true, true), 21);
      TableLayout tableLayout2 = new TableLayout()
      {
        Padding = (Padding) IxdeTo.EtoUtils.LayoutPadding,
        Spacing = new Size(IxdeTo.EtoUtils.ControlSpacing, IxdeTo.EtoUtils.ControlSpacing),
        Rows = {
          new TableRow()
          {
            Cells = {
              (TableCell) this.m_lengthLbl,
              (TableCell) null,
              (TableCell) this.m_pickLengthBtn,
              (TableCell) this.m_lengthUpDown,
              (TableCell) (Label) "±",
              (TableCell) this.m_lengthInc,
              (TableCell) this.m_units1
            },
            ScaleHeight = false
          },
          new TableRow()
          {
            Cells = {
              (TableCell) this.m_widthLbl,
              (TableCell) null,
              (TableCell) this.m_pickWidthBtn,
              (TableCell) this.m_widthUpDown,
              (TableCell) (Label) "±",
              (TableCell) this.m_widthInc,
              (TableCell) this.m_units2
            },
            ScaleHeight = false
          },
          null
        }
      };
      this.m_overrideBox.Content = tableLayout2;
      TableLayout tableLayout3a = new TableLayout();
      tableLayout3a.Padding = (Padding) IxdeTo.EtoUtils.LayoutPadding;
      tableLayout3a.Rows.Add(new TableRow(new TableCell[1]
      {
        (TableCell) this.m_overrideCheck
      })
      {
        ScaleHeight = false
      });
      tableLayout3a.Rows.Add(new TableRow(new TableCell[1]
      {
        (TableCell) this.m_overrideBox
      })
      {
        ScaleHeight = false
      });
      TableLayout tableLayout3 = tableLayout3a;
      this.m_overrideGrid = new GradeCenterDialog.SizeGrid(this.m_center);
      GroupBox groupBox = IxdeTo.EtoUtils.CreateGroupBox((Control) this.m_overrideGrid, (string) null);
      groupBox.Text = IxdeTo.I18n.Tr("Override single sizes");
      TableLayout tableLayout4 = new TableLayout()
      {
        Padding = (Padding) IxdeTo.EtoUtils.LayoutPadding,
        Rows = {
          (TableRow) groupBox
        }
      };
      this.m_warningLbl = IxdeTo.EtoUtils.CreateLabel(IxdeTo.I18n.Tr("No curves assigned to this center"), 21);
      this.m_warningPicBox = new ImageView();
      this.m_warningPicBox.Size = new Size(24, 24);
      this.m_warningPicBox.Image = UXUtils.GetEtoBitmap("ic_warning", false);
      this.m_okBtn = IxdeTo.EtoUtils.CreateButton(75, 22);
      this.m_okBtn.Text = IxdeTo.I18n.Tr("OK");
      TableLayout tableLayout5 = new TableLayout()
      {
        Padding = (Padding) IxdeTo.EtoUtils.LayoutPadding,
        Spacing = new Size(IxdeTo.EtoUtils.ControlSpacing, IxdeTo.EtoUtils.ControlSpacing),
        Rows = {
          new TableRow()
          {
            Cells = {
              (TableCell) this.m_warningPicBox,
              (TableCell) this.m_warningLbl,
              (TableCell) null,
              (TableCell) this.m_okBtn
            }
          }
        }
      };
      TableLayout tableLayout6 = new TableLayout();
      tableLayout6.Rows.Add((TableRow) tableLayout1);
      tableLayout6.Rows.Add((TableRow) tableLayout3);
      tableLayout6.Rows.Add(new TableRow(new TableCell[1]
      {
        (TableCell) tableLayout4
      })
      {
        ScaleHeight = true
      });
      tableLayout6.Rows.Add((TableRow) tableLayout5);
      this.Content = tableLayout6;
    }

    /// <summary>
    /// Grid of per-size increments for the edited center. Editing one cell copies the new value to
    /// the same column of every other selected row.
    /// </summary>
    public class SizeGrid : GridView
    {
      private const int m_emptyColWidth = 30;
      private const int m_sizeColWidth = 60;
      private const int m_lenColWidth = 110;
      private const int m_widthColWidth = 110;
      private const int m_cellHeight = 22;
      /// <summary>
      /// Re-entrancy guard so values copied to other rows do not start another round of copying.
      /// </summary>
      private bool m_isediting;
      private GradeCenter m_center;
      private const int m_gridHeight = 320;

      public SizeGrid(GradeCenter center)
      {
        this.m_center = center;
        this.Height = m_gridHeight;
        this.ShowHeader = true;
        this.Border = BorderType.Line;
        this.GridLines = GridLines.None;
        // Multiple selection is what allows one edit to be copied across several sizes.
        this.AllowMultipleSelection = true;
        this.Columns.Add(new GridColumn()
        {
          Width = m_sizeColWidth,
          DataCell = new IxdeTo.NonEditableSizeNameCell(),
          Editable = false
        });
        IxdeTo.IncrementCell incrementCell1 = new IxdeTo.IncrementCell("Length");
        this.Columns.Add(new GridColumn()
        {
          Width = m_lenColWidth,
          DataCell = incrementCell1,
          Editable = false
        });
        IxdeTo.IncrementCell incrementCell2 = new IxdeTo.IncrementCell("Width");
        this.Columns.Add(new GridColumn()
        {
          Width = m_widthColWidth,
          DataCell = incrementCell2,
          Editable = false
        });
      }

      /// <summary>
      /// Row indexes follow table.Sizes order, and a row is marked as the sample when its name
      /// equals the table's SampleSizeName.
      /// </summary>
      public void SetDataStore(GradeTable table)
      {
        List<GradeCenterDialog.GradeCenterSizeGridItem> list = new List<GradeCenterDialog.GradeCenterSizeGridItem>();
        int sizeIndex = 0;
        foreach (SizeItem size in table.Sizes)
        {
          GradeCenterDialog.GradeCenterSizeGridItem sizeGridItem = new GradeCenterDialog.GradeCenterSizeGridItem(size, this.m_center, sizeIndex, size.Name == table.SampleSizeName);
          list.Add(sizeGridItem);
          ++sizeIndex;
        }
        this.DataStore = list;
      }

      protected override void OnCellEdited(GridViewCellEventArgs e)
      {
        base.OnCellEdited(e);
        // Runs only after an edit is finished, with at least one row selected and no copy already
        // in progress.
        if (this.m_isediting || this.IsEditing || this.SelectedRow < 0)
          return;
        // Column 1 is length; any other edited column is treated as width.
        bool isLengthColumn = e.Column == 1;
        if (!(e.Item is GradeCenterDialog.GradeCenterSizeGridItem source))
          return;
        this.m_isediting = true;
        int rowIndex = -1;
        // Example: rows S, M and L selected, M's length edited to 0.5; S and L get length 0.5 and
        // are reloaded, while M is skipped as the source.
        foreach (object selectedItem in this.SelectedItems)
        {
          ++rowIndex;
          if (!(selectedItem is GradeCenterDialog.GradeCenterSizeGridItem target))
            return;
          if (target != source)
          {
            if (isLengthColumn)
              target.Length = source.Length;
            else
              target.Width = source.Width;
            this.ReloadData(rowIndex);
          }
        }
        this.m_isediting = false;
      }

      /// <summary>
      /// Order matches the columns added in the constructor: size 0, length 1, width 2.
      /// </summary>
      public enum ColumnIndexes
      {
        SizeColumn,
        LengthColumn,
        WidthColumn,
      }
    }

    /// <summary>
    /// One grid row: the size and sample flag from the base class, plus editable length and width
    /// increments for this center.
    /// </summary>
    public class GradeCenterSizeGridItem : IxdeTo.SizeGridItem
    {
      private double m_length;
      private double m_width;

      public double Length
      {
        get => this.m_length;
        set => this.m_length = value;
      }

      public double Width
      {
        get => this.m_width;
        set => this.m_width = value;
      }

      public GradeCenterSizeGridItem(
        SizeItem size,
        GradeCenter center,
        int index,
        bool isSample)
        : base(size, isSample, index)
      {
        // Starting values are the center's stored increments for this size name; edits stay in the
        // item until OnOkClicked writes back the changed ones.
        Vector2d incrementForSize = center.GetIncrementForSize(size.Name);
        this.m_length = incrementForSize.X;
        this.m_width = incrementForSize.Y;
      }
    }
  }
}
