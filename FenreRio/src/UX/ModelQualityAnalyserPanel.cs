/*
 * Builds a Rhino panel that scans the document for model problems and offers fixes, grouped on
 * four tabs: unused lines and grade centers; invalid, too-short and non-planar curves; duplicate
 * geometry; and chain nodes whose creation reported errors. Each tab keeps its findings in a
 * member collection refilled by an Update…DataStore method, and EnableDisableControls derives most
 * button states and every "All good" marker from the sizes of those collections. The constructor
 * builds, lays out and translates the controls and runs a first scan, while event handlers are
 * attached only in PanelShown and removed in PanelHidden or PanelClosing. Selections in the lists
 * feed two display conduits that highlight objects in the viewports, and most fixes run as Rhino
 * commands whose completion callback rescans the current tab.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Eto.Forms;
using Eto.Drawing;
using FenreRio;
using FenreRio.Commands;
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;

namespace FenreRio.UX
{
    /// <summary>
    /// Rhino identifies a panel class by this GUID, so changing it makes Rhino treat the panel as a
    /// different, newly registered panel.
    /// </summary>
    [System.Runtime.InteropServices.Guid("F64ACCC0-C4C9-4D1C-940A-ECBE16D5BBFD")]
    public class ModelQualityAnalyserPanel : Panel, Rhino.UI.IPanel
    {
        /// <summary>
        /// Each value is a distinct bit so the three checkbox choices combine into one int; for
        /// example, ticking "Without dependants" and "Not in parts" gives 1 | 4 = 5, which
        /// UpdateUnusedFlagsSettings stores and FillUnusedTab reads back.
        /// </summary>
        [Flags]
        public enum UnusedFlags
        {
            WithoutDependants = 1,
            OtherCurves = 2,
            NotInParts = 4,
        }

        /// <summary>
        /// Signature matches EventHandler, so BrokenChainConduit can call back into any method with
        /// the usual (sender, args) shape.
        /// </summary>
        public delegate void RefreshPanelDelegate(object sender, EventArgs e);

        #region Preview Conduit
        /// <summary>
        /// Highlights in blue the objects whose ids sit in ObjectIds. The panel fills that set from
        /// list and grid selections and switches Enabled on and off; the conduit holds no other
        /// state.
        /// </summary>
        internal class PreviewConduit : ZalmedexDisplayConduit
        {
            /// <summary>
            /// Ids are looked up on every draw, so an id whose object has since been deleted is
            /// simply skipped rather than drawn.
            /// </summary>
            public HashSet<Guid> ObjectIds = new HashSet<Guid>();

            public PreviewConduit(RhinoDoc doc) : base(doc)
            {
            }

            /// <summary>
            /// Drawing happens in the overlay pass, so the blue highlight appears on top of the
            /// normally drawn objects.
            /// </summary>
            protected override void DrawOverlay(DrawEventArgs e)
            {
                // IsValidDoc is checked before touching m_doc, so the conduit draws nothing in
                // views of other documents.
                if (!IsValidDoc(e))
                    return;

                foreach (Guid id in ObjectIds)
                {
                    RhinoObject rhObject = m_doc.Objects.Find(id);
                    if (rhObject == null)
                        continue;

                    Curve rhCurve;
                    TextEntity rhText;
                    AnnotationBase rhAnno;
                    // TextEntity derives from AnnotationBase in RhinoCommon, so the text case must
                    // stay ahead of the annotation case or text would be drawn through
                    // DrawAnnotation. Geometry that matches none of the three cases, such as
                    // hatches or points, is not drawn.
                    switch (rhObject.Geometry)
                    {
                        case Curve point:
                            rhCurve = point;
                            e.Display.DrawCurve(rhCurve, System.Drawing.Color.Blue, Utility.ScalePixels(4));
                            break;
                        case TextEntity text:
                            rhText = text;
                            e.Display.DrawText(rhText, System.Drawing.Color.Blue);
                            break;
                        case AnnotationBase anno:
                            rhAnno = anno;
                            e.Display.DrawAnnotation(rhAnno, System.Drawing.Color.Blue);
                            break;
                        default:
                            break;
                    }
                }
            }
        }
        #endregion

        #region Chain Conduit
        /// <summary>A display conduit that checks chaings</summary>
        public class BrokenChainConduit : ZalmedexDisplayConduit
        {
            /// <summary>
            /// The chain node currently picked in the chains grid; null means only ParentNodes, if
            /// any, are drawn. Set by the grid selection, tab change and rescan handlers, and
            /// cleared while a node is being edited.
            /// </summary>
            internal DependantNode CurrentDependant = null;
            /// <summary>
            /// Ancestors of a non-chain dependant, drawn in red. Filled by a double-click on such
            /// an entry and cleared on every new selection, tab change or rescan.
            /// </summary>
            internal List<PatternNode> ParentNodes = new List<PatternNode>();

            public BrokenChainConduit(RhinoDoc doc) : base(doc)
            {

            }

            /// <summary>
            /// Drawn before the document's own objects, so the preview-coloured node and the red
            /// ancestors sit beneath the regular geometry; the error markers are added later in
            /// PostDrawObjects.
            /// </summary>
            protected override void PreDrawObjects(DrawEventArgs e)
            {
                if (!IsValidDoc(e))
                    return;

                base.PreDrawObjects(e);
                if (CurrentDependant != null)
                {
                    // Show the node that needs to be changed.
                    RhinoObject rhObject = Utility.FindObject(m_doc, CurrentDependant.RhinoId);
                    // The cached curve is drawn only while the node is visible and its Rhino
                    // object still exists; otherwise the panel is asked to refresh.
                    if (CurrentDependant.IsVisible && rhObject != null)
                    {
                        e.Display.DrawCurve(CurrentDependant.GetCachedCurve(), NodeSettings.PreviewColor,Utility.ScalePixels(4));
                    }
                    else
                    {
                        // Runs on every redraw while the node stays hidden or missing, and does
                        // nothing when no RefreshPanel delegate has been assigned.
                        RefreshPanel?.Invoke(this, null);
                    }
                }
                
                // Show the parent curves that are missing/broken
                foreach (PatternNode parentNode in ParentNodes)
                {
                    // Every listed ancestor is drawn, regardless of whether CurrentDependant is
                    // set.
                    e.Display.DrawCurve(parentNode.GetCachedCurve(), System.Drawing.Color.Red, Utility.ScalePixels(4));
                }
            }

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (!IsValidDoc(e))
                    return;

                base.PostDrawObjects(e);

                // Only ChainCurveNode can draw its creation errors; other dependants and hidden
                // nodes get no error markers.
                if (CurrentDependant is ChainCurveNode && CurrentDependant.IsVisible)
                {
                    ((ChainCurveNode)CurrentDependant).DrawAllErrors(e.Display);
                }
            }

            /// <summary>
            /// Optional callback used by PreDrawObjects when the current node can no longer be
            /// drawn.
            /// </summary>
            public RefreshPanelDelegate RefreshPanel;
        }
        #endregion

        #region Data Store Object
        /// <summary>
        /// A list-box row holding a Rhino object id and its display name. The setters raise
        /// PropertyChanged so bound controls can pick up new values. No Equals override is present,
        /// so the HashSet fields that hold these rows compare them by reference, not by id.
        /// </summary>
        internal class DataStoreObject : INotifyPropertyChanged
        {
            private Guid m_id;
            public Guid RhinoId
            {
                get => m_id;
                set
                {
                    m_id = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("RhinoId"));
                }
            }

            private string m_name;
            public string Name
            {
                get => m_name;
                set
                {
                    m_name = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Name"));
                }
            }

            public DataStoreObject(Guid rhinoId, string name)
            {
                m_id = rhinoId;
                m_name = name;
            }

            /// <summary>
            /// Resolves the node through NodeRegistry on each call instead of caching it, so the
            /// result reflects the registry at call time.
            /// </summary>
            public PatternNode GetPatternNode(RhinoDoc doc)
            {
                return NodeRegistry.Get(doc, RhinoId);
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }
        #endregion

        #region Members
        private RhinoDoc m_doc;
        private PreviewConduit m_previewConduit;
        private BrokenChainConduit m_chainConduit;

        /// <summary>
        /// Cleared and refilled in place by UpdateUnusedLinesDataStore and bound as the
        /// unused-lines list DataStore.
        /// </summary>
        private HashSet<DataStoreObject> m_unusedObjects = new HashSet<DataStoreObject>();
        /// <summary>
        /// Replaced with the processor's list on each scan when the grade table is valid; its count
        /// drives the centers buttons.
        /// </summary>
        private List<GradeCenter> m_unusedCenters = new List<GradeCenter>();
        /// <summary>
        /// Nodes the registry reports as invalid; bound directly to the invalid-nodes list box.
        /// </summary>
        private List<PatternNode> m_invalidNodes = new List<PatternNode>();
        /// <summary>
        /// Too-short curves; no list shows them, only the count in m_degenerateCurvesLbl and the
        /// Select/Delete buttons.
        /// </summary>
        private List<PatternNode> m_degenerateCurveNodes = new List<PatternNode>();
        /// <summary>
        /// Refilled in place by UpdateNonPlanarDataStore; also the source for the non-planar Select
        /// and Delete buttons.
        /// </summary>
        private HashSet<DataStoreObject> m_nonplanarObjects = new HashSet<DataStoreObject>();
        /// <summary>
        /// One inner list per group of geometrically equal nodes; each inner list is one row of the
        /// duplicates grid.
        /// </summary>
        private List<List<PatternNode>> m_duplicateNodes = new List<List<PatternNode>>();
        /// <summary>
        /// Rows of the chains grid. Grid row indexes are used directly as indexes into this list,
        /// so the grid DataStore must be this same list whenever a row index is read.
        /// </summary>
        private List<DependantNode> m_chains = new List<DependantNode>();

        // The handlers
        private EventHandler<EventArgs> m_tabControlSelectedIndexChangedHandler = null;

        /// <summary>
        /// Lambdas are kept in fields so DetachEvents can remove the exact delegate instances added
        /// in MapEvents; writing a new lambda there would not match and would leave the handler
        /// attached.
        /// </summary>
        private EventHandler<EventArgs> m_unusedNoDepCheckedChangedHandler;
        private EventHandler<EventArgs> m_unusedOtherCurvesCheckedChangedHandler;
        private EventHandler<EventArgs> m_unusedNotInPartsCheckedChangedHandler;
        private EventHandler<EventArgs> m_unusedLinesDeleteHandler;
        private EventHandler<EventArgs> m_unusedLinesSelectHandler;
        private EventHandler<EventArgs> m_unusedCentersDeleteHandler;
        private EventHandler<EventArgs> m_unusedCentersSelectHandler;

        private EventHandler<EventArgs> m_invalidNodesDeleteHandler;
        private EventHandler<EventArgs> m_degenerateCurvesDeleteHandler;
        private EventHandler<EventArgs> m_degenerateCurvesSelectHandler;
        private EventHandler<EventArgs> m_nonplanarCurvesSelectHandler;
        private EventHandler<EventArgs> m_nonplanarCurvesDeleteHandler;
        private EventHandler<EventArgs> m_nonplanarCurvesProjectHandler;

        private EventHandler<EventArgs> m_mergeDependantsHandler;
        private EventHandler<EventArgs> m_mergeBaseHandler;


        #endregion

        #region Ui Elements
        /// <summary>
        /// Built from the shared control spacing so every layout in the panel uses the same
        /// horizontal and vertical gap.
        /// </summary>
        private readonly Size DefaultSpacingSize = new Size(IxdeTo.EtoUtils.ControlSpacing, IxdeTo.EtoUtils.ControlSpacing);
        /// <summary>
        /// Width and height, in pixels, of every tick image shown next to an "All good" label.
        /// </summary>
        private const int DefaultOkIconSize = 16;

        // The tab control and pages
        private TabControl m_tabControl;
        private TabPage m_unusedPage;
        private TabPage m_invalidPage;
        private TabPage m_duplicatePage;
        private TabPage m_chainAnalysisPage;

        // Tab 1 - Unused 
        private GroupBox m_unusedLinesBox;
        /// <summary>
        /// Multiple selection lets the preview and "Delete selected" work on several unused lines
        /// at once.
        /// </summary>
        private ZalmedexListBox<DataStoreObject> m_unusedLinesListBox;
        private CheckBox m_noDependantsChk;
        private CheckBox m_otherCurvesChk;
        private CheckBox m_notInPartsChk;
        private ImageView m_unusedLinesOkImg;
        private Label m_unusedLinesOkLbl;
        private Button m_unusedLinesDeleteBtn;
        private Button m_unusedLinesDeleteSelectedtBtn;

        private GroupBox m_unusedCentersBox;
        private ListBox m_unusedCentersListBox;
        private ImageView m_unusedCentersOkImg;
        private Label m_unusedCentersOkLbl;
        private Button m_unusedCentersDeleteBtn;
        private Button m_unusedCentersSelectBtn;

        private Splitter m_unusedSplitter;

        // Tag 2 - Invalid
        private GroupBox m_invalidNodesGroupBox;
        private ListBox m_invalidNodesListBox;
        private ImageView m_invalidNodesOkImg;
        private Label m_invalidNodesOkLbl;
        private Button m_invalidNodesDeleteBtn;

        private GroupBox m_degenerateCurvesBox;
        private ImageView m_degenerateCurvesOkImg;
        private Label m_degenerateCurvesLbl;
        private Button m_degenerateDeleteBtn;
        private Button m_degenearateSelectBtn;

        private GroupBox m_nonplanarCurvesBox;
        private ListBox m_nonplanarCurvesListBox;
        private ImageView m_nonplanarCurvesOkImg;
        private Label m_nonplanarCurvesOkLbl;
        private Button m_nonplanarCurvesProjectBtn;
        private Button m_nonplanarCurvesSelectBtn;
        private Button m_nonplanarCurvesDeleteBtn;

        private Splitter m_invalidSplitter;

        //Tab 3 - Duplicate
        private GroupBox m_duplicatesGroupBox;
        private GridView m_duplicatesGrid;
        private ImageView m_moveDependantsOkImg;
        private Label m_moveDependantsLbl;
        private Button m_mergeAllDependantsBtn;
        private Button m_mergeSelDependantsBtn;
        private CheckBox m_mergeBaseCurvesChk;

        //Tab 4 - Chain Analysis
        private Label m_enableConduit;
        private GridView m_chainsGrid;
        private ImageView m_chainsOkImg;
        private Label m_chainsOkLbl;
        private CustomToggleButton m_enableConduitBtn;
        private Button m_refreshChainsBtn;
        private Button m_isolateBtn;
        private Button m_goToPartBtn;
        private Button m_toggleMaster;

        // Footer
        private Button m_rescanBtn;
        #endregion

        public ModelQualityAnalyserPanel(RhinoDoc doc)
        {
            #region Pages            
            m_unusedPage = new TabPage { ID = "m_unusedPage" };
            m_invalidPage = new TabPage { ID = "m_invalidPage" };
            m_duplicatePage = new TabPage { ID = "m_duplicatePage" };
            m_chainAnalysisPage = new TabPage { ID = "m_chainAnalysisPage" };
            
            // Unused tab
            m_unusedLinesBox = new GroupBox { ID = "m_unusedLinesBox", Text = "Unused lines" };
            // The "Name" argument and the fixed height apply to the list that shows
            // m_unusedObjects.
            m_unusedLinesListBox = new ZalmedexListBox<DataStoreObject>("Name") { ID = "m_unusedLinesListBox", Height = 450, AllowMultipleSelection = true };
            // Checked here only as the default; FillUnusedTab overwrites all three boxes from the
            // stored flags.
            m_noDependantsChk = new CheckBox() { ID = "m_noDependantsChk", Text = "Without dependants", Checked = true };
            m_otherCurvesChk = new CheckBox() { ID = "m_otherCurvesChk", Text = "Other curves" };
            m_notInPartsChk = new CheckBox() { ID = "m_notInPartsChk", Text = "Not in parts" };
            m_unusedLinesOkImg = new ImageView() { ID = "m_unusedLinesOkImg", Visible = false, Image = UXUtils.GetEtoBitmap("img_check_tick", false), Width = DefaultOkIconSize, Height = DefaultOkIconSize };
            m_unusedLinesOkLbl = new Label() { ID = "m_unusedLinesOkLbl", Text = "All good", VerticalAlignment = VerticalAlignment.Center, Visible = false };
            m_unusedLinesDeleteBtn = new Button() { ID = "m_unusedLinesDeleteBtn", Text = "Delete all" };
            m_unusedLinesDeleteSelectedtBtn = new Button() { ID = "m_unusedLinesDeleteSelectedtBtn", Text = "Delete Selected" };

            m_unusedCentersBox = new GroupBox { ID = "m_unusedCentersBox", Text = "Unused centers" };
            m_unusedCentersListBox = new ListBox() { ID = "m_unusedCentersListBox" };
            m_unusedCentersOkImg = new ImageView() { ID = "m_unusedCentersOkImg", Visible = false, Image = UXUtils.GetEtoBitmap("img_check_tick", false), Width = DefaultOkIconSize, Height = DefaultOkIconSize };
            m_unusedCentersOkLbl = new Label() { ID = "m_unusedCentersOkLbl", Text = "All good", VerticalAlignment = VerticalAlignment.Center, Visible = false };
            m_unusedCentersDeleteBtn = new Button() { ID = "m_unusedCentersDeleteBtn", Text = "Delete" };
            m_unusedCentersSelectBtn = new Button() { ID = "m_unusedCentersSelectBtn", Text = "Select" };

            // Vertical orientation stacks the lines box above the centers box; each half keeps at
            // least 150 pixels.
            m_unusedSplitter = new Splitter() { ID = "m_unusedSplitter", Orientation = Orientation.Vertical, Panel1MinimumSize = 150, Panel2MinimumSize = 150};

            // Invalid tab
            m_invalidNodesGroupBox = new GroupBox { ID = "m_invalidNodesGroupBox", Text = "Invalid nodes" };
            m_invalidNodesListBox = new ListBox() { ID = "m_invalidNodesListBox", Height = 450 };
            m_invalidNodesOkImg = new ImageView() { ID = "m_invalidNodesOkImg", Visible = false, Image = UXUtils.GetEtoBitmap("img_check_tick", false), Width = DefaultOkIconSize, Height = DefaultOkIconSize };
            m_invalidNodesOkLbl = new Label() { ID = "m_invalidNodesOkLbl", Text = "All good", VerticalAlignment = VerticalAlignment.Center, Visible = false };
            m_invalidNodesDeleteBtn = new Button() { ID = "m_invalidNodesDeleteBtn", Text = "Delete" };

            m_degenerateCurvesBox = new GroupBox { ID = "m_degenerateCurvesBox", Text = "Degenerate curves" };
            m_degenerateCurvesOkImg = new ImageView() { ID = "m_degenerateCurvesOkImg", Visible = false, Image = UXUtils.GetEtoBitmap("img_check_tick", false), Width = DefaultOkIconSize, Height = DefaultOkIconSize };
            // This label doubles as the status text: EnableDisableControls replaces it with "All
            // good" or with a count of short curves.
            m_degenerateCurvesLbl = new Label() { ID = "m_degenerateCurvesLbl", Text = "curves too short detected", VerticalAlignment = VerticalAlignment.Center };
            m_degenerateDeleteBtn = new Button() { ID = "m_degenerateDeleteBtn", Text = "Delete" };
            m_degenearateSelectBtn = new Button() { ID = "m_degenearateSelectBtn", Text = "Select" };

            m_nonplanarCurvesBox = new GroupBox { ID = "m_nonplanarCurvesBox", Text = "Non planar curves" };
            m_nonplanarCurvesListBox = new ListBox() { ID = "m_nonplanarCurvesListBox" };
            m_nonplanarCurvesOkImg = new ImageView() { ID = "m_nonplanarCurvesOkImg", Visible = false, Image = UXUtils.GetEtoBitmap("img_check_tick", false), Width = DefaultOkIconSize, Height = DefaultOkIconSize };
            m_nonplanarCurvesOkLbl = new Label() { ID = "m_nonplanarCurvesOkLbl", Text = "All good", VerticalAlignment = VerticalAlignment.Center, Visible = false };
            m_nonplanarCurvesProjectBtn = new Button() { ID = "m_nonplanarCurvesProjectBtn", Text = "Project" };
            m_nonplanarCurvesSelectBtn = new Button() { ID = "m_nonplanarCurvesSelectBtn", Text = "Select" };
            m_nonplanarCurvesDeleteBtn = new Button() { ID = "m_nonplanarCurvesDeleteBtn", Text = "Delete" };

            m_invalidSplitter = new Splitter() { ID = "m_invalidSplitter", Orientation = Orientation.Vertical, Panel1MinimumSize = 150, Panel2MinimumSize = 150 };

            // Duplicate tab
            m_duplicatesGroupBox = new GroupBox { ID = "m_duplicatesGroupBox", Text = "Duplicate curves" };
            // Each row is one duplicate group; the two columns below render the same group through
            // one helper.
            m_duplicatesGrid = new GridView<List<DependantNode>>() { ID = "m_duplicatesGrid", AllowMultipleSelection = true, GridLines = GridLines.Both, Border = BorderType.Line };
            m_duplicatesGrid.Columns.Add(new GridColumn()
            {
                HeaderText = "Duplicate nodes",
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Delegate<List<PatternNode>, string>((l) =>
                    {
                        string names;
                        string ids;
                        // Both columns call BuildDuplicateNodesStrings on the row's group and keep
                        // one of its two outputs: names here, ids in the "Merge result" column.
                        Utility.BuildDuplicateNodesStrings(l, out names, out ids);
                        return names;
                    })
                }
            });
            m_duplicatesGrid.Columns.Add(new GridColumn()
            {
                HeaderText = "Merge result",
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Delegate<List<PatternNode>, string>((l) =>
                    {
                        string names;
                        string ids;
                        Utility.BuildDuplicateNodesStrings(l, out names, out ids);
                        return ids;
                    })
                }
            });
            m_moveDependantsOkImg = new ImageView() { ID = "m_moveDependantsOkImg", Visible = false, Image = UXUtils.GetEtoBitmap("img_check_tick", false), Width = DefaultOkIconSize, Height = DefaultOkIconSize };
            // EnableDisableControls overwrites this text with "All good" or an empty string
            // depending on whether duplicates were found.
            m_moveDependantsLbl = new Label() { ID = "m_moveDependantsLbl", Text = "Move dependants to indicated curves and delete others", VerticalAlignment = VerticalAlignment.Center };
            // Both merge buttons share a fixed width of 95 so they line up in the footer row.
            m_mergeAllDependantsBtn = new Button() { ID = "m_mergeDependantsBtn", Text = "Merge all", Width = 95 };
            m_mergeSelDependantsBtn = new Button() { ID = "m_mergeSelDependantsBtn", Text = "Merge selected", Width = 95 };
            // Its caption is set only in LocalizeForm; when ticked, base curve groups join the
            // duplicate list and the merge command is told to merge them.
            m_mergeBaseCurvesChk = new CheckBox();

            // Chain analysis tab
            m_enableConduit = new Label { Text = I18n.Tr("Enable conduit") };
            // Single selection: the conduit, isolate and go-to-part actions all work on one chain
            // at a time.
            m_chainsGrid = new GridView() { ID = "m_chainsGrid", AllowMultipleSelection = false };
            m_chainsGrid.Columns.Add(new GridColumn()
            {
                HeaderText = "Name",
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Delegate<DependantNode, string>(dep => dep.NodeName + (dep.IsVisible ? "" : " [" + I18n.Tr("Hidden") + "]"))
                }
            });
            m_chainsGrid.Columns.Add(new GridColumn()
            {
                HeaderText = "Parts",
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Delegate<DependantNode, string>(dep => string.Join("; ", dep.GetPartNames()))
                }
            });
            m_chainsGrid.Columns.Add(new GridColumn()
            {
                HeaderText = "Error detected",
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Delegate<DependantNode, string>(dep =>
                    {
                        // Builds one line from the node's creation errors, using
                        // ChainErrorReporter to turn each error key into a description.
                        string errors = "";
                        if (dep is ChainCurveNode)
                        {
                            ChainCurveNode chainNode = dep as ChainCurveNode;
                            foreach (var kvp in chainNode.GetCreationErrors())
                            {
                                // The separator goes only between entries; two errors A and B give
                                // "A -- B", and a chain node with no errors gives an empty cell.
                                if (errors != "")
                                {
                                    errors += " -- ";
                                }
                                errors += ChainErrorReporter.GetErrorDescription(kvp.Key);
                            }
                        }
                        else
                        {
                            // Any dependant that is not a ChainCurveNode reaches this list only as
                            // a temporary or invalid node, and gets this fixed explanation.
                            errors = I18n.Tr("This entity was added to fix imported entities which did not intersect correctly. This should be removed.");
                        }

                        return errors;
                    })
                }
            });
            m_chainsOkImg = new ImageView() { ID = "m_chainsOkImg", Visible = false, Image = UXUtils.GetEtoBitmap("img_check_tick", false), Width = DefaultOkIconSize, Height = DefaultOkIconSize };
            m_chainsOkLbl = new Label() { ID = "m_chainsOkLbl", Text = "All good", VerticalAlignment = VerticalAlignment.Center, Visible = false };

            // The toggle starts unchecked, so the chain conduit stays off until the user turns it
            // on, even when a row is selected.
            m_enableConduitBtn = new CustomToggleButton(false, SystemColors.Highlight, SystemColors.ControlBackground,
                                                    UXUtils.GetEtoBitmap("ic_pannel_show", false),
                                                    UXUtils.GetEtoBitmap("ic_pannel_hide", false))
            { Width = EtoUtils.SquareBtnSide, Height = EtoUtils.SquareBtnSide };
            m_refreshChainsBtn = new Button { ID = "m_refreshChainsBtn", Image = UXUtils.GetEtoBitmap("ic_refresh_color_table_24", false), ImagePosition = ButtonImagePosition.Overlay, Width = EtoUtils.SquareBtnSide, Height = EtoUtils.SquareBtnSide };
            m_isolateBtn = new Button { ID = "m_isolateBtn", Image = UXUtils.GetEtoBitmap("ic_isolate_object", false), ImagePosition = ButtonImagePosition.Overlay, Width = EtoUtils.SquareBtnSide, Height = EtoUtils.SquareBtnSide };
            m_goToPartBtn = new Button { ID = "m_goToPartBtn", Image = UXUtils.GetEtoBitmap("ic_gotopart_24", false), Height = EtoUtils.SquareBtnSide, Width = EtoUtils.SquareBtnSide };
            m_toggleMaster = new Button { ID = "m_toggleMaster", Image = UXUtils.GetEtoBitmap("ic_master_show_24", false), Width = EtoUtils.SquareBtnSide, Height = EtoUtils.SquareBtnSide };

            // Footer
            m_rescanBtn = new Button() { ID = "m_rescanBtn", Text = "Check again" };
            #endregion

            // The document must be stored before the conduits and the first scan, since every
            // Update…DataStore method reads m_doc.
            m_doc = doc;
            m_chainConduit = new BrokenChainConduit(doc);
            m_previewConduit = new PreviewConduit(doc);

            // InitializeComponent builds the tab pages and layouts, so it has to run before
            // LocalizeForm sets their texts.
            InitializeComponent();

            LocalizeForm();
            // With no document no scan runs and every collection stays empty.
            if (m_doc != null)
                FillForm();

            // Runs after the scan so buttons and "All good" markers match the counts just found;
            // without a document every section shows "All good".
            EnableDisableControls();

            Utility.ForwardRhinoShortcuts(this);
        }

        /// <summary>
        /// Scans all four tabs in turn; the duplicates scan returns early unless its page is
        /// selected, and is then done when that page is first shown.
        /// </summary>
        protected void FillForm()
        {
            FillUnusedTab();
            FillInvalidTab();
            FillDuplicateTab();
            FillChainAnalysisTab();
        }

        /// <summary>
        /// Replaces the English texts given at construction with translations;
        /// EnableDisableControls may later overwrite some of the status labels.
        /// </summary>
        protected void LocalizeForm()
        {
            m_rescanBtn.Text = I18n.Tr("Check again");

            m_unusedPage.Text = I18n.Tr("Unused entities");

            m_unusedLinesBox.Text = I18n.Tr("Unused lines");
            m_unusedLinesDeleteBtn.Text = I18n.Tr("Delete all");
            m_unusedLinesDeleteSelectedtBtn.Text = I18n.Tr("Delete selected");
            m_unusedLinesOkLbl.Text = I18n.Tr("All good");

            m_unusedCentersBox.Text = I18n.Tr("Unused centers");
            m_unusedCentersOkLbl.Text = I18n.Tr("All good");
            m_unusedCentersDeleteBtn.Text = I18n.Tr("Delete");
            m_unusedCentersSelectBtn.Text = I18n.Tr("Select");

            m_invalidPage.Text = I18n.Tr("Invalid entities");

            m_invalidNodesGroupBox.Text = I18n.Tr("Invalid nodes");
            m_invalidNodesDeleteBtn.Text = I18n.Tr("Delete");

            m_degenerateCurvesBox.Text = I18n.Tr("Degenerate curves");
            m_degenerateCurvesLbl.Text = I18n.Tr("curves too short detected");
            m_degenerateDeleteBtn.Text = I18n.Tr("Delete");
            m_degenearateSelectBtn.Text = I18n.Tr("Select");

            m_nonplanarCurvesBox.Text = I18n.Tr("Non planar curves");
            m_nonplanarCurvesOkLbl.Text = I18n.Tr("All good");
            m_nonplanarCurvesProjectBtn.Text = I18n.Tr("Project");
            m_nonplanarCurvesSelectBtn.Text = I18n.Tr("Select");
            m_nonplanarCurvesDeleteBtn.Text = I18n.Tr("Delete");


            m_duplicatePage.Text = I18n.Tr("Duplicate entities");

            m_duplicatesGroupBox.Text = I18n.Tr("Duplicate curves");
            m_duplicatesGrid.Columns[0].HeaderText = I18n.Tr("Duplicate nodes");
            m_duplicatesGrid.Columns[1].HeaderText = I18n.Tr("Merge result");
            m_moveDependantsLbl.Text = I18n.Tr("All good");
            m_mergeAllDependantsBtn.Text = I18n.Tr("Merge all");
            m_mergeSelDependantsBtn.Text = I18n.Tr("Merge selected");
            m_mergeBaseCurvesChk.Text = I18n.Tr("Include base curves");

            m_chainAnalysisPage.Text = I18n.Tr("Chain analysis");
            m_chainsOkLbl.Text = I18n.Tr("All good");
            m_chainsGrid.Columns[0].HeaderText = I18n.Tr("Name");
            m_chainsGrid.Columns[1].HeaderText = I18n.Tr("Parts");
            m_chainsGrid.Columns[2].HeaderText = I18n.Tr("Error detected");
            m_refreshChainsBtn.ToolTip = I18n.Tr("Refresh the list of broken chains");
            m_goToPartBtn.ToolTip = I18n.Tr("Isolate parts for selected chain");
            m_isolateBtn.ToolTip = I18n.Tr("Isolate selected chain");
            m_toggleMaster.ToolTip = I18n.Tr("Toggle master");
            m_enableConduitBtn.ToolTip = I18n.Tr("Show selected chain");

        }

        /// <summary>
        /// Derives control state only from the sizes of the finding collections, so it must be
        /// called after any of them changes.
        /// </summary>
        private void EnableDisableControls()
        {
            // Tab 1
            m_unusedLinesDeleteSelectedtBtn.Enabled = m_unusedObjects.Count > 0;
            m_unusedLinesDeleteBtn.Enabled = m_unusedObjects.Count > 0;
            m_unusedLinesOkImg.Visible = m_unusedObjects.Count == 0;
            m_unusedLinesOkLbl.Visible = m_unusedObjects.Count == 0;

            m_unusedCentersSelectBtn.Enabled = m_unusedCenters.Count > 0;
            m_unusedCentersDeleteBtn.Enabled = m_unusedCenters.Count > 0;
            m_unusedCentersOkImg.Visible = m_unusedCenters.Count == 0;
            m_unusedCentersOkLbl.Visible = m_unusedCenters.Count == 0;

            // Tab 2
            m_invalidNodesDeleteBtn.Enabled = m_invalidNodes.Count > 0;
            m_invalidNodesOkImg.Visible = m_invalidNodes.Count == 0;
            m_invalidNodesOkLbl.Visible = m_invalidNodes.Count == 0;
            // Reset on every call, so the translated text is kept even if something else changed
            // the label.
            m_invalidNodesOkLbl.Text = I18n.Tr("All good");

            m_degenerateDeleteBtn.Enabled = m_degenerateCurveNodes.Count > 0;
            m_degenearateSelectBtn.Enabled = m_degenerateCurveNodes.Count > 0;
            m_degenerateCurvesOkImg.Visible = m_degenerateCurveNodes.Count == 0;
            if (m_degenerateCurveNodes.Count == 0)
            {
                m_degenerateCurvesLbl.Text = I18n.Tr("All good");
            }
            else
            {
                // The count comes first, followed by the translated suffix; three short curves
                // give "3 curve(s) are too short".
                m_degenerateCurvesLbl.Text = m_degenerateCurveNodes.Count.ToString()
                                              + " " + I18n.Tr("curve(s) are too short");
            }

            m_nonplanarCurvesProjectBtn.Enabled = m_nonplanarObjects.Count > 0;
            m_nonplanarCurvesDeleteBtn.Enabled = m_nonplanarObjects.Count > 0;
            m_nonplanarCurvesSelectBtn.Enabled = m_nonplanarObjects.Count > 0;
            m_nonplanarCurvesOkImg.Visible = m_nonplanarObjects.Count == 0;
            m_nonplanarCurvesOkLbl.Visible = m_nonplanarObjects.Count == 0;

            // Tab 3
            m_mergeAllDependantsBtn.Enabled = m_duplicateNodes.Count > 0;
            m_mergeSelDependantsBtn.Enabled = m_duplicateNodes.Count > 0;
            m_moveDependantsOkImg.Visible = m_duplicateNodes.Count == 0;
            if (m_duplicateNodes.Count == 0)
            {
                m_moveDependantsLbl.Text = I18n.Tr("All good");
            }
            else
            {
                // Cleared when duplicates exist, so the row shows only the merge controls.
                m_moveDependantsLbl.Text = string.Empty;
            }

            // Tab 4
            m_chainsOkImg.Visible = m_chains.Count == 0;
            m_chainsOkLbl.Visible = m_chains.Count == 0;
            // Isolate and go-to-part need at least one chain; both handlers still check that a row
            // is selected.
            m_isolateBtn.Enabled = m_chains.Count > 0;
            m_goToPartBtn.Enabled = m_chains.Count > 0;
        }

        //Used by the command to trigger a scan externally
        public void RescanIssues(object sender, EventArgs e)
        {
            // Rescans only the tab that is showing. The case numbers follow the page order set in
            // InitializeComponent: unused, invalid, duplicates, chains. The EventHandler shape
            // lets it serve as a button handler and as the completion callback of the fix
            // commands.
            switch (m_tabControl.SelectedIndex)
            {
                case 0:
                    UpdateUnusedLinesDataStore(sender, e);
                    UpdateUnusedCentersDataStore(sender, e);
                    break;
                case 1:
                    UpdateInvalidNodesDataStore(sender, e);
                    UpdateDegenerateCurvesDataStore(sender, e);
                    UpdateNonPlanarDataStore(sender, e);
                    break;
                case 2:
                    UpdateDuplicateDataStore(sender, e);
                    break;
                case 3:
                    UpdateChainAnalysisDataStore(sender, e);
                    break;
            }
        }

        /// <summary>Define Event Handlers </summary>
        protected void MapEvents()
        {
            // Attached in PanelShown and removed in DetachEvents, so nothing reacts to user input
            // while the panel is hidden.
            m_rescanBtn.Click += RescanIssues;

            // Checks if the user has changed tab while we're at it
            m_tabControl.SelectedIndexChanged += m_tabControlSelectedIndexChangedHandler = TabControlSelectedIndexChanged;

            // Unused tab
            m_noDependantsChk.CheckedChanged += m_unusedNoDepCheckedChangedHandler = (s, e) =>
            {
                UpdateUnusedFlagsSettings();
                UpdateUnusedLinesDataStore(s, e);
            };
            m_otherCurvesChk.CheckedChanged += m_unusedOtherCurvesCheckedChangedHandler = (s, e) =>
            {
                UpdateUnusedFlagsSettings();
                UpdateUnusedLinesDataStore(s, e);
            };
            m_notInPartsChk.CheckedChanged += m_unusedNotInPartsCheckedChangedHandler = (s, e) =>
            {
                UpdateUnusedFlagsSettings();
                UpdateUnusedLinesDataStore(s, e);
            };

            m_unusedLinesListBox.SelectedRowsChanged += UnusedSelectedIndexChanged;
            // onlySelected is true, so DeleteDataStoreObjects takes the ids from the list box
            // selection and not from the DataStore passed here.
            m_unusedLinesDeleteSelectedtBtn.Click += m_unusedLinesSelectHandler = (s, e) =>
            {
                DeleteDataStoreObjects(m_unusedLinesListBox.DataStore, true, RescanIssues);
            };
            // Deletes every listed unused line, then rescans the current tab when the command
            // completes.
            m_unusedLinesDeleteBtn.Click += m_unusedLinesDeleteHandler = (s, e) =>
            {
                DeleteDataStoreObjects(m_unusedLinesListBox.DataStore, false, RescanIssues);
            };            

            m_unusedCentersSelectBtn.Click += m_unusedCentersSelectHandler = (s, e) =>
            {
                // Adds the listed centers' points to the document selection; nothing is deleted.
                SelectDataStoreObjects(m_unusedCentersListBox.DataStore);
            };
            m_unusedCentersDeleteBtn.Click += m_unusedCentersDeleteHandler = (s, e) =>
            {
                // Centers are removed through the dedicated command, not through the generic
                // delete, and the tab is rescanned afterwards.
                UXUtils.ThreadSafeRunScript(GradeCenterUnusedDeleteCmd.Instance, "", true, RescanIssues);
            };

            // Invalid Tab
            m_invalidNodesDeleteBtn.Click += m_invalidNodesDeleteHandler = (s, e) =>
            {
                DeleteDataStoreObjects(m_invalidNodesListBox.DataStore, false, RescanIssues);
            };
            m_degenearateSelectBtn.Click += m_degenerateCurvesSelectHandler = (s, e) =>
            {
                // Selection of short curves is done by Rhino's own SelShortCrv command, run on the
                // UI thread; no rescan follows.
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() => { Rhino.RhinoApp.RunScript("-_SelShortCrv _Enter", false); }));
            };
            m_degenerateDeleteBtn.Click += m_degenerateCurvesDeleteHandler = (s, e) =>
            {
                // Deletes the nodes from the last degenerate scan, which has no list of its own to
                // pick from.
                DeleteDataStoreObjects(m_degenerateCurveNodes, false, RescanIssues);
            };
            m_nonplanarCurvesProjectBtn.Click += m_nonplanarCurvesProjectHandler = (s, e) =>
            {
                // After projection only the non-planar list is rebuilt, since that is the only
                // finding projection changes here.
                UXUtils.ThreadSafeRunScript(ProjectToXYCmd.Instance, "", true, UpdateNonPlanarDataStore);
            };
            m_nonplanarCurvesSelectBtn.Click += m_nonplanarCurvesSelectHandler = (s, e) =>
            {
                SelectDataStoreObjects(m_nonplanarObjects);
            };
            m_nonplanarCurvesDeleteBtn.Click += m_nonplanarCurvesDeleteHandler = (s, e) =>
            {
                DeleteDataStoreObjects(m_nonplanarObjects, false, RescanIssues);
            };
            m_nonplanarCurvesListBox.SelectedIndexChanged += NonPlanarSelectedIndexChanged;

            // Duplicates Tab
            m_mergeBaseCurvesChk.CheckedChanged += m_mergeBaseHandler = (s, e) =>
            {
                // Ticking or clearing "Include base curves" rescans, which adds or drops the base
                // curve groups.
                UpdateDuplicateDataStore(s, e);
            };
            m_mergeAllDependantsBtn.Click += m_mergeDependantsHandler = (s, e) =>
            {
                // The flag lives on the shared command instance: it is set for this run from the
                // checkbox and put back to false after the call returns.
                MergeDuplicateDependantsCmd.Instance.MergeBaseCurves = m_mergeBaseCurvesChk.Checked.GetValueOrDefault();
                UXUtils.ThreadSafeRunScript(MergeDuplicateDependantsCmd.Instance, "", true, RescanIssues);
                MergeDuplicateDependantsCmd.Instance.MergeBaseCurves = false;
            };
            // Merges only the groups picked in the grid, through OnMergeSelectedBtnClicked.
            m_mergeSelDependantsBtn.Click += OnMergeSelectedBtnClicked;
            m_duplicatesGrid.SelectedItemsChanged += DuplicateSelectedItemsChanged;

            // Chains Tab
            m_chainsGrid.SelectedItemsChanged += OnChainSelectedItemsChanged;
            // A double-click edits a chain node, or shows a broken chain's ancestors.
            m_chainsGrid.CellDoubleClick += OnChainsGridCellDoubleClicked;
            m_enableConduitBtn.CheckedChanged += OnEnableConduitCheckedChanged;
            m_refreshChainsBtn.Click += UpdateChainAnalysisDataStore;
            m_isolateBtn.Click += OnIsolatePartClicked;
            m_goToPartBtn.Click += OnGoToPartBtnClicked;
            m_toggleMaster.Click += OnToggleMasterClick;
        }
        // Handlers
        private void SelectDataStoreObjects(IEnumerable<object> dataStore)
        {
            HashSet<Guid> ids = new HashSet<Guid>();
            foreach (object o in dataStore)
            {
                switch (o)
                {
                    case DataStoreObject obj:
                        ids.Add(obj.RhinoId);
                        break;
                    case GradeCenter center:
                        ids.Add(center.PointId);
                        break;
                    case PatternNode node:
                        ids.Add(node.RhinoId);
                        break;
                }
            }

            // The progress meter runs from 0 to the number of distinct ids and advances one step
            // per selected object.
            Rhino.UI.StatusBar.ShowProgressMeter(0, ids.Count, I18n.Tr("Selecting objects"), true, true);
            foreach (Guid id in ids)
            {
                m_doc.Objects.Select(id);
                Rhino.UI.StatusBar.UpdateProgressMeter(1, false);
            }
            // Views are redrawn once after all objects are selected, not after each one.
            m_doc.Views.Redraw();
            Rhino.UI.StatusBar.HideProgressMeter();
        }

        /// <summary>
        /// Collects ids from the given rows, or from the unused-lines selection when onlySelected
        /// is true, and deletes them through ObjectsOperationCmd. OnComplete is handed to the
        /// command run, and nothing runs when there are no ids.
        /// </summary>
        private void DeleteDataStoreObjects(IEnumerable<object> dataStore, bool onlySelected, Action<object, EventArgs> OnComplete = null)
        {
            // The preview highlight is cleared first so it no longer points at objects that are
            // about to be deleted.
            m_previewConduit.ObjectIds.Clear();
            m_previewConduit.Enabled = false;

            HashSet<Guid> ids = new HashSet<Guid>();

            if (onlySelected)
            {
                HashSet<Guid> hashOnlySelectedIds = new HashSet<Guid>();
                // This branch reads m_unusedLinesListBox whatever dataStore was passed in.
                foreach (DataStoreObject line in m_unusedLinesListBox.SelectedItems)
                {
                    hashOnlySelectedIds.Add(line.RhinoId);
                }

                ids = hashOnlySelectedIds;
            }
            else
            {
                foreach (object o in dataStore)
                {
                    switch (o)
                    {
                        case DataStoreObject obj:
                            ids.Add(obj.RhinoId);
                            break;
                        case GradeCenter center:
                            ids.Add(center.PointId);
                            break;
                        case PatternNode node:
                            ids.Add(node.RhinoId);
                            break;
                    }
                }
            }

            // With no ids the command is not run and OnComplete is not called, so no rescan
            // follows.
            if (ids.Count > 0)
            {
                // Connect ids to the command
                ObjectsOperationCmd.Instance.TargetObjIds = ids;

                UXUtils.ThreadSafeRunScript(ObjectsOperationCmd.Instance, "Operation=DeleteObjects _Enter", false, OnComplete); //Using an arguments as we don't know what unused objects can be there (ids are passed through ObjectsOperationCmd)
            }
        }

        /// <summary>
        /// Switching tabs resets both conduits and then rebuilds the highlight from whatever is
        /// already selected on the new tab, so no highlight from the previous tab remains.
        /// </summary>
        private void TabControlSelectedIndexChanged(object sender, EventArgs evt)
        {
            m_previewConduit.ObjectIds.Clear();
            m_previewConduit.Enabled = false;
            m_chainConduit.CurrentDependant = null;
            m_chainConduit.ParentNodes.Clear();
            m_chainConduit.Enabled = false;
            int tabIndex = m_tabControl.SelectedIndex;
            switch (tabIndex)
            {
                case 0:// unused
                    if (m_unusedLinesListBox.SelectedItem != null)
                    {
                        // Only the list box's single SelectedItem is previewed here, even if
                        // several lines are selected.
                        m_previewConduit.ObjectIds.Add(m_unusedLinesListBox.SelectedItem.RhinoId);
                        m_previewConduit.Enabled = true;
                    }
                    break;

                case 1: //invalid  
                    // Only the non-planar list drives the preview on the invalid tab; the
                    // invalid-nodes list has no preview.
                    if (m_nonplanarCurvesListBox.SelectedValue is DataStoreObject dso)
                    {
                        m_previewConduit.ObjectIds.Add(dso.RhinoId);
                        m_previewConduit.Enabled = true;
                    }
                    break;

                case 2: //duplicate
                    // UpdateDuplicateDataStore does nothing unless this page is selected, so the
                    // grid is filled here the first time the page is shown.
                    if (m_duplicatesGrid.DataStore == null)
                        UpdateDuplicateDataStore(sender, evt);
                    if (m_duplicatesGrid.SelectedItem is List<PatternNode> nodes)
                    {
                        foreach (PatternNode node in nodes)
                        {
                            m_previewConduit.ObjectIds.Add(node.RhinoId);
                        }
                        m_previewConduit.Enabled = true;
                    }
                    break;

                case 3://chains
                    int selectedRow = m_chainsGrid.SelectedRow;
                    // The selected row indexes m_chains directly; -1, meaning no selection, leaves
                    // the conduit without a current node.
                    m_chainConduit.CurrentDependant = selectedRow < 0 ? null : m_chains[selectedRow];
                    m_chainConduit.ParentNodes.Clear();
                    // Showing the chain tab does not turn the conduit on by itself; it follows the
                    // toggle button.
                    m_chainConduit.Enabled = m_enableConduitBtn.Checked;
                    break;
            }
            m_doc.Views.Redraw();
        }

        // Unused tab 
        private void UpdateUnusedFlagsSettings()
        {
            UnusedFlags flags =
                (m_noDependantsChk.Checked == true ? UnusedFlags.WithoutDependants : 0) |
                (m_otherCurvesChk.Checked == true ? UnusedFlags.OtherCurves : 0) |
                (m_notInPartsChk.Checked == true ? UnusedFlags.NotInParts : 0);

            // Stored as an int under the unused-lines key; FillUnusedTab reads it back through
            // NodeSettings.UnusedLinesFlags.
            NodeSettings.SetNumber(NodeSettings.UnusedLinesFlagsStorageKey, (int)flags);
        }

        /// <summary>
        /// Asks SelectUnusedCurvesCmd for unused objects under the current checkbox filters, keeps
        /// one row per multi-object group, names unnamed objects, and rebinds the list.
        /// </summary>
        private void UpdateUnusedLinesDataStore(object sender, EventArgs e)
        {
            bool withoutDependants = m_noDependantsChk.Checked.GetValueOrDefault();
            bool otherCurves = m_otherCurvesChk.Checked.GetValueOrDefault();
            // The value of the "Not in parts" box is passed as the fourth argument of
            // GetUnusedObjects.
            bool inParts = m_notInPartsChk.Checked.GetValueOrDefault();

            var unused = SelectUnusedCurvesCmd.Instance.GetUnusedObjects(m_doc, withoutDependants, otherCurves, inParts);

            m_unusedObjects.Clear();
            // The DataStore is detached before refilling and reassigned afterwards, so the list
            // box is handed the refilled set as a fresh assignment.
            m_unusedLinesListBox.DataStore = null;

            HashSet<Guid> groupIds = new HashSet<Guid>();
            foreach (RhinoObject rhObj in unused)
            {
                Guid groupId = MultiObjectUserData.GetMultiObjectId(rhObj);
                // Objects without a multi-object id are always listed; among objects sharing one,
                // only the first is kept because HashSet.Add returns false for repeats. Three
                // curves sharing group G yield one row.
                if (groupId == Guid.Empty || groupIds.Add(groupId))
                {
                    if (string.IsNullOrWhiteSpace(rhObj.Name))
                    {
                        // Gives unnamed objects a name in the document itself, so the row has
                        // readable text; this changes object attributes as part of the scan.
                        UpdateObjectName(rhObj);
                    }
                    m_unusedObjects.Add(new DataStoreObject(rhObj.Id, rhObj.Name));
                }
            }

            // UpdateBindings with Source mode is called after reassigning the DataStore, then
            // control states are recomputed from the new count.
            m_unusedLinesListBox.DataStore = m_unusedObjects;
            m_unusedLinesListBox.UpdateBindings(Eto.Forms.BindingUpdateMode.Source);
            EnableDisableControls();
        }

        /// <summary>
        /// Writes a name into the object's attributes and commits it, returning the result of
        /// CommitChanges. Registered nodes get their generated node name; other objects get a
        /// generic type word.
        /// </summary>
        private bool UpdateObjectName(RhinoObject rhObj)
        {
            var node = NodeRegistry.Get(m_doc, rhObj.Id);
            if (node != null)
            {
                var nodeName = node.GenerateNodeName();
                rhObj.Attributes.Name = nodeName;
                return rhObj.CommitChanges();
            }

            // Fallback names by geometry type: a hatch becomes "hatch", a point "point", and any
            // type not listed stays "object".
            string type = "object";
            switch (rhObj.Geometry)
            {
                case Curve _:
                    type = "curve";
                    break;
                case AnnotationBase _:
                    type = "annotation";
                    break;
                case Hatch _:
                    type = "hatch";
                    break;
                case Rhino.Geometry.Point _:
                    type = "point";
                    break;
                default:
                    break;
            }
            rhObj.Attributes.Name = type;

            return rhObj.CommitChanges();
        }

        /// <summary>
        /// Lists grade centers that the grade processor reports as unused; when there is no
        /// processor or its table is not valid, an empty list is shown instead.
        /// </summary>
        private void UpdateUnusedCentersDataStore(object sender, EventArgs e)
        {
            var processor = GradeProcessor.FromDoc(m_doc);
            // GetUnusedCenter is called only when a processor exists and its table passes
            // IsTableValid.
            if (processor != null && processor.IsTableValid(false))
            {
                m_unusedCenters = processor.GetUnusedCenter();
                m_unusedCentersListBox.DataStore = m_unusedCenters;
            }
            else
            {
                m_unusedCentersListBox.DataStore = new List<GradeCenter>();
            }
            EnableDisableControls();
        }

        private void FillUnusedTab()
        {
            // Setting Checked here runs before MapEvents, so no rescan is triggered. The list is
            // filled below from the stored flags.
            m_noDependantsChk.Checked = ((UnusedFlags)NodeSettings.UnusedLinesFlags).HasFlag(UnusedFlags.WithoutDependants);
            m_otherCurvesChk.Checked = ((UnusedFlags)NodeSettings.UnusedLinesFlags).HasFlag(UnusedFlags.OtherCurves);
            m_notInPartsChk.Checked = ((UnusedFlags)NodeSettings.UnusedLinesFlags).HasFlag(UnusedFlags.NotInParts);

            UpdateUnusedLinesDataStore(null, null);
            UpdateUnusedCentersDataStore(null, null);

            //Fill in list descriptions
            m_unusedCentersListBox.ItemTextBinding = Binding.Property<string>("Name");
            m_unusedCentersListBox.ItemKeyBinding = Binding.Property<string>("Name");            
        }

        /// <summary>
        /// Previews every selected unused line; the preview is disabled when the selection is
        /// empty.
        /// </summary>
        private void UnusedSelectedIndexChanged(object sender, EventArgs e)
        {
            m_previewConduit.ObjectIds.Clear();
            m_previewConduit.Enabled = false;
            foreach (DataStoreObject line in m_unusedLinesListBox.SelectedItems)
            {
                if (line != null)
                {
                    m_previewConduit.ObjectIds.Add(line.RhinoId);
                    m_previewConduit.Enabled = true;
                }
            }

            m_doc.Views.Redraw();
            EnableDisableControls();
        }

        /// <summary>
        /// Replaces the invalid-node list with every PatternNode the registry reports as invalid,
        /// then updates the buttons.
        /// </summary>
        private void UpdateInvalidNodesDataStore(object sender, EventArgs e)
        {
            m_invalidNodes = NodeRegistry.GetAllInvalid<PatternNode>(m_doc);
            // The list is bound directly; FillInvalidTab sets its text and key bindings.
            m_invalidNodesListBox.DataStore = m_invalidNodes; ;
            EnableDisableControls();
        }

        /// <summary>
        /// Only the count of this result is shown, through the status label in
        /// EnableDisableControls.
        /// </summary>
        private void UpdateDegenerateCurvesDataStore(object sender, EventArgs e)
        {
            m_degenerateCurveNodes = NodeRegistry.GetShortCurves(m_doc);
            EnableDisableControls();
        }

        /// <summary>
        /// Rebuilds the non-planar rows from Utility.GetNonPlanarCurves, reusing the same set
        /// instance as the DataStore.
        /// </summary>
        private void UpdateNonPlanarDataStore(object sender, EventArgs e)
        {
            var curves = Utility.GetNonPlanarCurves(m_doc);

            m_nonplanarObjects.Clear();
            foreach (RhinoObject rhObj in curves)
            {
                m_nonplanarObjects.Add(new DataStoreObject(rhObj.Id, rhObj.Name));
            }

            m_nonplanarCurvesListBox.DataStore = m_nonplanarObjects;

            EnableDisableControls();
        }

        private void NonPlanarSelectedIndexChanged(object sender, EventArgs e)
        {
            m_previewConduit.ObjectIds.Clear();

            // SelectedIndex -1 means nothing is selected, so the preview is turned off instead of
            // reading SelectedValue.
            if (m_nonplanarCurvesListBox.SelectedIndex == -1)
            {
                m_previewConduit.Enabled = false;
            }
            else
            {
                DataStoreObject selected = m_nonplanarCurvesListBox.SelectedValue as DataStoreObject;
                m_previewConduit.ObjectIds.Add(selected.RhinoId);
                m_previewConduit.Enabled = true;
            }

            m_doc.Views.Redraw();
            EnableDisableControls();
        }

        /// <summary>
        /// Fills the invalid and non-planar sections and binds row text to Name and row keys to the
        /// Rhino id as a string, so rows stay distinct even when names repeat.
        /// </summary>
        private void FillInvalidTab()
        {
            UpdateInvalidNodesDataStore(null, null);
            m_invalidNodesListBox.ItemTextBinding = Binding.Property<string>("Name");
            m_invalidNodesListBox.ItemKeyBinding = Binding.Property((PatternNode n) => n.RhinoId).Convert(id => id.ToString());

            UpdateDegenerateCurvesDataStore(null, null);

            UpdateNonPlanarDataStore(null, null);
            m_nonplanarCurvesListBox.ItemTextBinding = Binding.Property<string>("Name");
            m_nonplanarCurvesListBox.ItemKeyBinding = Binding.Property((DataStoreObject n) => n.RhinoId).Convert(id => id.ToString());
        }

        /// <summary>
        /// Finds objects whose geometry equals another object's geometry, lets
        /// MergeDuplicateDependantsCmd group them into dependant and base curve groups, and shows
        /// those groups. Runs only while the duplicates page is selected.
        /// </summary>
        private void UpdateDuplicateDataStore(object sender, EventArgs e)
        {
            // Returns without scanning when another page is showing; the tab-change handler fills
            // the grid when the page is first shown.
            if (m_tabControl.SelectedPage != m_duplicatePage)
                return;

            // Objects already found to have a duplicate; membership checks on this list are
            // linear.
            List<RhinoObject> hashedObjs = new List<RhinoObject>();

            Queue<RhinoObject> tmpQueue = new Queue<RhinoObject>();

            #region Duplicates for nodes
            // All document objects are queued; each dequeued object is compared only with objects
            // still in the queue.
            foreach (RhinoObject rhObj in m_doc.Objects)
            {
                tmpQueue.Enqueue(rhObj);
            }

            // The progress meter is shown only above 1000 objects; updating and hiding it below
            // that count has no visible meter to act on.
            if (tmpQueue.Count > 1000)
                Rhino.UI.StatusBar.ShowProgressMeter(0, tmpQueue.Count, I18n.Tr("Checking duplicates"), true, true);

            // Every object is compared with each object after it, so n objects need up to n(n−1)/2
            // comparisons; 1000 objects give 499,500.
            while (tmpQueue.Count > 0)
            {
                Rhino.UI.StatusBar.UpdateProgressMeter(1, false);
                RhinoObject item = tmpQueue.Dequeue();
                // An object matched earlier is skipped: if A equals B and C, both are recorded
                // while A is processed, so B and C are not compared again.
                if (item == null || hashedObjs.Contains(item)) { continue; }

                bool dupe = false;

                foreach (RhinoObject tmpObj in tmpQueue)
                {
                    if (hashedObjs.Contains(tmpObj)) { continue; }

                    GeometryBase item_geom = item.Geometry;
                    GeometryBase tmp_item_geom = tmpObj?.Geometry;

                    // Toss out hatch objects
                    if (item_geom is Hatch || tmp_item_geom is Hatch)
                        continue;

                    if (item_geom != null && tmp_item_geom != null)
                    {
                        // GeometryUtility.GeometryEquals decides equality; every match records the
                        // partner immediately.
                        if (GeometryUtility.GeometryEquals(item_geom, tmp_item_geom))
                        {
                            hashedObjs.Add(tmpObj);
                            dupe = true;
                        }
                    }
                }

                // The current object is recorded only if it matched at least one other object.
                if (dupe)
                {
                    hashedObjs.Add(item);
                }
            }
            
            Rhino.UI.StatusBar.HideProgressMeter();

            GradeProcessor gp = GradeProcessor.FromDoc(m_doc);
            // The result is a pair: Item1 holds groups of dependant nodes, Item2 groups of base
            // curve nodes.
            var dupeData = MergeDuplicateDependantsCmd.Instance.RetrieveDuplicateGroups(m_doc, gp, hashedObjs);

            m_duplicateNodes = new List<List<PatternNode>>();

            // Groups are copied into PatternNode lists so the grid can show dependant and base
            // curve groups in the same rows.
            foreach (List<DependantNode> group in dupeData.Item1)
            {
                List<PatternNode> temp = new List<PatternNode>();
                foreach (DependantNode node in group)
                {
                    temp.Add(node);
                }

                m_duplicateNodes.Add(temp);
            }

            // Base curve groups are listed only when "Include base curves" is ticked.
            if (m_mergeBaseCurvesChk.Checked == true)
            {
                foreach (List<BaseCurveNode> group in dupeData.Item2)
                {
                    List<PatternNode> temp = new List<PatternNode>();
                    foreach (BaseCurveNode node in group)
                    {
                        temp.Add(node);
                    }

                    m_duplicateNodes.Add(temp);
                }
            }

            // A new list instance is assigned on every scan, which TabControlSelectedIndexChanged
            // also relies on to know the grid has been filled.
            m_duplicatesGrid.DataStore = m_duplicateNodes;

            #endregion

            EnableDisableControls();
        }
        /// <summary>
        /// Previews all nodes of the selected duplicate group; with no selection the preview is
        /// turned off.
        /// </summary>
        private void DuplicateSelectedItemsChanged(object sender, EventArgs e)
        {
            m_previewConduit.ObjectIds.Clear();
            if (m_duplicatesGrid.SelectedItem == null)
            {
                m_previewConduit.Enabled = false;
            }
            else
            {
                List<PatternNode> nodes = m_duplicatesGrid.SelectedItem as List<PatternNode>;
                if (nodes != null)
                {
                    foreach (PatternNode node in nodes)
                    {
                        m_previewConduit.ObjectIds.Add(node.RhinoId);
                    }
                }
                m_previewConduit.Enabled = true;
            }

            m_doc.Views.Redraw();
            EnableDisableControls();
        }
        /// <summary>
        /// Selects in the document the objects of every chosen duplicate group and runs the merge
        /// command with them selected, then reloads the duplicates list.
        /// </summary>
        private void OnMergeSelectedBtnClicked(object sender, EventArgs e)
        {

            List<int> selectedRows = new List<int>(m_duplicatesGrid.SelectedRows);
            if (selectedRows.Count == 0) { return; }
            // Clearing the selection first makes the document selection hold only the objects of
            // the chosen groups.
            m_doc.Objects.UnselectAll();
            foreach (int ind in m_duplicatesGrid.SelectedRows)
            {
                // A row index beyond the current group list ends the handler at once, before
                // anything is merged.
                if (m_duplicateNodes.Count <= ind) { return; }

                foreach (PatternNode node in m_duplicateNodes[ind])
                {
                    m_doc.Objects.Select(node.RhinoId);
                }
            }

            // The merge runs only if at least one of the chosen objects could be selected.
            List<RhinoObject> selectedObjs = new List<RhinoObject>(m_doc.Objects.GetSelectedObjects(false, false));

            if (selectedObjs.Count > 0)
            {
                // The base-curve flag is set for this run from the checkbox and reset to false
                // after the call returns, as for "Merge all".
                MergeDuplicateDependantsCmd.Instance.MergeBaseCurves = m_mergeBaseCurvesChk.Checked.GetValueOrDefault();
                UXUtils.ThreadSafeRunScript(MergeDuplicateDependantsCmd.Instance, "", true, RescanIssues);
                MergeDuplicateDependantsCmd.Instance.MergeBaseCurves = false;
            }

            FillDuplicateTab();
        }

        private void FillDuplicateTab()
        {
            UpdateDuplicateDataStore(null, null);
        }

        // Chain Analysis tab
        private void UpdateChainAnalysisDataStore(object sender, EventArgs e)
        {
            m_chains = new List<DependantNode>();
            var chainCurveNodes = NodeRegistry.GetAllActive<ChainCurveNode>(m_doc);
            // The meter counts chain nodes only; the temporary and invalid pass below does not
            // advance it.
            Rhino.UI.StatusBar.ShowProgressMeter(0, chainCurveNodes.Count, I18n.Tr("Checking chains"), true, true);

            // Fill in mismatched parts
            foreach (PatternNode node in chainCurveNodes)
            {
                var chainNode = node as ChainCurveNode;
                // Geometry is re-created with an empty size so HasCreationErrors reflects the
                // current model before it is read.
                chainNode?.CreateGeometry(null, "", true);
                if (chainNode != null && chainNode.HasCreationErrors)
                {
                    m_chains.Add(chainNode);
                }
                Rhino.UI.StatusBar.UpdateProgressMeter(1, false);
            }

            // Fill in other broken chains
            foreach (PatternNode node in NodeRegistry.GetAllBySemantic(m_doc,
                                                                       NodeSemantic.Temporary,
                                                                       NodeSemantic.Invalid))
            {
                DependantNode brokenChain = node as DependantNode;
                if (brokenChain != null)
                {
                    m_chains.Add(brokenChain);
                }
            }

            // Fill in data table
            m_chainsGrid.DataStore = m_chains;

            // Fill in size issues
            foreach (DependantNode node in m_chains)
            {
                ChainCurveNode chainNode = node as ChainCurveNode;
                if (chainNode != null)
                {
                    foreach (var kvp in chainNode.GetCreationErrors())
                    {
                        // Only grading issues that carry a size are handled; for these,
                        // CreateGeometry is called again with that size.
                        if (kvp.Key == ChainErrorReporter.ErrorType.GradingIssue &&
                                               !string.IsNullOrEmpty(kvp.Value.Size))
                        {
                            chainNode.CreateGeometry(null, kvp.Value.Size, true);
                        }
                    }
                }
            }

            // Show the selected chain in the conduit
            if (m_doc != null)
            {
                // The selected row is read after the new DataStore is assigned and indexes the
                // rebuilt m_chains.
                int index = m_chainsGrid.SelectedRow;
                m_chainConduit.CurrentDependant = index < 0 ? null : m_chains[index];
                m_chainConduit.ParentNodes.Clear();
                m_doc.Views.Redraw();
            }
            Rhino.UI.StatusBar.HideProgressMeter();
            EnableDisableControls();
        }
        /// <summary>
        /// Points the conduit at the first selected chain and clears any ancestors shown earlier;
        /// with no selection the conduit is turned off and emptied.
        /// </summary>
        private void OnChainSelectedItemsChanged(object sender, EventArgs e)
        {
            List<int> selectedRows = new List<int>(m_chainsGrid.SelectedRows);
            if (selectedRows.Count == 0)
            {
                m_chainConduit.Enabled = false;
                m_chainConduit.CurrentDependant = null;
                m_chainConduit.ParentNodes.Clear();
                m_doc.Views.Redraw();
                return;
            }
            // A selection only turns the conduit on if the toggle button is checked.
            m_chainConduit.Enabled = m_enableConduitBtn.Checked;
            int index = selectedRows[0];
            m_chainConduit.CurrentDependant = index < 0 ? null : m_chains[index];
            m_chainConduit.ParentNodes.Clear();
            m_doc.Views.Redraw();

            EnableDisableControls();
        }
        /// <summary>
        /// Zooms to the chain under the cursor if that setting is on, then either opens the chain
        /// node for editing or, for other dependants, shows their ancestors in red.
        /// </summary>
        private void OnChainsGridCellDoubleClicked(object sender, GridCellMouseEventArgs e)
        {
            GridCell cell = m_chainsGrid.GetCellAt(e.Location);
            if (cell == null) return;
            int index = cell.RowIndex;
            if (index >= 0)
            {
                // Nothing happens while a Rhino command is running, since editing starts another
                // command.
                if (Rhino.Commands.Command.InCommand()) return;

                // Zoom to selection
                if (NodeSettings.ZoomOnMaster == 1)
                {
                    // A null cached curve gives a null box and no zoom.
                    var bbox = m_chains[index].GetCachedCurve()?.GetBoundingBox(false);
                    if (bbox != null)
                        m_doc.Views.ActiveView.ActiveViewport.ZoomBoundingBox((BoundingBox)bbox);
                }

                // Edit the node
                ChainCurveNode chainNode = m_chains[index] as ChainCurveNode;
                if (chainNode != null)
                {
                    RhinoApp.WriteLine($"Edit {chainNode.NodeName}");
                    EditNode(chainNode);
                }
                else
                {
                    DependantNode brokenchain = m_chains[index];
                    List<PatternNode> ancestors = brokenchain.GatherAncestors();
                    // The ancestors replace ParentNodes, and BrokenChainConduit draws them in red
                    // on the next redraw.
                    m_chainConduit.ParentNodes = ancestors;

                    m_doc.Views.Redraw();
                }
            }
        }
        private void OnEnableConduitCheckedChanged(object sender, EventArgs e)
        {
            // The conduit follows the toggle directly; which chain it draws is still set by the
            // grid selection.
            m_chainConduit.Enabled = m_enableConduitBtn.Checked;
            m_doc.Views.Redraw();
        }
        /// <summary>
        /// Hides every document object except the selected chain's own object, then shows that one.
        /// </summary>
        private void OnIsolatePartClicked(object sender, EventArgs e)
        {
            if (m_chainsGrid.SelectedRow == -1) { return; }
            int selectedRow = m_chainsGrid.SelectedRow;
            if (selectedRow >= 0)
            {
                var node = m_chains[selectedRow];
                foreach (var obj in m_doc.Objects)
                {
                    if (obj.Id != node.RhinoId)
                    {
                        // Every object other than the chain's is hidden, whatever its layer or
                        // part.
                        m_doc.Objects.Hide(obj, false);
                    }
                }

                m_doc.Objects.Show(node.RhinoId, true);
                m_doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Makes the first part named by the selected chain the active part, and refreshes the
        /// parts panel in some cases.
        /// </summary>
        private void OnGoToPartBtnClicked(object sender, EventArgs e)
        {
            PartManager partManager = PartManager.AcquireFromDoc(m_doc);

            int selectedRow = m_chainsGrid.SelectedRow;
            if (selectedRow < 0) { return; }
            string[] partsNames = m_chains[selectedRow].GetPartNames();
            if (partsNames.Length == 0) { return; }
            // Only the first part name is used, even when the chain belongs to several parts.
            string partName = partsNames[0];
            PartLike part = partManager.Get(partName);
            if (part == null) { return; }

            PartUtils.SetActivePart(m_doc, part);
            
            IPartPanel panel = JPanels.GetPanel(JPanels.PanelType.Parts, m_doc) as IPartPanel;
            if (panel != null)
            {
                // Update parts panel if the current layer is not one where we usually update the parts panel automatically
                Rhino.DocObjects.Layer currentLayer = m_doc.Layers.CurrentLayer;
                int assessmentsLayerIndex = Utility.FindLayerByFullPath(m_doc, "Assessments");
                // The parts panel is refreshed for automatic parts, or whenever the current layer
                // is not under the "Assessments" layer.
                if (part is AutoPart || !currentLayer.IsChildOf(assessmentsLayerIndex))
                {
                    panel.UpdateParts();
                }
            }            
        }

        private void OnToggleMasterClick(object sender, EventArgs e)
        {
            // The leading underscore makes Rhino run the command by its English name whatever the
            // interface language.
            RhinoApp.RunScript("_" + ShowMasterCmd.Instance.EnglishName, false);
        }

        private void FillChainAnalysisTab()
        {
            UpdateChainAnalysisDataStore(null, null);
        }
        private void EditNode(DependantNode node)
        {
            // Fix bug 5020 by storing the undo state before we do any changes
            // This is the only place where we change things - clear redo stack because
            // this enables undo (which is otherwise inactive while we can edit)
            uint undoId = m_doc.BeginUndoRecord("Edit chain");

            // Bug 9867
            m_doc.Objects.UnselectAll();

            // Bug 6029: show master and parts shown for selected node - for easier object save
            // Store initial states so we can reset afterwards
            bool masterWasVisible = MasterPart.IsVisible(m_doc);
            // IsolateParts returns the names of the parts that were active beforehand; they are
            // handed to ResetPartVisibility after the edit.
            List<string> partNames = IsolateParts(new List<string>(node.GetPartNames()));

            // The conduit is cleared and turned off so its highlight does not cover the node while
            // it is edited.
            m_chainConduit.CurrentDependant = null;
            m_chainConduit.ParentNodes.Clear();
            m_doc.Objects.Show(node.RhinoId, false);//show the object we want to edit
            // The edit command is started with only this node selected, the selection having been
            // cleared above.
            m_doc.Objects.Select(node.RhinoId);

            m_chainConduit.Enabled = false; //Disable temporarily so that it isn't visible during editing

            // The conduit is turned back on, and visibility and the undo record are restored, only
            // after RunScript returns from the edit command.
            RhinoApp.RunScript(GenericEditCmd.Instance.EnglishName, false);

            m_chainConduit.Enabled = m_enableConduitBtn.Checked; //Reenable it once the command finishes

            // Reset the changes we made above
            ResetPartVisibility(partNames, masterWasVisible);

            if (undoId > 0) //no point in undoing nothing if we didn't edit anything
            {
                m_doc.EndUndoRecord(undoId);
            }

            // Update the issues in the panel
            UpdateChainAnalysisDataStore(null, null);
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Makes active exactly the parts in partNames and returns the names of the parts that were
        /// active before. The master part is shown while parts change and hidden afterwards.
        /// </summary>
        private List<string> IsolateParts(List<string> partNames)
        {
            PartManager partManager = PartManager.AcquireFromDoc(m_doc);

            // Make sure the master part is always visible
            if (!MasterPart.IsVisible(m_doc))
            {
                MasterPart.Toggle(m_doc);
            }

            // Previously active names are recorded before any part's state changes, so the caller
            // can restore them.
            List<string> isActive = new List<string>();
            foreach (PartLike partLike in partManager)
            {
                if (partLike != null)
                {
                    if (partLike.IsActive)
                    {
                        isActive.Add(partLike.Name);
                    }
                    // A part becomes active exactly when its name is in partNames; with partNames
                    // {A}, part A is activated and part B deactivated.
                    partLike.IsActive = partNames.Contains(partLike.Name);
                }
            }

            // Always remove Master from the list of  relevant part names, don't show it in the parts panel, or toggle thhe layer off if it was visible
            if (MasterPart.IsVisible(m_doc))
            {
                MasterPart.Toggle(m_doc);
            }

            m_doc.Views.Redraw();

            return isActive;
        }

        /// <summary>
        /// Restores the parts recorded by IsolateParts and returns the master part to the
        /// visibility it had before editing.
        /// </summary>
        private void ResetPartVisibility(List<string> partNames, bool masterWasVisible)
        {
            // We should toggle the master layer first. This will reset
            // all parts to be visible, but we want to show the ones
            // that were relevant for that chain.
            PartManager partManager = PartManager.AcquireFromDoc(m_doc);

            // Toggling master shows all of it only when none of it shows, and the edited node
            // shows by now, so it is hidden first. The previously active parts are reapplied
            // afterwards. The master is toggled back only if it had been hidden.
            if (MasterPart.IsVisible(m_doc))
                MasterPart.Toggle(m_doc);
            MasterPart.Toggle(m_doc);
            foreach (PartLike partLike in partManager)
            {
                if (partLike != null)
                {
                    // Activates exactly the recorded parts and deactivates the rest.
                    partLike.IsActive = partNames.Contains(partLike.Name);
                }
            }

            if (!masterWasVisible)
            {
                MasterPart.Toggle(m_doc);
            }

            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Indexes follow the page order set in InitializeComponent: 0 unused, 1 invalid, 2
        /// duplicates, 3 chains.
        /// </summary>
        public void SetActiveTab(int tabIndex)
        {
            m_tabControl.SelectedIndex = tabIndex;
        }

        // Public method to get the active tab
        public TabPage GetActiveTab()
        {
            return m_tabControl.SelectedPage;
        }

        /// <summary>
        /// Removes every handler added in MapEvents, using the stored lambda fields where the
        /// handler was a lambda.
        /// </summary>
        private void DetachEvents()
        {
            m_rescanBtn.Click -= RescanIssues;

            // Removing by method group works because C# delegates compare equal when they have the
            // same method and target.
            m_tabControl.SelectedIndexChanged -= TabControlSelectedIndexChanged;

            // Unused tab
            m_noDependantsChk.CheckedChanged -= m_unusedNoDepCheckedChangedHandler;
            m_otherCurvesChk.CheckedChanged -= m_unusedOtherCurvesCheckedChangedHandler;
            m_notInPartsChk.CheckedChanged -= m_unusedNotInPartsCheckedChangedHandler;

            m_unusedLinesListBox.SelectedRowsChanged -= UnusedSelectedIndexChanged;
            m_unusedLinesDeleteSelectedtBtn.Click -= m_unusedLinesSelectHandler;
            m_unusedLinesDeleteBtn.Click -= m_unusedLinesDeleteHandler;

            m_unusedCentersSelectBtn.Click -= m_unusedCentersSelectHandler;
            m_unusedCentersDeleteBtn.Click -= m_unusedCentersDeleteHandler;

            // Invalid Tab
            m_invalidNodesDeleteBtn.Click -= m_invalidNodesDeleteHandler;
            m_degenearateSelectBtn.Click -= m_degenerateCurvesSelectHandler;
            m_degenerateDeleteBtn.Click -= m_degenerateCurvesDeleteHandler;
            m_nonplanarCurvesProjectBtn.Click -= m_nonplanarCurvesProjectHandler;
            m_nonplanarCurvesSelectBtn.Click -= m_nonplanarCurvesSelectHandler;
            m_nonplanarCurvesDeleteBtn.Click -= m_nonplanarCurvesDeleteHandler;
            m_nonplanarCurvesListBox.SelectedIndexChanged -= NonPlanarSelectedIndexChanged;

            // Duplicates Tab
            m_mergeAllDependantsBtn.Click -= m_mergeDependantsHandler;
            m_mergeSelDependantsBtn.Click -= OnMergeSelectedBtnClicked;
            m_duplicatesGrid.SelectedItemsChanged -= DuplicateSelectedItemsChanged;
            m_mergeBaseCurvesChk.CheckedChanged -= m_mergeBaseHandler;

            // Chains Tab
            m_chainsGrid.SelectedItemsChanged -= OnChainSelectedItemsChanged;
            m_chainsGrid.CellDoubleClick -= OnChainsGridCellDoubleClicked;
            m_refreshChainsBtn.Click -= UpdateChainAnalysisDataStore;
            m_isolateBtn.Click -= OnIsolatePartClicked;
            m_goToPartBtn.Click -= OnGoToPartBtnClicked;
            m_enableConduitBtn.CheckedChanged -= OnEnableConduitCheckedChanged;
            m_toggleMaster.Click -= OnToggleMasterClick;
        }

        #region IPanel implementation
        /// <summary>
        /// Turns both conduits off and saves NodeSettings to the plug-in settings when the panel
        /// unloads.
        /// </summary>
        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
            m_previewConduit.Enabled = false;
            m_chainConduit.Enabled = false;
            NodeSettings.Store(FenreRio.Instance.Settings);
        }

        /// <summary>
        /// Turns both conduits on; each draws only what its own state holds, so nothing appears
        /// until a selection fills them. Events are attached here, so handlers run only while the
        /// panel is shown.
        /// </summary>
        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
            m_previewConduit.Enabled = true;
            m_chainConduit.Enabled = true;
            MapEvents();
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Turns the conduits off and detaches events so hidden controls no longer react or draw.
        /// </summary>
        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
        {
            m_previewConduit.Enabled = false;
            m_chainConduit.Enabled = false;
            DetachEvents();
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Same clean-up as hiding, for when the panel or its document closes.
        /// </summary>
        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
            m_previewConduit.Enabled = false;
            m_chainConduit.Enabled = false;
            DetachEvents();
            m_doc.Views.Redraw();
        }
        #endregion

        #region UI Creation
        /// <summary>
        /// Builds the four tab pages and puts them in the tab control in the order RescanIssues and
        /// SetActiveTab depend on, with the rescan button in a footer row.
        /// </summary>
        private void InitializeComponent()
        {
            MinimumSize = new Size(400, 300);
            Padding = IxdeTo.EtoUtils.DialogPadding;

            m_unusedPage = CreateUnusedPage();
            m_invalidPage = CreateInvalidPage();
            m_duplicatePage = CreateDuplicatesPage();
            m_chainAnalysisPage = CreateChainAnalysisPage();

            m_tabControl = new TabControl()
            {
                ID = "m_tabControl",
                Pages = { m_unusedPage, m_invalidPage, m_duplicatePage, m_chainAnalysisPage }
            };

            var mainLayout = new TableLayout { Padding = IxdeTo.EtoUtils.DialogPadding, Spacing = DefaultSpacingSize };
            mainLayout.Rows.Add(new TableRow(m_tabControl) { ScaleHeight = true });
            mainLayout.Rows.Add(
                new TableLayout
                {
                    Spacing = DefaultSpacingSize,
                    Rows = { new TableRow { Cells = { null, m_rescanBtn } }}
                }
            );

            Content = mainLayout;
        }

        /// <summary>
        /// Puts the unused-lines group and the unused-centers group in the two halves of a splitter
        /// on one page.
        /// </summary>
        private TabPage CreateUnusedPage()
        {
            // Unused Lines
            var unusedLinesLayout = new TableLayout { Padding = IxdeTo.EtoUtils.LayoutPadding, Spacing = DefaultSpacingSize };
            unusedLinesLayout.Rows.Add(
                new TableLayout
                {
                    Spacing = DefaultSpacingSize,
                    Rows = { new TableRow(m_noDependantsChk, m_otherCurvesChk, m_notInPartsChk, null) }
                }
            );
            // The list row scales in height, so extra space goes to the list and not to the
            // checkbox or button rows.
            unusedLinesLayout.Rows.Add(new TableRow(m_unusedLinesListBox) { ScaleHeight = true });
            unusedLinesLayout.Rows.Add(
                new TableLayout
                {
                    Spacing = DefaultSpacingSize,
                    Rows = { new TableRow(m_unusedLinesOkImg, m_unusedLinesOkLbl, null, m_unusedLinesDeleteSelectedtBtn, m_unusedLinesDeleteBtn) }
                }
            );
            m_unusedLinesBox.Content = unusedLinesLayout;

            // Unused Curves
            var unusedCentersLayout = new TableLayout { Padding = IxdeTo.EtoUtils.LayoutPadding, Spacing = DefaultSpacingSize};
            unusedCentersLayout.Rows.Add(new TableRow(m_unusedCentersListBox) { ScaleHeight = true });
            unusedCentersLayout.Rows.Add(
                new TableLayout
                {
                    Spacing = DefaultSpacingSize,
                    Rows = { new TableRow(m_unusedCentersOkImg, m_unusedCentersOkLbl, null, m_unusedCentersSelectBtn, m_unusedCentersDeleteBtn) }
                }
            );
            m_unusedCentersBox.Content = unusedCentersLayout;

            m_unusedSplitter.Panel1 = m_unusedLinesBox;
            m_unusedSplitter.Panel2 = m_unusedCentersBox;
            
            // UnusedPage
            TabPage borken = new TabPage()
            {
                ID = "unusedPage",
                Padding = IxdeTo.EtoUtils.LayoutPadding,
                Text = "Unused entities",
                Content = new TableLayout { Spacing = DefaultSpacingSize, Rows = { m_unusedSplitter } }
            };            

            return borken;
        }

        /// <summary>
        /// Places the degenerate-curve status row above a splitter that holds the invalid-nodes and
        /// non-planar groups.
        /// </summary>
        private TabPage CreateInvalidPage()
        {
            // Invalid Nodes
            var invalidNodesLayout = new TableLayout { Padding = IxdeTo.EtoUtils.LayoutPadding, Spacing = DefaultSpacingSize };
            invalidNodesLayout.Rows.Add(new TableRow(m_invalidNodesListBox) { ScaleHeight = true });
            invalidNodesLayout.Rows.Add(
                new TableLayout
                {
                    Spacing = DefaultSpacingSize,
                    Rows = { new TableRow(m_invalidNodesOkImg, m_invalidNodesOkLbl, null, m_invalidNodesDeleteBtn) }
                }
            );
            m_invalidNodesGroupBox.Content = invalidNodesLayout;


            // Degenerate Curves
            m_degenerateCurvesBox.Content =
                new TableLayout
                {
                    Padding = IxdeTo.EtoUtils.LayoutPadding,
                    Spacing = DefaultSpacingSize,
                    Rows = { new TableRow { Cells = { m_degenerateCurvesOkImg, m_degenerateCurvesLbl, null, m_degenearateSelectBtn, m_degenerateDeleteBtn } } }
                };

            // Non Planar Curves
            var nonplanarCurvesLayout = new TableLayout { Padding = IxdeTo.EtoUtils.LayoutPadding, Spacing = DefaultSpacingSize };
            nonplanarCurvesLayout.Rows.Add(new TableRow(m_nonplanarCurvesListBox) { ScaleHeight = true });
            nonplanarCurvesLayout.Rows.Add(
                new TableLayout
                {
                    Spacing = DefaultSpacingSize,
                    Rows = { new TableRow(m_nonplanarCurvesOkImg, m_nonplanarCurvesOkLbl, null, m_nonplanarCurvesProjectBtn, m_nonplanarCurvesSelectBtn, m_nonplanarCurvesDeleteBtn) }
                }
            );
            m_nonplanarCurvesBox.Content = nonplanarCurvesLayout;

            m_invalidSplitter.Panel1 = m_invalidNodesGroupBox;
            m_invalidSplitter.Panel2 = m_nonplanarCurvesBox;

            // Invalid Lines
            TabPage brokenEntities = new TabPage()
            {
                ID = "invalidPage",
                Padding = IxdeTo.EtoUtils.DialogPadding,
                Text = "Invalid entities",
                Content = new TableLayout { Spacing = DefaultSpacingSize, Rows = { m_degenerateCurvesBox, m_invalidSplitter } }
            };

            return brokenEntities;
        }

        /// <summary>
        /// A single group box holding the duplicates grid, with status, checkbox and merge buttons
        /// underneath.
        /// </summary>
        private TabPage CreateDuplicatesPage()
        {
            var dependantsLayout = new TableLayout { Padding = IxdeTo.EtoUtils.LayoutPadding, Spacing = DefaultSpacingSize };
            dependantsLayout.Rows.Add(new TableRow(m_duplicatesGrid) { ScaleHeight = true });
            dependantsLayout.Rows.Add(
                new TableLayout
                {
                    Spacing = DefaultSpacingSize,
                    Rows = { new TableRow { Cells = { m_moveDependantsOkImg, m_moveDependantsLbl, null, m_mergeBaseCurvesChk, m_mergeSelDependantsBtn, m_mergeAllDependantsBtn } } }
                }
            );
            m_duplicatesGroupBox.Content = dependantsLayout;

            TabPage duplicateEntities = new TabPage()
            {
                ID = "duplicatePage",
                Padding = IxdeTo.EtoUtils.DialogPadding,
                Text = "Duplicate entities",
                Content = new TableLayout { Spacing = DefaultSpacingSize, Rows = { m_duplicatesGroupBox } }
            };

            return duplicateEntities;
        }

        /// <summary>
        /// The chains grid takes the scaling row; below it the status marker and the conduit,
        /// refresh, isolate, go-to-part and master buttons.
        /// </summary>
        private TabPage CreateChainAnalysisPage()
        {
            TabPage brokenChainsTab = new TabPage
            {
                ID = "chainsPage",
                Text = "Chain analysis",
                Padding = IxdeTo.EtoUtils.DialogPadding,
                Content =
                    new TableLayout
                    {
                        Spacing = DefaultSpacingSize,
                        Rows =
                        {
                            new TableRow(m_chainsGrid) { ScaleHeight = true },
                            new TableLayout
                            {
                                Spacing = DefaultSpacingSize,
                                Rows = { new TableRow { Cells = { m_chainsOkImg, m_chainsOkLbl, null,
                                                                  m_enableConduitBtn, m_refreshChainsBtn, m_isolateBtn, m_goToPartBtn, m_toggleMaster } } }
                            }
                        }
                    }
            };
            return brokenChainsTab;
        }
        #endregion
    }
}
