/*
 * Provides a dockable panel that lists chain nodes in the active document whose creation failed,
 * together with invalid chain-curve nodes. UpdateNodeList collects these nodes into m_brokenNodes,
 * and FillForm writes one grid row per entry in the same order. Because of that ordering, a grid
 * row index is used directly as an index into the list. The panel feeds the selected node and its
 * ancestors to a BrokenChainConduit for highlighting. Double-clicking a chain curve isolates its
 * parts, runs the generic edit command on it and then restores part visibility. Refreshes come
 * from buttons, document events, the conduit and the node-edit command while the panel is open.
 */
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

using IxdeTo;
using Parts = IxdeTo.Parts;
using Command = Rhino.Commands.Command;

namespace FenreRio.UX
{
  [System.Runtime.InteropServices.Guid("676de79d-882f-4dd7-919a-adbbd7e93293")]
  public class ChainAnalysisPanel : UserControl
  {
    /// <summary>
    /// Set on the first Show and cleared on Closed. It keeps repeated Show events from
    /// re-subscribing OnRefresh or rebuilding the list.
    /// </summary>
    private bool m_wasAlreadyOpen = false; 
    RhinoDoc m_doc;
    BrokenChainConduit m_conduit;
    /// <summary>
    /// Raised while FillForm rebuilds the grid, so that selection and click events fired by the
    /// rebuild, and nested refreshes, are ignored.
    /// </summary>
    private bool m_inhibitEvents;
    /// <summary>
    /// Index i here corresponds to grid row i. Any change to this list must be followed by FillForm
    /// before the selection is used again.
    /// </summary>
    private List<DependantNode> m_brokenNodes = new List<DependantNode>();
    /// <summary>
    /// Column positions start at -1 and are assigned once, when InitDataGridView adds the columns.
    /// AddRow depends on them being set.
    /// </summary>
    private int m_chainNameColumnIdx = -1;
    private int m_chainErrorColumnIdx = -1;
    private int m_chainPartColumnIdx = -1;


    /// <summary>
    /// Panel's ID.
    /// </summary>
    public static readonly Guid ID = new Guid("676de79d-882f-4dd7-919a-adbbd7e93293");

    /// <summary>
    /// Holds the most recently constructed panel, which lets the static OnEndCommand reach it.
    /// </summary>
    private static ChainAnalysisPanel s_instance = null;
    public delegate void RefreshPanelDelegate(object sender, EventArgs e);

    /// <summary>
    /// Constructor.
    /// </summary>
    public ChainAnalysisPanel()
    {
      s_instance = this;
      m_doc = RhinoDoc.ActiveDoc;
      InitializeComponent();
      Size = new Size(180, 200);
      MinimumSize = Size;
      LocalizeForm();
      // The conduit is created for the document that is active when the panel is built, and stays
      // disabled until the panel is shown.
      m_conduit = new BrokenChainConduit(m_doc);
      m_chainGridView.MultiSelect = false;
      Utility.ForwardRhinoShortcuts(this);
      m_chainGridView.MouseClick += OnGridMouseClick;
      m_chainGridView.SelectionChanged += OnSelectedIndexChanged;

      m_chainGridView.CellDoubleClick += OnListDoubleClick;
      m_isolateBtn.Click += OnIsolateClicked;

      m_refreshBtn.Click += OnRefresh;
      // Subscribe to Rhino events
      Panels.Show += OnPanelShow;
      // The document open and new events, together with the conduit's callback, all route to
      // OnRefresh, which re-reads the active document.
      Panels.Closed += OnPanelClosed;
      RhinoDoc.EndOpenDocument += OnRefresh;
      RhinoDoc.NewDocument += OnRefresh;
      m_conduit.RefreshPanel += OnRefresh;
    }

    private void InitDataGridView()
    {
      // Only initialize the columns once.
      if (m_chainGridView.ColumnCount == 0)
      {
        // Three columns are used: name, part list and error text. None of them is editable or
        // sortable, and the error column wraps its text.
        var nameColumn = new DataGridViewTextBoxColumn
        {
          Name = "Name",
          HeaderText = I18n.Tr("Name"),
          ReadOnly = true,
          AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells,
          SortMode = DataGridViewColumnSortMode.NotSortable
        };
        var partCol = new DataGridViewTextBoxColumn
        {
          Name = "Part",
          HeaderText = I18n.Tr("Part"),
          ReadOnly = true,
          AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill,
          SortMode = DataGridViewColumnSortMode.NotSortable
        };

        var errorColumn = new DataGridViewTextBoxColumn
        {
          Name = "Error",
          HeaderText = I18n.Tr("Error detected"),
          ReadOnly = true,
          AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
          SortMode = DataGridViewColumnSortMode.NotSortable
        };
        errorColumn.DefaultCellStyle.WrapMode = DataGridViewTriState.True;

        m_chainNameColumnIdx = m_chainGridView.Columns.Add(nameColumn);
        m_chainPartColumnIdx = m_chainGridView.Columns.Add(partCol);
        m_chainErrorColumnIdx = m_chainGridView.Columns.Add(errorColumn);
      }
    }

    protected void FillForm()
    {
      // Raised for the whole rebuild and lowered on both exit paths, including the early return
      // when there is no document.
      m_inhibitEvents = true;
      if (m_chainGridView.ColumnCount == 0)
      {
        InitDataGridView();
      }

      m_chainGridView.Rows.Clear();
      if (m_doc == null)
      {
        m_inhibitEvents = false;
        return;
      }
      foreach (DependantNode node in m_brokenNodes)
      {
        string chainName = node.NodeName;
        if (!node.IsVisible)
        {
          chainName = $"{chainName} [{I18n.Tr("Hidden")}]";
        }

        // A chain curve's creation errors are joined with " -- ". For example, two errors A and B
        // produce "descA -- descB". A curve with no errors gives an empty string.
        string errorDescription = "";
        if (node is ChainCurveNode chainCurve)
        {
          foreach (var kvp in chainCurve.GetCreationErrors())
          {
            if (errorDescription != "")
              errorDescription += " -- ";
            errorDescription += ChainErrorReporter.GetErrorDescription(kvp.Key);
          }
        }
        else
        {
          // Entries that are not ChainCurveNode come from the invalid chain-curve semantic query
          // in UpdateNodeList, and all of them get this fixed message.
          errorDescription = I18n.Tr("This entity was added to fix imported entities which did not intersect correctly. This should be removed.");
        }
        
        AddRow(chainName, node.GetPartNames(), errorDescription);
      }
      // Selection is cleared after the rebuild so that no node stays highlighted from a stale row
      // index.
      m_chainGridView.ClearSelection();
      m_chainGridView.CurrentCell = null;
      m_inhibitEvents = false;
    }

    private void AddRow(string name, string[] partNames, string errorDescription)
    {
      var rowObj = new DataGridViewRow();
      rowObj.CreateCells(m_chainGridView);
      rowObj.Cells[m_chainNameColumnIdx] = new DataGridViewTextBoxCell { Value = name };
      // Part names are joined with "; ". An empty array produces an empty cell.
      rowObj.Cells[m_chainPartColumnIdx] = new DataGridViewTextBoxCell { Value = String.Join("; ", partNames) };
      rowObj.Cells[m_chainErrorColumnIdx] = new DataGridViewTextBoxCell { Value = errorDescription };
      m_chainGridView.Rows.Add(rowObj);
    }

    private void UpdateNodeList()
    {
      // The list is emptied first, so a null document leaves an empty list and FillForm shows no
      // rows.
      m_brokenNodes.Clear();
      if (m_doc == null)
        return;
      var chains = NodeRegistry.GetAllActive<ChainCurveNode>(m_doc);
      foreach (var node in chains)
      {
        var chainCurveNode = node as ChainCurveNode;
        // Only active chain curve nodes with creation errors are added. The invalid chain-curve
        // nodes are appended after them, which fixes the row order.
        if (chainCurveNode.HasCreationErrors)
        {
          m_brokenNodes.Add(chainCurveNode);
        }
      }

      var chainCurveSetNodes =
        NodeRegistry.GetAllBySemantic(m_doc, NodeSemantic.ChainCurve, NodeSemantic.Invalid);
      foreach (var chainCurveSetNode in chainCurveSetNodes)
      {
        m_brokenNodes.Add(chainCurveSetNode as DependantNode);
      }
    }

    /// <summary>
    /// The refresh rebuilds the list and the grid, then re-evaluates chain-too-small nodes at their
    /// recorded size, and finally resyncs the conduit.
    /// </summary>
    private void OnRefresh(object sender, EventArgs e)
    {
      if (m_inhibitEvents)
        return;
      m_doc = RhinoDoc.ActiveDoc;
      UpdateNodeList();
      FillForm();

      foreach (var node in m_brokenNodes)
      {
        if (node is ChainCurveNode chainCurveNode)
        {
          foreach (var kvp in chainCurveNode.GetCreationErrors())
          {
            // A ChainTooSmall error with a non-empty Size value is re-evaluated with that size.
            // Any other error type, or an empty size, is skipped.
            if (kvp.Key == ChainErrorReporter.ErrorType.ChainTooSmall)
            {
              if (!string.IsNullOrEmpty(kvp.Value.Size))
              {
                chainCurveNode.EvaluateNode(kvp.Value.Size);
              }
            }
          }
        }
      }
      if (m_doc != null)
      {
        // Because FillForm clears CurrentCell, this normally yields -1, which leaves no node
        // highlighted.
        int selectionIndex = (m_chainGridView.CurrentCell == null) ? -1 : m_chainGridView.CurrentCell.RowIndex;
        m_conduit.CurrentDependant = (selectionIndex < 0) ? null : m_brokenNodes[selectionIndex];
        m_conduit.ParentNodes.Clear();
        m_doc.Views.Redraw();
      }
    }

    /// <summary>
    /// The handler ignores other panels' events. It turns off highlighting and stops listening to
    /// node-edit refreshes until the panel is shown again.
    /// </summary>
    void OnPanelClosed(object sender, PanelEventArgs e)
    {
      if (e.PanelId != ID)
        return;
      m_conduit.Enabled = false;
      m_conduit.CurrentDependant = null;
      m_conduit.ParentNodes.Clear();
      m_wasAlreadyOpen = false;
      NodeEditCommand.RefreshChainAnalysisPanel -= OnRefresh;
      if (m_doc != null)
        m_doc.Views.Redraw();
    }

    /// <summary>
    /// The document is recorded even for hide events and repeat shows. The remaining setup runs
    /// only on the first show after a close.
    /// </summary>
    void OnPanelShow(object sender, ShowPanelEventArgs e)
    {
      if (e.Document == null)
        return;
      if (e.PanelId != ID) 
        return;
      m_doc = e.Document;
      if (!e.Show)
        return;
      if (m_wasAlreadyOpen)
        return;
      m_conduit.Enabled = true;
      UpdateNodeList();
      FillForm();
      m_wasAlreadyOpen = true;
      NodeEditCommand.RefreshChainAnalysisPanel += OnRefresh;
      int selectionIndex = (m_chainGridView.CurrentCell == null) ? -1 : m_chainGridView.CurrentCell.RowIndex;
      m_conduit.CurrentDependant = (selectionIndex < 0) ? null : m_brokenNodes[selectionIndex];
      m_conduit.ParentNodes.Clear();
      m_doc.Views.Redraw();
    }

    void OnOkClicked(object sender, EventArgs e)
    {
      Panels.ClosePanel(ID);
    }

    /// <summary>
    /// Double-click is ignored while any command runs, because editing starts its own command.
    /// </summary>
    void OnListDoubleClick(object sender, EventArgs e)
    {
      if (m_inhibitEvents)
        return;
      if (m_chainGridView.CurrentCell == null)
        return;
      int selectionIndex = m_chainGridView.CurrentCell.RowIndex;
      if (selectionIndex >= 0)
      {
        if (Command.InCommand())
          return;
        // The view zooms to the curve's bounding box only when ZoomOnMaster is 1 and a cached
        // curve exists.
        if (NodeSettings.ZoomOnMaster == 1)
        {
          var bBox = m_brokenNodes[selectionIndex].GetCachedCurve("")?.GetBoundingBox(false);
          if (bBox != null)
            RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.ZoomBoundingBox((Rhino.Geometry.BoundingBox)bBox);
        }
        // A chain curve is edited directly. Any other broken node instead has its ancestors
        // highlighted in red by the conduit.
        if (m_brokenNodes[selectionIndex] is ChainCurveNode node)
        {
          RhinoApp.WriteLine("Edit "+node.NodeName);
          EditNode(node);
          return;
        }
        var parents = m_brokenNodes[selectionIndex].GatherAncestors();
        m_conduit.ParentNodes = parents;
        RhinoDoc.ActiveDoc.Views.Redraw();
      }
    }

    void OnIsolateClicked(object sender, EventArgs e)
    {
      if (m_inhibitEvents)
        return;
      if (m_chainGridView.CurrentCell == null)
        return;
      
      int selectionIndex = m_chainGridView.CurrentCell.RowIndex;
      if (selectionIndex >= 0)
      {
        DependantNode node = m_brokenNodes[selectionIndex];

        // Every object except the selected node's object is hidden. That object is then shown,
        // even if it was hidden before.
        foreach (var obj in m_doc.Objects)
        {
          if (obj.Id == node.RhinoId)
            continue;
          m_doc.Objects.Hide(obj, false);
        }

        m_doc.Objects.Show(node.RhinoId, true);
        m_doc.Views.Redraw();
      }
    }

    void OnSelectedIndexChanged(object sender, EventArgs e)
    {
      if (m_inhibitEvents)
        return;
      if (m_chainGridView.SelectedCells.Count == 0)
        return;
      // The first selected cell's row decides the highlighted node, which is safe to use because
      // MultiSelect is off.
      int selectionIndex = m_chainGridView.SelectedCells[0].RowIndex;
      m_conduit.CurrentDependant = (selectionIndex < 0) ? null : m_brokenNodes[selectionIndex];
      m_conduit.ParentNodes.Clear();
      m_doc.Views.Redraw();
    }

    /// <summary>
    /// A click on empty grid space clears the highlight without changing the list.
    /// </summary>
    private void OnGridMouseClick(object sender, MouseEventArgs e)
    {
      if (m_inhibitEvents)
        return;
      DataGridView.HitTestInfo hit = m_chainGridView.HitTest(e.X, e.Y);
      if (hit.Type == DataGridViewHitTestType.None)
      {
        m_conduit.CurrentDependant = null;
        m_conduit.ParentNodes.Clear();
        m_doc.Views.Redraw();
      }
    }
    protected void LocalizeForm()
    {
      Text = I18n.Tr("Analysis");
    }

    /// <summary>
    /// The edit is wrapped in one undo record. It proceeds in this order: isolate the node's parts,
    /// show and select its object, then run the generic edit command with the conduit disabled so
    /// the highlight does not interfere. Afterwards part activity and master visibility are
    /// restored and the panel refreshes.
    /// </summary>
    private void EditNode(DependantNode node)
    {
      uint undoSerialNumber = m_doc.BeginUndoRecord("Edit chain");
      // Unselect all objects so that only our edit commad can work
      m_doc.Objects.UnselectAll();
      // Master visibility is captured before isolation so that ResetPartVisibility can restore it
      // afterwards.
      bool masterWasVisible = Parts.MasterPart.IsVisible(RhinoDoc.ActiveDoc);

      // Isolate the part or parts.
      List<string> nonIsolatedPartNames= IsolateParts(node.GetPartNames().ToList());

      // Disable adorners
      m_conduit.CurrentDependant = null;
      m_conduit.ParentNodes.Clear();

      // Show the dependant object we will be editing
      m_doc.Objects.Show(node.RhinoId, false);

      // Select the object of interest
      m_doc.Objects.Select(node.RhinoId);

      // Turn off adornment conduits as these may interfere with command
      m_conduit.Enabled=false;

      // The command is run as a script by its English name and acts on the object selected above.
      RhinoApp.RunScript(GenericEditCmd.Instance.EnglishName,false);

      m_conduit.Enabled = true;

      // Cleanup
      // Restore visibility of parts
      ResetPartVisibility(nonIsolatedPartNames, masterWasVisible);

      // The record is closed only when BeginUndoRecord returned a non-zero serial number.
      if (undoSerialNumber > 0)
        m_doc.EndUndoRecord(undoSerialNumber);
      
      // refresh form
      OnRefresh(null, null);
      m_doc.Views.Redraw();
    }

    /// <summary>
    /// The method returns the names of the parts that were active beforehand, then activates
    /// exactly the requested parts. The master part is made visible while parts change and is
    /// hidden again at the end.
    /// </summary>
    private static List<string> IsolateParts(List<string> partNames)
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      Parts.PartManager partManager = Parts.PartManager.AcquireFromDoc(doc);
      if (!Parts.MasterPart.IsVisible(doc))
      {
        Parts.MasterPart.Toggle(doc);
      }

      var nonIsolatedParts = new List<string>();
      // Null entries in the manager are skipped in both this loop and the restore loop.
      foreach (var part in partManager)
      {
        if (part == null)
          continue;
        if (part.IsActive)
        {
          nonIsolatedParts.Add(part.Name);
        }

        if (partNames.Contains(part.Name))
        {
          part.IsActive = true;
        }
        else
        {
          part.IsActive = false;
        }
      }
      // After this line the master part is hidden, whatever its state was before the call.
      if (Parts.MasterPart.IsVisible(doc)) { Parts.MasterPart.Toggle(doc); }
      doc.Views.Redraw();
      return nonIsolatedParts;
    }

    /// <summary>
    /// Toggle is called once without a condition, and a second time when master was not visible
    /// before editing. Between those calls, only the named parts are made active.
    /// </summary>
    private void ResetPartVisibility(List<string> partNames, bool masterWasVisible)
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      Parts.PartManager partManager = Parts.PartManager.AcquireFromDoc(doc);
      Parts.MasterPart.Toggle(doc);

      foreach (var part in partManager)
      {
        if (part == null)
          continue;
        if (partNames.Contains(part.Name))
        {
          part.IsActive = true;
        }
        else
        {
          part.IsActive = false;
        }
      }
      if (!masterWasVisible) { Parts.MasterPart.Toggle(doc); }
      doc.Views.Redraw();
    }

    /// <summary>
    /// When the panel is visible, it refills the grid from the existing list for the given
    /// document, without rebuilding the list.
    /// </summary>
    public static void OnEndCommand(RhinoDoc doc)
    {
      if (s_instance != null && s_instance.Visible)
      {
        s_instance.m_doc = doc;
        s_instance.FillForm();
      }
    }

    #region UserControl overrides

    /// <summary>
    /// Required by designer.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    private Button m_isolateBtn;
    private Button m_refreshBtn;
    private DataGridView m_chainGridView;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      m_isolateBtn = new Button();
      m_refreshBtn = new Button();
      m_chainGridView = new DataGridView();
      ((System.ComponentModel.ISupportInitialize)this.m_chainGridView).BeginInit();
      SuspendLayout();
      // 
      // m_isolateBtn
      // 
      m_isolateBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      m_isolateBtn.Image = global::FenreRio.Icons.ic_isolate_object;
      m_isolateBtn.Location = new Point(148, 234);
      m_isolateBtn.Name = "m_isolateBtn";
      m_isolateBtn.Size = new Size(34, 34);
      m_isolateBtn.TabIndex = 2;
      m_isolateBtn.UseVisualStyleBackColor = true;
      // 
      // m_refreshBtn
      // 
      m_refreshBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      m_refreshBtn.Image = global::FenreRio.Icons.ic_refresh_color_table_24;
      m_refreshBtn.Location = new Point(108, 234);
      m_refreshBtn.Name = "m_refreshBtn";
      m_refreshBtn.Size = new Size(34, 34);
      m_refreshBtn.TabIndex = 3;
      m_refreshBtn.UseVisualStyleBackColor = true;
      // 
      // m_chainGridView
      // 
      m_chainGridView.AllowUserToAddRows = false;
      m_chainGridView.AllowUserToDeleteRows = false;
      m_chainGridView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      m_chainGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
      m_chainGridView.Location = new Point(8, 8);
      m_chainGridView.Name = "m_chainGridView";
      m_chainGridView.ReadOnly = true;
      m_chainGridView.Size = new Size(174, 220);
      m_chainGridView.TabIndex = 4;
      // 
      // ChainAnalysisPanel
      // 
      AutoScaleDimensions = new SizeF(6F, 13F);
      AutoScaleMode = AutoScaleMode.Font;
      Controls.Add(m_chainGridView);
      Controls.Add(m_refreshBtn);
      Controls.Add(m_isolateBtn);
      Name = "ChainAnalysisPanel";
      Size = new Size(190, 277);
      ((System.ComponentModel.ISupportInitialize)this.m_chainGridView).EndInit();
      ResumeLayout(false);
    }

    #endregion

  }
}
