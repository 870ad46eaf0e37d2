/*
 * An Eto dialog for editing a sorted list of grade anchor points on one target curve, each paired
 * with the name of a grade center. It keeps the anchor whose index is in m_selectedListIndex
 * loaded into a scale slider and stepper (0..100 percent) and X/Y checkboxes. Edits are committed
 * back to the list by removing and re-adding that anchor, either when the dropdown selection
 * changes or when OK is clicked. The add, move and pick-center actions ask for points in the Rhino
 * viewport, then re-sort the list and resynchronise the dropdown. UpdateConduit draws every anchor
 * and its label while the dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// Rhino
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Eto.Forms;
using Rhino.ApplicationSettings;
using System.Collections.Generic;
using Rhino.Display;
using System.Drawing;
using IxdeTo;
using IxdeTo.Grade;

namespace FenreRio.UX
{
  public class MultiCenterAnchorDialog : PatternNodeEtoDialog
  {
    #region Private members

    /// <summary>
    /// Anchor list shared with the caller and changed in place; it is kept sorted by
    /// GradeAnchorPoint, so an edited anchor is removed and re-added to find its new index.
    /// </summary>
    private SortedList<GradeAnchorPoint, string> m_anchorList;
    private GradeProcessor m_proc;
    private RhinoDoc m_doc;
    /// <summary>
    /// The target node's cached curve; each anchor's NormalParam is a normalized position along
    /// this curve's domain.
    /// </summary>
    private Curve m_targetCrv;
    // Interaction controls
    private DropDown m_anchorDropDown;
    private Button m_addBtn;
    private Button m_removeBtn;
    // Properties box
    private GroupBox m_propertiesBox;
    private CustomEtoNumericStepper m_scaleStepper;
    private Button m_selectAnchorBtn;
    private Button m_pickCenterBtn;
    private CheckBox m_scaleXChk;
    private CheckBox m_scaleYChk;

    private Slider m_scaleSlider;
    // OK/Cancel
    private Button m_okBtn;

    /// <summary>
    /// Set while code writes to controls, so the change handlers do not treat those writes as user
    /// edits or feed each other in a loop.
    /// </summary>
    private bool m_inhibitEvents;
    /// <summary>
    /// Positions of the processor's centers, copied once in the constructor and offered as snap
    /// points when picking a center.
    /// </summary>
    private List<Point3d> m_centersPosition = new List<Point3d>();
    /// <summary>
    /// Index in m_anchorList of the anchor whose values are currently shown in the controls; -1
    /// until FillForm selects the first one.
    /// </summary>
    private int m_selectedListIndex = -1;

    /// <summary>
    /// Builds the mode from the checkboxes: X alone gives AnchorX, Y alone gives AnchorY, and both
    /// or neither give AnchorXY.
    /// </summary>
    public AnchorMode AnchorMode
    {
      get
      {
        if (m_scaleXChk.Checked == true)
        {
          if (m_scaleYChk.Checked == true)
            return AnchorMode.AnchorXY;
          else
            return AnchorMode.AnchorX;
        }
        if (m_scaleYChk.Checked == true)
          return AnchorMode.AnchorY;

        return AnchorMode.AnchorXY;
      }
    }

    #endregion

    #region Constructor

    /// <summary>
    /// InitializeComponent must run first because FillForm, LocalizeForm and MapEvents all use the
    /// controls it creates. FillForm reads the first key, so anchors must hold at least one entry.
    /// DialogResult is set to Cancel last, and only OnOkClick changes it to Ok.
    /// </summary>
    public MultiCenterAnchorDialog(GradeProcessor proc, BaseCurveNode targetNode, SortedList<GradeAnchorPoint, string> anchors)
    {
      // Build user interface
      InitializeComponent();

      m_anchorList = anchors;
      m_proc = proc;
      m_targetCrv = targetNode.GetCachedCurve("");

      foreach (var gc in proc.Centers)
        m_centersPosition.Add(gc.Position);

      m_doc = Utility.GetDocFromId(m_proc.DocId);

      // Fill the form values according to roles properties values
      FillForm();
      // Localize form
      LocalizeForm();
      // Map events
      MapEvents();
      // Setup button icons
      SetupIcons();
      // Redraw doc 
      m_doc.Views.Redraw();
      // If the user cancel we dont want any modification to apply
      DialogResult = DialogResult.Cancel;
    }

    #endregion

    #region Form Initialization

    public override void SetDefaultButton()
    {
      DefaultButton = m_okBtn;
    }

    private void SetupIcons()
    {
      m_addBtn.Image = IxdeTo.EtoUtils.ToEto(Icons.ic_add_24);
      m_addBtn.ImagePosition = Eto.Forms.ButtonImagePosition.Left;
      m_removeBtn.Image = IxdeTo.EtoUtils.ToEto(Icons.ic_delete_24);
      m_removeBtn.ImagePosition = Eto.Forms.ButtonImagePosition.Left;
      m_selectAnchorBtn.Image = IxdeTo.EtoUtils.ToEto(Icons.ic_margin_point_select);
      m_pickCenterBtn.Image = IxdeTo.EtoUtils.ToEto(Icons.ic_pick_point_24);
    }

    #endregion

    #region Protected methods

    protected void LocalizeForm()
    {
      Title = I18n.Tr("Multiple center anchor");
      // Runs after FillForm has selected the first item, so the box title shows "1".
      m_propertiesBox.Text = I18n.Tr("Properties") + ": " + m_anchorDropDown.SelectedKey;
      m_addBtn.ToolTip = I18n.Tr("Add anchor point") + " (E)";
      m_removeBtn.ToolTip = I18n.Tr("Remove anchor point") + " (R)";
      m_selectAnchorBtn.ToolTip = I18n.Tr("Move anchor point on the curve") + " (T)";
      m_pickCenterBtn.ToolTip = I18n.Tr("Change grading center") + " (W)";
    }

    protected override void FillForm()
    {
      // Events are inhibited so that setting the selection, slider and checkboxes does not start
      // the commit logic in the handlers.
      m_inhibitEvents = true;

      // Add items to the dropdown
      for(int i = 1; i <= m_anchorList.Count; i++)
      {
        ListItem kvp = new ListItem
        {
          Key = i.ToString(),
          Text = i.ToString()
        };
        m_anchorDropDown.Items.Add(kvp);
      }
      // Select the first item
      m_anchorDropDown.SelectedIndex = 0;
      m_selectedListIndex = 0;

      // ScaleAmount is stored as a fraction and shown as a truncated percent, e.g. 0.755 becomes
      // 75.
      m_scaleSlider.Value = (int)(m_anchorList.Keys[0].ScaleAmount * 100.0);
      m_scaleStepper.Value = m_scaleSlider.Value;
      m_scaleXChk.Checked = ((m_anchorList.Keys[0].Mode & AnchorMode.AnchorX) != 0);
      m_scaleYChk.Checked = ((m_anchorList.Keys[0].Mode & AnchorMode.AnchorY) != 0);

      m_inhibitEvents = false;

      DynamicDraw.DrawFunc = UpdateConduit;

      EnableDisableControls();
    }     

    /// <summary>
    /// Commits the slider value to the previously selected anchor (m_selectedListIndex), keeping
    /// that anchor's stored mode, then loads the newly selected dropdown index into the controls.
    /// </summary>
    private void OnComboBoxItemChanged(object s, EventArgs e)
    {
      if (m_inhibitEvents || m_selectedListIndex < 0) return;

      int scale = m_scaleSlider.Value;
      string centerName = m_anchorList[m_anchorList.Keys[m_selectedListIndex]];
      double normalParam = m_anchorList.Keys[m_selectedListIndex].NormalParam;
      AnchorMode mode = m_anchorList.Keys[m_selectedListIndex].Mode;
      // Remove current one
      m_anchorList.RemoveAt(m_selectedListIndex);

      GradeAnchorPoint newPoint = new GradeAnchorPoint
      {
        NormalParam = normalParam,
        ScaleAmount = scale / 100.0,
        Mode = mode
      };
      m_anchorList.Add(newPoint, centerName);

      m_anchorList.Keys[m_selectedListIndex].ScaleAmount = scale / 100.0;
      m_anchorList.Keys[m_selectedListIndex].Mode = mode;

      int index = m_anchorDropDown.SelectedIndex;
      
      // Set without inhibiting, so a changed value fires OnTrackValueChanged, which syncs the
      // stepper and redraws.
      m_scaleSlider.Value = (int)(m_anchorList.Keys[index].ScaleAmount * 100.0);

      // Update checkboxes
      m_inhibitEvents = true;
      m_scaleXChk.Checked = (m_anchorList.Keys[index].Mode & AnchorMode.AnchorX) != 0;
      m_scaleYChk.Checked = (m_anchorList.Keys[index].Mode & AnchorMode.AnchorY) != 0;
      m_inhibitEvents = false;

      // When the new anchor's scale equals the old slider value, no slider change handler runs, so
      // the redraw is done here.
      if (m_scaleSlider.Value == scale)
        m_doc.Views.Redraw();

      // Update selected index
      m_selectedListIndex = index;
      m_propertiesBox.Text = I18n.Tr("Properties") + ": " + (index + 1);
    }

    /// <summary>
    /// Commits the selected anchor's slider percent and checkbox mode by re-adding it; an empty
    /// list just closes with result Ok.
    /// </summary>
    private void OnOkClick(object s, EventArgs e)
    {
      DialogResult = DialogResult.Ok;
      if(m_selectedListIndex < 0 || m_anchorList.Count == 0)
      {
        // List is empty, close the form
        Close();
        return;
      }

      // Update key on the list
      string centerName = m_anchorList[m_anchorList.Keys[m_selectedListIndex]];
      double normalParam = m_anchorList.Keys[m_selectedListIndex].NormalParam;
      // Remove current one
      m_anchorList.RemoveAt(m_selectedListIndex);

      GradeAnchorPoint newPoint = new GradeAnchorPoint
      {
        NormalParam = normalParam,
        ScaleAmount = m_scaleSlider.Value / 100.0,
        Mode = AnchorMode
      };
      m_anchorList.Add(newPoint, centerName);

      Close();
    }

    /// <summary>
    /// Mirrors the slider into the stepper; the inhibit flag stops the stepper handler from writing
    /// back to the slider.
    /// </summary>
    private void OnTrackValueChanged(object s, EventArgs e)
    {
      if (m_inhibitEvents) return;

      m_inhibitEvents = true;
      m_scaleStepper.Value = m_scaleSlider.Value;
      m_inhibitEvents = false;

      m_doc.Views.Redraw();
    }

    private void OnUpDownChange(object s, EventArgs e)
    {
      if (m_inhibitEvents) return;

      m_inhibitEvents = true;
      // The stepper has no decimals, so the cast to int loses nothing within its 0..100 range.
      m_scaleSlider.Value = (int)m_scaleStepper.Value;
      m_inhibitEvents = false;

      m_doc.Views.Redraw();
    }

    /// <summary>
    /// Draws each anchor at its curve position with a label "index | percent | center name", e.g.
    /// "2 | 75% | " plus the center's localized name.
    /// </summary>
    private void UpdateConduit(DrawEventArgs e)
    {
      for(int i = 0; i < m_anchorList.Count; i++)
      {
        int pointSize = 3;
        // anchor_point.ScaleAmount is a value between 0.0..1.0, I need a value between 0..100 to show
        int scalePercent = (int)(m_anchorList.Keys[i].ScaleAmount * 100.0);
        string font = "Arial";
        PointStyle ptStyle = PointStyle.ControlPoint;
        var clr = GradeRuleVisualizer.SetColorFromAnchorMode(m_anchorList.Keys[i].Mode);
        // Drawing if gc in the dropdown is equal to the iterator
        if (m_anchorDropDown.SelectedKey != null && i == m_anchorDropDown.SelectedIndex)
        {
          pointSize = 5;
          scalePercent = m_scaleSlider.Value;
          font = "Arial Black";
          ptStyle = PointStyle.ActivePoint;
        }
        // Maps the normalized parameter onto the curve domain, e.g. domain [10,20] with
        // NormalParam 0.25 gives t = 12.5.
        double t = m_targetCrv.Domain.ParameterAt(m_anchorList.Keys[i].NormalParam);        
        Point3d pointPos = m_targetCrv.PointAt(t);
        e.Display.DrawPoint(pointPos, ptStyle, pointSize, clr);


        GradeCenter gc = m_proc.GetCenter(m_anchorList.Values[i]);
        string text = (i+1).ToString() + " | " +
          scalePercent.ToString() + "% | " +
          gc.LocalizedName;
        e.Display.Draw2dText(text, clr, pointPos + new Vector3d(2, -3, 0), true, Utility.ScalePixels(16), font);
      }
    }

    #endregion

    #region Mapping

    protected override void MapEvents()
    {
      m_addBtn.Click += OnAddAnchorClick;
      m_removeBtn.Click += OnRemoveAnchorClick;
      m_selectAnchorBtn.Click += OnMoveAnchorClick;
      m_pickCenterBtn.Click += OnPickCenterClick;
      m_scaleXChk.CheckedChanged += OnCheckChanged;
      m_scaleYChk.CheckedChanged += OnCheckChanged;
      m_okBtn.Click += OnOkClick;

      m_scaleSlider.ValueChanged += OnTrackValueChanged;
      m_scaleStepper.ValueChanged += OnUpDownChange;
      m_anchorDropDown.SelectedValueChanged += OnComboBoxItemChanged;

      // Add keyboard shortcuts
      MapKey(Keys.E, () => { m_addBtn.PerformClick(); });
      MapKey(Keys.R, () => { m_removeBtn.PerformClick(); });
      MapKey(Keys.T, () => { m_selectAnchorBtn.PerformClick(); });
      MapKey(Keys.W, () => { m_pickCenterBtn.PerformClick(); });
      // Insert triggers the OK button.
      MapKey(Keys.Insert, () => { m_okBtn.PerformClick(); });
    }

    /// <summary>
    /// Two picks in sequence: first a grade center, snapped to the center positions with point
    /// osnap only, then a point constrained to the target curve. Cancelling or missing a center
    /// stops before the curve pick.
    /// </summary>
    private void OnAddAnchorClick(object sender = null, EventArgs e = null)
    {
      PatternNodePushButton((s, evt) =>
      {
        GradeCenter newCenter = null;
        GradeAnchorPoint newAnchor = null;

        // Ask user to pick points in graded space
        OsnapModes prevMode = ModelAidSettings.OsnapModes;
        bool isUserCancel = false;

        using (var gp = new GetPoint())
        {
          ModelAidSettings.OsnapModes = OsnapModes.Point;
          gp.SetCommandPrompt("Select a grade center");
          gp.AddSnapPoints(m_centersPosition.ToArray());

          if (gp.Get() != GetResult.Point)
          {
            isUserCancel = true;
          }
          else
          {
            gp.Point();
            newCenter = m_proc.GetCenter(gp.Point(), true);
            if (newCenter== null)
            {
              IxdeTo.Logger.Error("No GC in this point: " + gp.Point().X.ToString() + "," + gp.Point().Y.ToString());
              isUserCancel = true;
            }
          }
        }
        // Restores the user's osnap modes before returning, including on cancel.
        ModelAidSettings.OsnapModes = prevMode;
        if (isUserCancel == true) return;
        

        using (var gp = new GetPoint())
        {
          gp.Constrain(m_targetCrv, false);
          gp.SetCommandPrompt(I18n.Tr("Pick an anchor point on the curve"));

          if (gp.Get() == GetResult.Point)
          {
            Point3d selectedPoint = gp.Point();
            m_targetCrv.ClosestPoint(selectedPoint, out double paramOnCrv, 0.1);
            newAnchor = new GradeAnchorPoint
            {
              ScaleAmount = 1.0,
              NormalParam = m_targetCrv.Domain.NormalizedParameterAt(paramOnCrv),
              Mode = AnchorMode
            };

            m_anchorList.Add(newAnchor, newCenter.Name);
            // Keep the current selection pointing at the same anchor after the re-sort.
            if (m_anchorList.IndexOfKey(newAnchor) <= m_selectedListIndex)
              m_selectedListIndex++;
            // Labels are positional, so a new label N+1 is appended rather than inserted at the
            // sorted index.
            string newScaleIndex = (m_anchorDropDown.Items.Count + 1).ToString();
            m_anchorDropDown.Items.Add(new ListItem
            {
              Key = newScaleIndex,
              Text = newScaleIndex
            });

            int index = m_anchorList.IndexOfKey(newAnchor);
            // Setting the same index would not fire a selection change, so the handler is called
            // directly to reload the controls.
            if (m_anchorDropDown.SelectedIndex == index)
              OnComboBoxItemChanged(m_anchorDropDown, EventArgs.Empty);
            else
              m_anchorDropDown.SelectedIndex = index;
            m_doc.Views.Redraw();
          }
        }
      });

      EnableDisableControls();
    }

    /// <summary>
    /// The dropdown loses its last label while the list loses the selected anchor, so the labels
    /// stay 1..N.
    /// </summary>
    private void OnRemoveAnchorClick(object sender = null, EventArgs e = null)
    {
      if (m_selectedListIndex < 0) return;
      int newSelIndex = m_selectedListIndex;

      m_inhibitEvents = true;
      // Remove last item on list
      m_anchorDropDown.Items.Remove(m_anchorDropDown.Items[m_anchorList.Count - 1]);
      m_anchorList.RemoveAt(m_selectedListIndex);

      EnableDisableControls();

      if(m_anchorList.Count < 1) return;

      // Keeps the same position, or the new last one if the removed anchor was last, e.g. removing
      // index 3 of 4 selects index 2.
      m_selectedListIndex = Math.Min(m_anchorList.Count - 1, newSelIndex);

      m_scaleSlider.Value = (int)(m_anchorList.Keys[m_selectedListIndex].ScaleAmount * 100.0);
      m_scaleStepper.Value = m_scaleSlider.Value;
      m_scaleXChk.Checked = (m_anchorList.Keys[m_selectedListIndex].Mode & AnchorMode.AnchorX) != 0;
      m_scaleYChk.Checked = (m_anchorList.Keys[m_selectedListIndex].Mode & AnchorMode.AnchorY) != 0;
      m_anchorDropDown.SelectedIndex = Math.Min(m_anchorList.Count - 1, newSelIndex);
      m_inhibitEvents = false;

      m_doc.Views.Redraw();
    }

    /// <summary>
    /// Moves the selected anchor along the curve, committing the current slider and checkbox values
    /// together with the new position.
    /// </summary>
    private void OnMoveAnchorClick(object sender = null, EventArgs e = null)
    {      
      if (m_anchorDropDown.SelectedKey == null || m_selectedListIndex < 0) return;
      

      PatternNodePushButton((s, evt) =>
      {
      
        using (var gp = new GetPoint())
        {
          gp.Constrain(m_targetCrv, false);
          gp.SetCommandPrompt(I18n.Tr("Pick the new position for selected anchor point"));

          if (gp.Get() == GetResult.Point)
          {
            Point3d selectedPoint = gp.Point();
            if (m_targetCrv.ClosestPoint(selectedPoint, out double paramOnCrv, 0.1))
            {
              string centerName = m_anchorList.Values[m_selectedListIndex];

              GradeAnchorPoint newPoint = new GradeAnchorPoint
              {
                ScaleAmount = m_scaleSlider.Value / 100.0,
                NormalParam = m_targetCrv.Domain.NormalizedParameterAt(paramOnCrv),
                Mode = AnchorMode
              };
              // Pair < key,value> will be added in the correct index ordenated by 1st key = normalParam
              m_anchorList.RemoveAt(m_selectedListIndex);
              m_anchorList.Add(newPoint, centerName);

              // Inhibited so that changing the dropdown does not start the commit in
              // OnComboBoxItemChanged a second time.
              m_inhibitEvents = true;
              m_selectedListIndex = m_anchorList.IndexOfKey(newPoint);

              // Select the dropdown value after the movement of the point
              m_anchorDropDown.SelectedIndex = m_selectedListIndex;
              m_inhibitEvents = false;

              m_doc.Views.Redraw();
            }
          }
        }
      });
    }

    /// <summary>
    /// Reassigns the selected anchor to a picked grade center, prompting again until a point hits a
    /// center or the pick is cancelled.
    /// </summary>
    private void OnPickCenterClick(object s = null, EventArgs e = null)
    {
      if (m_anchorDropDown.SelectedKey == null || m_selectedListIndex < 0) return;


      PatternNodePushButton((snd, evt) =>
      {
        // Replace center on dictionary

        // Ask user to pick points in graded space
        OsnapModes prevMode = ModelAidSettings.OsnapModes;
        using (var gp = new GetPoint())
        {
          ModelAidSettings.OsnapModes = OsnapModes.Point;
          gp.SetCommandPrompt("Select a grade center");
          gp.AddSnapPoints(m_centersPosition.ToArray());

          GradeCenter gc = null;

          while (gc == null)
          {
            if (gp.Get() == GetResult.Point)
            {
              gc = m_proc.GetCenter(gp.Point(), true);
              if (gc == null)
              {
                IxdeTo.Logger.Error("No GC in this point: " + gp.Point().X.ToString() + "," + gp.Point().Y.ToString());
              }
              else
              {
                // Only the value changes; the key and its sorted position stay the same.
                m_anchorList[m_anchorList.Keys[m_selectedListIndex]] = gc.Name;
                m_doc.Views.Redraw();
              }
            }
            else
            {
              break;
            }
          }
        }
        ModelAidSettings.OsnapModes = prevMode;

      });
      
    }

    private void OnCheckChanged(object sender, EventArgs e)
    {
      if (m_inhibitEvents || m_selectedListIndex < 0) return;
      m_inhibitEvents = true;
      // Writes the mode into the stored key object directly, without re-adding it to the list.
      m_anchorList.Keys[m_selectedListIndex].Mode = AnchorMode;
      m_inhibitEvents = false;
      m_doc.Views.Redraw();
    }

    #endregion

    #region Helper methods
    /// <summary>
    /// Remove is enabled only while more than one anchor exists, so the last anchor cannot be
    /// removed.
    /// </summary>
    private void EnableDisableControls()
    {
      // Disable remove button if list is empty
      m_removeBtn.Enabled = m_anchorList.Count > 1;
    }

    #endregion

    #region UI layout

    /// <summary>
    /// The stepper and slider both span 0..100 to match the percent scale. The X and Y checkboxes
    /// sit on panels tinted with Rhino's grid axis colors at alpha 100.
    /// </summary>
    void InitializeComponent()
    {
      m_anchorDropDown = new DropDown { ID = "m_centerDropDown" };

      m_addBtn = new Button { ID = "m_addBtn", Text = "Add" };
      m_removeBtn = new Button { ID = "m_removeBtn", Text = "Remove" };

      //
      // m_propertiesBox
      //
      m_propertiesBox = new GroupBox();
      m_propertiesBox.ID = "m_propertiesBox";
      m_propertiesBox.Text = "Properties";

      //
      // m_scaleStepper
      //
      m_scaleStepper = new CustomEtoNumericStepper
      {
        ID = "m_scaleStepper",
        DecimalPlaces = 0,
        Increment = 1,
        MinValue = 0,
        MaxValue = 100
      };

      //
      // m_selectAnchorBtn
      //              
      m_selectAnchorBtn = IxdeTo.EtoUtils.CreateSquareButton(28, "m_selectAnchorBtn");
      // 
      // m_pickCenterBtn
      //              
      m_pickCenterBtn = IxdeTo.EtoUtils.CreateSquareButton(28, "m_pickCenterBtn");
      //
      // checkboxes
      //
      m_scaleXChk = new CheckBox() { ID = "m_scaleXChk", Text = "X" };
      m_scaleYChk = new CheckBox() { ID = "m_scaleYChk", Text = "Y" };
      //
      // m_scaleSlider
      //
      m_scaleSlider = new Slider()
      {
        ID = "m_scaleSlider",
        MinValue = 0,
        MaxValue = 100,
        TickFrequency = 10,
      };
      //
      // okBtn
      //
      m_okBtn = new Button() { ID = "okBtn", Text = "OK" };


      //
      // layout of the controls
      //
      var toolbarLayout = new TableLayout
      {
        Padding = IxdeTo.EtoUtils.LayoutPadding,
        Spacing = new Eto.Drawing.Size(IxdeTo.EtoUtils.ControlSpacing, IxdeTo.EtoUtils.ControlSpacing),
        Rows =
        {
          m_anchorDropDown,
          m_addBtn,
          m_removeBtn,
          null
        }
      };

      Panel xPanel = new Panel()
      {
        Padding = new Eto.Drawing.Padding(4),
        Content = m_scaleXChk,
        BackgroundColor = IxdeTo.EtoUtils.ToEto(Color.FromArgb(100, AppearanceSettings.GridXAxisLineColor))
      };
      Panel yPanel = new Panel()
      {
        Padding = new Eto.Drawing.Padding(4),
        Content = m_scaleYChk,
        BackgroundColor = IxdeTo.EtoUtils.ToEto(Color.FromArgb(100, AppearanceSettings.GridYAxisLineColor))
      };

      m_propertiesBox.Content = new TableLayout
      {
        Padding = IxdeTo.EtoUtils.LayoutPadding,
        Spacing = new Eto.Drawing.Size(IxdeTo.EtoUtils.ControlSpacing, IxdeTo.EtoUtils.ControlSpacing),
        Rows =   {
          TableLayout.Horizontal(IxdeTo.EtoUtils.ControlSpacing,
            new TableCell(IxdeTo.EtoUtils.NonStretchableInRow(m_scaleStepper), true),
            m_selectAnchorBtn,
            m_pickCenterBtn,
            IxdeTo.EtoUtils.NonStretchableInRow(xPanel),
            IxdeTo.EtoUtils.NonStretchableInRow(yPanel)
          ),
          m_scaleSlider
        }
      };

      Content = new TableLayout
      {
        Padding = IxdeTo.EtoUtils.DialogPadding,
        Spacing = new Eto.Drawing.Size(IxdeTo.EtoUtils.ControlSpacing, IxdeTo.EtoUtils.ControlSpacing),
        Rows =
        {
          TableLayout.Horizontal(IxdeTo.EtoUtils.ControlSpacing,
            toolbarLayout,
            m_propertiesBox
          ),
          TableLayout.Horizontal(IxdeTo.EtoUtils.ControlSpacing,
            null,
            m_okBtn
          )
        }
      };
    }
    #endregion
  }
}
