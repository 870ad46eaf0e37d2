/*
 * Shows the document's grade centres as a tree, with each non-root centre nested under its chain
 * of masters, and lists the curves assigned to whichever centre is picked. The tree and the curve
 * map are built once in the constructor from the grade processor. After that, picking a centre or
 * a curve only rewrites the display conduit's centre and curve list and redraws the views. The
 * conduit doubles as the dialog's selection state: the two buttons read it back, select either the
 * centre's point or the shown curves in the document, and then close the dialog.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenreRio.UX
{
  public class ManageGradeCenterDialog : PatternNodeEtoDialog
  {
    private RhinoDoc m_doc;
    private GradeProcessor m_processor;
    /// <summary>
    /// Shared display conduit whose GradeCenter and BaseCurves hold the current pick; the selection
    /// handlers write it and both buttons read it.
    /// </summary>
    private LineGradeInfoConduit m_conduit;

    private TreeGridView m_gcTreeView; // TreeGridView of the grade centers
    private TreeGridItemCollection m_dataStore = new TreeGridItemCollection();
    /// <summary>
    /// Curves per centre name, filled for every centre in FillForm and read on each tree selection.
    /// </summary>
    private Dictionary<string, List<BaseCurveNode>> m_assignedCurves = new Dictionary<string, List<BaseCurveNode>>();
    private const int CentersTreeWidth = 170;
    /// <summary>
    /// List entry that keeps the curve node behind its display text, so a picked row maps back to
    /// its node.
    /// </summary>
    private class CurveListItem : ListItem
    {
      private BaseCurveNode m_node;

      public BaseCurveNode CurveNode
      {
        get => m_node;
        set => m_node = value;
      }

      public CurveListItem(string nodeName, BaseCurveNode node)
      {
        m_node = node;
        Text = nodeName;
      }
    }

    private class ListBoxCurveItem
    {
      public string Text { get; set; }

      public BaseCurveNode CurveNode { get; set; }

      public ListBoxCurveItem(string text, BaseCurveNode node)
      {
        Text = text;
        CurveNode = node;
      }

      public override string ToString()
      {
        return Text;
      }
    }

    private ListBox m_curvesListBox;
    private GroupBox m_gradeCentersBox;
    private Button m_selectCenterBttn;
    private GroupBox m_curvesBox;
    private Button m_selectCurveBttn;

    public ManageGradeCenterDialog(RhinoDoc doc, GradeProcessor proc, LineGradeInfoConduit conduit)
    {
      // Controls are created first because the column setup, localisation and event wiring below
      // all dereference them; the arguments must be stored before FillForm, which reads the
      // processor.
      InitializeComponents();

      m_doc = doc;
      m_processor = proc;
      m_conduit = conduit;

      m_gcTreeView.Columns.Add(new GridColumn
      {
        DataCell = new TextBoxCell
        {
          Binding = Binding.Property((CustomTreeGridItem i) => i.Caption)
        }
      });
      LocalizeForm();
      MapEvents();
      FillForm();

      m_gcTreeView.DataStore = m_dataStore;
      m_gcTreeView.UpdateBindings();
      m_gcTreeView.Invalidate();
      // Setting SelectedRow doesn't go through the mouse or key handlers, so the handler is called
      // directly to fill the curve list and conduit for the first root; with an empty store the
      // row is -1 and the handler returns at once.
      m_gcTreeView.SelectedRow = m_dataStore.Count > 0 ? 0 : -1;
      OnTreeNodeSelectionChanged(null, null);
    }

    public override void SetDefaultButton()
    {
      DefaultButton = m_selectCenterBttn;
    }

    /// <summary>
    /// Tree node that is also its own child store; nodes start expanded and report themselves
    /// expandable only once they have children.
    /// </summary>
    class CustomTreeGridItem : ITreeGridItem, ITreeGridStore<CustomTreeGridItem>
    {
      private string m_name;
      public string Name { get => m_name; set => m_name = value; }

      private string m_caption;
      public string Caption { get => m_caption; set => m_caption = value; }
      protected List<CustomTreeGridItem> m_items = new List<CustomTreeGridItem>();
      private bool m_isExpanded = true;

      public CustomTreeGridItem(string name, string localizedName)
      {
        m_name = name;
        m_caption = localizedName;
      }

      public void AddItem(string name, string localizedName)
      {
        CustomTreeGridItem item = new CustomTreeGridItem(name, localizedName);
        item.Parent = this;
        m_items.Add(item);
      }

      public bool Expanded { get => m_isExpanded; set => m_isExpanded = value; }

      private ITreeGridItem m_parent;

      public ITreeGridItem Parent { get => m_parent; set => m_parent = value; }

      public bool Expandable => m_items.Count > 0;

      public int Count => m_items.Count;

      /// <summary>
      /// Out-of-range reads give null and out-of-range writes are ignored, so loops bounded by
      /// Count see no exception.
      /// </summary>
      public CustomTreeGridItem this[int index]
      {
        get
        {
          if (index < m_items.Count && index > -1)
            return m_items[index];
          return null;
        }
        set
        {
          if (index < m_items.Count && index > -1)
            m_items[index] = value;
        }
      }
    }

    /// <summary>
    /// Upper and sole centres become roots; every other centre is nested under its chain of
    /// masters, so the upper centre must be added first because the duplicate check here starts at
    /// m_dataStore[0].
    /// </summary>
    protected override void FillForm()
    {
      GradeCenter upperCenter = m_processor.UpperCenter;
      m_dataStore.Add(new CustomTreeGridItem(upperCenter.Name, upperCenter.LocalizedName));
      m_assignedCurves[upperCenter.Name] = m_processor.GetCurvesForCenter(upperCenter.Name);
      GradeCenter soleCenter = m_processor.SoleCenter;
      if (soleCenter != null)
      {
        m_dataStore.Add(new CustomTreeGridItem(soleCenter.Name, soleCenter.LocalizedName));
        m_assignedCurves[soleCenter.Name] = m_processor.GetCurvesForCenter(soleCenter.Name);
      }

      foreach (GradeCenter center in m_processor.Centers)
      {
        if (center.Name == GradeCenter.UpperCenterName
          || center.Name == GradeCenter.SoleCenterName)
          continue;
        m_assignedCurves[center.Name] = m_processor.GetCurvesForCenter(center.Name);

        CustomTreeGridItem item;
        // Centres already placed as an intermediate master of an earlier centre skip tree
        // insertion, though their curves were still recorded above.
        if (FindTreeItem(center.Name, m_dataStore[0] as CustomTreeGridItem, out item))
          continue;
        // The stack is consumed top first and each popped name becomes the master of the next; for
        // a stack popping Upper, A, B the calls are AddCenter(A, Upper), AddCenter(B, A) and
        // finally the centre itself under B.
        Stack<string> sortedMasters = center.GetSortedMasters(m_processor);
        if (sortedMasters.Count > 1)
        {
          string popped = sortedMasters.Pop();
          string secondPopped = sortedMasters.Pop();
          AddCenter(secondPopped, popped);

          while (sortedMasters.Count > 0)
          {
            popped = secondPopped;
            secondPopped = sortedMasters.Pop();
            AddCenter(secondPopped, popped);
          }
          AddCenter(center.LocalizedName, secondPopped);

        }
        else
          AddCenter(center.LocalizedName, sortedMasters.Pop());
      }
    }

    /// <summary>
    /// Adds centerName under masterName unless it already exists anywhere under any root; a
    /// missing master only logs an error and the centre is left out of the tree.
    /// </summary>
    private void AddCenter(string centerName, string masterName)
    {
      CustomTreeGridItem item;
      if (FindInRoots(centerName, out item))
        return;
      if (FindInRoots(masterName, out CustomTreeGridItem masterItem))
      {
        // The new node uses the given name as both its key and its caption.
        masterItem.AddItem(centerName, centerName);
      }
      else
        Logger.Error("Master center node not found");
    }

    /// <summary>
    /// Roots are searched in store order and the first match wins, so a name under the upper centre
    /// shadows the same name under the sole centre.
    /// </summary>
    private bool FindInRoots(string key, out CustomTreeGridItem foundItem)
    {
      foreach (ITreeGridItem root in m_dataStore)
      {
        if (root is CustomTreeGridItem rootItem && FindTreeItem(key, rootItem, out foundItem))
          return true;
      }
      foundItem = null;
      return false;
    }

    /// <summary>
    /// Breadth-first search on Name, not Caption: the start node is tested first, then its children
    /// level by level, so the shallowest match is returned.
    /// </summary>
    private bool FindTreeItem(string key, CustomTreeGridItem treeItem, out CustomTreeGridItem foundItem)
    {
      Queue<CustomTreeGridItem> queueItems = new Queue<CustomTreeGridItem>();
      if (treeItem.Name == key)
      {
        foundItem = treeItem;
        return true;
      }
      queueItems.Enqueue(treeItem);

      while (queueItems.Count > 0)
      {
        CustomTreeGridItem currItem = queueItems.Dequeue();
        for(int i = 0; i < currItem.Count; i++)
        {
          CustomTreeGridItem item = currItem[i];
          if(item.Name == key)
          {
            foundItem = item;
            return true;
          }
          queueItems.Enqueue(item);
        }
      }
      foundItem = null;
      return false;
    }

    protected void LocalizeForm()
    {
      Title = I18n.Tr("Manage grade centers");
      m_gradeCentersBox.Text = I18n.Tr("Grade centers");
      m_curvesBox.Text = I18n.Tr("Curves");
    }

    protected override void MapEvents()
    {
      m_gcTreeView.MouseUp += OnTreeNodeSelectionChanged;
      // Only Up, Down and Left keys refresh the selection, so other navigation keys leave the
      // previous list and highlight in place.
      m_gcTreeView.KeyUp += (s, e)
        => { if (e.Key == Keys.Up || e.Key == Keys.Down || e.Key == Keys.Left) OnTreeNodeSelectionChanged(s, e); };
      m_curvesListBox.MouseUp += OnCurveListSelectionChanged;
      m_curvesListBox.KeyUp += (s, e) 
        => { if (e.Key == Keys.Up || e.Key == Keys.Down || e.Key == Keys.Left) OnCurveListSelectionChanged(s, e); };
      m_selectCenterBttn.Click += OnSelectCenterBttnClicked;
      m_selectCurveBttn.Click += OnSelectCurveBttnClicked;
    }

    private void OnTreeNodeSelectionChanged(object sender, EventArgs e)
    {
      // With nothing selected, the list and conduit keep their previous content.
      if (m_gcTreeView.SelectedRow < 0)
        return;
      // The list is cleared before the item check, so a row that isn't a tree item leaves the list
      // empty while the conduit keeps its old state.
      m_curvesListBox.Items.Clear();
      string name;

      //Process the Tree View selection
      CustomTreeGridItem item = m_gcTreeView.SelectedItem as CustomTreeGridItem;
      if (item == null)
        return;
      name = item.Name;

      List<BaseCurveNode> curvesForCenter = m_assignedCurves[name];
      foreach (BaseCurveNode curveNode in curvesForCenter)
      {
        string nodeName = Utility.GenerateNodeName(Utility.FindObject(m_doc, curveNode.RhinoId), curveNode);
        m_curvesListBox.Items.Add(new CurveListItem(nodeName, curveNode));
      }

      // A centre pick shows the centre plus all its curves; the same list instance from the map
      // goes to the conduit.
      m_conduit.GradeCenter = m_processor.GetCenter(name);
      m_conduit.BaseCurves = curvesForCenter;
      m_doc.Views.Redraw();
    }

    private void OnCurveListSelectionChanged(object sender, EventArgs e)
    {
      if (m_curvesListBox.SelectedIndex < 0)
        return;
      CurveListItem item = m_curvesListBox.SelectedValue as CurveListItem;
      if (item != null)
      {
        // A curve pick narrows the conduit to that one curve and clears the centre, which is how
        // the Select buttons tell a curve pick from a centre pick.
        m_conduit.BaseCurves = new List<BaseCurveNode>
        {
          item.CurveNode
        };
        m_conduit.GradeCenter = null;
      }
      m_doc.Views.Redraw();
    }

    private void OnSelectCenterBttnClicked(object sender, EventArgs e)
    {
      // The result is Ok on every path, including the early closes that select nothing.
      DialogResult = DialogResult.Ok;
      GradeCenter center = m_conduit.GradeCenter;

      // A null centre means a curve was picked last, so the anchor centre of the first shown curve
      // is used; with no curve or no anchor the dialog closes without selecting anything.
      if(center == null)
      {
        if (m_conduit.BaseCurves.Count == 0)
        {
          Close();
          return;
        }
        center = m_conduit.BaseCurves[0].GetAnchorCenter(m_processor);
        if(center == null)
        {
          Close();
          return;
        }
      }
      m_doc.Objects.Select(center.PointId);
      Close();
    }

    private void OnSelectCurveBttnClicked(object sender, EventArgs e)
    {
      DialogResult = DialogResult.Ok;

      // Selects every curve the conduit shows: all curves of the picked centre, or just the one
      // picked curve.
      foreach (BaseCurveNode curve in m_conduit.BaseCurves)
        m_doc.Objects.Select(curve.Id);
      Close();
    }

    private void InitializeComponents()
    {
      ID = "ManageGradeCentersDialog";
      MinimumSize = new Eto.Drawing.Size(400, 300);
      Padding = 10;
      Resizable = true;

      m_gradeCentersBox = new GroupBox
      {
        Text = I18n.Tr("Grade centers")
      };
      // The tree has the fixed width CentersTreeWidth and its cell isn't scaled below, so extra
      // width from resizing goes to the curves list.
      m_gcTreeView = new TreeGridView
      {
        ID = "m_gcTreeView",
        Width = CentersTreeWidth
      };
      m_gradeCentersBox.Content = m_gcTreeView;

      m_curvesBox = new GroupBox
      {
        Text = I18n.Tr("Curves")
      };
      m_curvesListBox = new ListBox
      {
        ID = "m_curvesListBox"
      };
      m_curvesBox.Content = m_curvesListBox;

      m_selectCenterBttn = new Button
      {
        ID = "m_selectCenterBttn",
        Text = I18n.Tr("Select center")
      };
      m_selectCurveBttn = new Button()
      {
        Text = I18n.Tr("Select curve")
      };
      TableLayout tableLayout = new TableLayout();
      tableLayout.Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);

      tableLayout.Rows.Add(new TableRow(
        TableLayout.Horizontal(
          EtoUtils.ControlSpacing,
          new TableCell(m_gradeCentersBox, false),
          new TableCell(m_curvesBox, true))
        )
      {
        // Only the first row grows vertically; the button row keeps its natural height.
        ScaleHeight = true
      });

      // The leading null cell is an empty scaling spacer that pushes both buttons to the right
      // edge.
      tableLayout.Rows.Add(new TableRow(
        TableLayout.Horizontal
        (
          EtoUtils.ControlSpacing,
          null,
          m_selectCenterBttn,
          m_selectCurveBttn)
        )
      {
        ScaleHeight = false
      });

      Content = tableLayout;
    }
  }
}
