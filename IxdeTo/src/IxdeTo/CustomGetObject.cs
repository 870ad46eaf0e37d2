using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

using System; 
using System.Collections.Generic;

namespace IxdeTo
{
    /// <summary>Helper functions for command-getting that keeps track of command history.</summary>
    public class CustomGetObject : IDisposable
    {
        private GetObject m_getter = new GetObject();
        private RunMode m_mode;
        /// <summary>The document the command will run in.</summary>
        private Rhino.RhinoDoc m_doc;
        /// <summary>List of the objects that were selected by the command.</summary>
        private List<ObjRef> m_objects = new List<ObjRef>();
        /// <summary>Object reference of object selected by the user.</summary>
        private RhinoObject m_obj;
        /// <summary>Object selection point.</summary>
        private double m_selectionParam;
        /// <summary>Option for changing the selection parameter value.</summary>
        private OptionDouble m_paramOpt = new OptionDouble(0);
        /// <summary>Whether or not the user is able to undo selection.</summary>
        private bool m_enableUndo;
        /// <summary>
        /// Static, so the notch and smooth choices carry from one chain command to the next within
        /// the session.
        /// </summary>
        private static bool s_toogleNotch = false;
        private static bool s_toggleSmooth = false;

        /// <summary>Initializes an instance of this class in the given document.</summary>
        public CustomGetObject(Rhino.RhinoDoc doc, RunMode mode = RunMode.Interactive)
        {
            m_doc = doc;
            m_getter.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            m_getter.SubObjectSelect = false;
            // Undo is requested on the getter here; the m_enableUndo flag only decides whether an
            // Undo result is passed back to the caller or swallowed.
            m_getter.AcceptUndo(true);
            m_mode = mode;
        }

        public void EnableTransparentCommands(bool enable)
        {
            m_getter.EnableTransparentCommands(enable);
        }

        /// <summary>Gets the curve selection parameter.</summary>
        public double SelectionParam { get { return m_selectionParam; } }

        /// <summary>Gets the curve object selected by the GetObject call.</summary>
        public RhinoObject Obj
        {
            get
            {
                // This occurs, for example, when getter.CustomGeometryFilter is used.
                if (m_obj == null && m_objects.Count > 0)
                {
                    return m_objects[0].Object();
                }
                return m_obj;
            }
        }

        /// <summary>Whether or not any pre-selected objects are to be deselected before the user is asked to select objects.</summary>
        public bool DeselectAllBeforePostSelect {
            set { m_getter.DeselectAllBeforePostSelect = value; }
            get { return m_getter.DeselectAllBeforePostSelect; }
        }

        /// <summary>Whether or not objects were pre-selected</summary>
        public bool ObjectsWerePreselected { get { return m_getter.ObjectsWerePreselected; } }

        /// <summary>A list of CurveObjects; the socalled selection set.</summary>
        public List<CurveObject> ObjectList
        {
            get
            {
                List<CurveObject> objs = new List<CurveObject>();
                if (m_objects.Count > 0)
                {
                    foreach (var o in m_objects)
                    {
                        // A referenced object that is not a CurveObject is added as null, so the
                        // list can hold nulls when the geometry filter allows other types.
                        objs.Add(o.Object() as CurveObject);
                    }
                    return objs;
                }

                return objs;
            }
        }

        /// <summary>
        /// Returns the node selected via Get(), or null if no object has currently been selected.
        /// Like all get result below, this should only be called if the return value of the 
        /// call to this class's Get or GetMultiple method indicated that an object had actually been
        /// chosen
        /// </summary>
        /// <param name="acquire">if acquire is true, the node will be initialized on demand</param>
        /// <returns></returns>
        public PatternNode GetNode(bool acquire = true)
        {
            RhinoObject obj = Obj;
            if (obj == null)
            {
                return null;
            }
            return GetActualNode(obj, acquire);
        }

        /// <summary>
        /// Returns list of nodes selected via GetMultiple, or an empty list if no object had thus
        /// far been chosen, or none of the selected objects had valid nodes.
        /// </summary>
        /// <param name="acquire">if true, the node will be initialized on demand</param>
        /// <returns></returns>
        public List<PatternNode> GetNodes(bool acquire = true)
        {
            List<PatternNode> nodes = new List<PatternNode>();
            foreach (CurveObject obj in ObjectList)
            {
                PatternNode node = GetActualNode(obj, acquire);
                // The same node can back several selected objects, so duplicates are dropped; with
                // acquire false a missing node comes back as null, and the first null is kept
                // once.
                if (!nodes.Contains(node))
                {
                    nodes.Add(node);
                }
            }

            return nodes;
        }

        /// <summary>
        /// Like GetNode except gets the node for a selected object from a
        /// list of objects.
        /// </summary>
        /// <param name="index">0 based index of the ObjRef we're interested in...</param>
        /// <param name="acquire">if true, the node will be initialized on demand</param>
        /// <returns>the node of the object at a given index</returns>
        public PatternNode GetNodeAt(int index, bool acquire = true)
        {
            // Throws on an index outside 0..ObjectCount-1 rather than returning null.
            RhinoObject obj = ObjectAt(index).Object();
            if (obj == null)
            {
                return null;
            }
            return GetActualNode(obj, acquire);
        }

        /// <summary>
        /// Gets the node for the specified rhinoObject, either acquiring it on demand or looking it
        /// up by id and by the object's multi-object user data.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="acquire"></param>
        /// <returns></returns>
        private PatternNode GetActualNode(RhinoObject obj, bool acquire)
        {
            RhinoDoc doc = obj.Document;

            if (acquire)
            {
                return NodeRegistry.AcquireNode(doc, obj);
            }
            else
            {
                // look for a node with the specified actual RhinoId
                PatternNode node = NodeRegistry.Get(doc, obj.Id);
                // A node registered under the object's id takes priority over one stored in user
                // data.
                if (node != null && node.IsValid) { return node; }

                // do we have a valid instance of the node stored with the object's user data,
                // as in the case of virtual nodes?
                node = MultiObjectUserData.GetMultiObjectNode(obj);
                if (node != null && node.IsValid) { return node; }
            }

            return null;
        }

        /// <summary>A call to AcceptNothing(true) permits the user to continue without making a selection.</summary>
        public void AcceptNothing(bool v)
        {
            m_getter.AcceptNothing(v);
        }

        /// <summary>Sets whether the command is transacted.</summary>
        /// <param name="v">The value.</param>
        public void AcceptUndo(bool v)
        {
            // Note that the configuration of undo comes much earlier for us in CustomGetObject
            // in contrast to other conventional RhinoCommon uses (or so it seems to me)
            m_enableUndo = true; 
        }

        /// <summary>
        /// Sets the boolean "preselect" state.
        /// </summary>
        /// <param name="v">Boolean value.</param>
        /// <param name="ignoreUnacceptablePreselect">Whether or not unacceptable preselected objects are ignored.</param>
        public void EnablePreSelect(bool v, bool ignoreUnacceptablePreselect)
        {
            m_getter.EnablePreSelect(v, ignoreUnacceptablePreselect);
        }

        /// <summary>
        /// Changes the object selection filter to <paramref name="filter"/>.
        /// </summary>
        /// <param name="filter">New filter to use on object selection.</param>
        public void ChangeGeometryFilter(Rhino.DocObjects.ObjectType filter)
        {
            m_getter.GeometryFilter = filter;
        }

        /// <summary>
        /// Changes the prompt to <paramref name="message"/> when selecting objects.
        /// </summary>
        /// <param name="message">New prompt message.</param>
        public void SetCommandPrompt(string message)
        {
            m_getter.SetCommandPrompt(message);
        }

        /// <summary>
        /// GetObject.Dispose
        /// </summary>
        public void Dispose() 
        {
            m_getter.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clears the preselect option.
        /// </summary>
        public void DisablePreSelect()
        {
            m_getter.DisablePreSelect();
        }

        /// <summary>
        /// Specifies whether or not to clear any objects that were preselected.
        /// </summary>
        /// <param name="v">A boolean value.  True means don't clear preselections</param>
        public void EnableClearObjectsOnEntry (bool v)
        {
            m_getter.EnableClearObjectsOnEntry(v);
        }

        /// <summary>
        /// Specifies if elements are unselected after getting a non-cancel result. This is
        /// useful when performing transformations
        /// </summary>
        /// <param name="v">A boolean value.  True means yes unselect on exit</param>
        public void EnableUnselectObjectsOnExit(bool v)
        {
            m_getter.EnableUnselectObjectsOnExit(v);
        }

        /// <summary>
        /// Adds an option to read in a double.  
        /// </summary>
        /// <param name="v">The string to show for the user</param>
        /// <param name="doubleOpt"></param>
        public void AddOptionDouble(string v, ref OptionDouble doubleOpt)
        {
            m_getter.AddOptionDouble(v, ref doubleOpt);
        }

        /// <summary>
        /// Adds an option to read in an integer.  
        /// </summary>
        /// <param name="v">The string to show for the user</param>
        /// <param name="intOpt"></param>
        public void AddOptionInteger(string v, ref OptionInteger intOpt)
        {
            m_getter.AddOptionInteger(v, ref intOpt);
        }

        /// <summary>
        /// Adds an option to read in an boolean.
        /// </summary>
        /// <param name="v">The string to show for the user</param>
        /// <param name="boolOpt"></param>
        public void AddOptionToggle(string v, ref OptionToggle boolOpt)
        {
            m_getter.AddOptionToggle(v, ref boolOpt);
        }

        /// <summary>
        /// Add a list of enums as a list-type option. Enums must be defined in a contiguous block,
        /// so it is best to set this up with vlaues starting at 0. Getting the answer back from the
        /// command line will return an int which you can use to index into your enum list.
        /// </summary>
        /// <typeparam name="T">Should be an enum!</typeparam>
        /// <param name="v"></param>
        /// <param name="initialValue"></param>
        /// <returns></returns>
        public int AddOptionEnumList<T>(string v, T initialValue) where T : struct, IConvertible
        {
            return m_getter.AddOptionEnumList(v, initialValue);
        }

        /// <summary>
        /// Clears command options.  
        /// </summary>
        public void ClearCommandOptions()
        {
            m_getter.ClearCommandOptions();
        }

        /// <summary>
        /// The command option index.
        /// </summary>
        /// <returns>The option index.</returns>
        public int OptionIndex()
        {
            return m_getter.OptionIndex();
        }

        /// <summary>
        /// Get the value of an enum list option index from the enum class 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns>value of the enum type requested or default</returns>
        public T GetSelectedEnumValue<T>() where T : struct, IConvertible
        { 
            return m_getter.GetSelectedEnumValue<T>();
        }

        public bool GroupSelect 
        { 
            set { m_getter.GroupSelect = value; } 
        }

        public GetResult GetMultiple(int minNumber, int maxNumber)
        {
            // Clearing first means a cancel or an option result leaves ObjectCount at zero instead
            // of returning the previous picks.
            m_objects.Clear();

            // Do get the objects
            GetResult result = m_getter.GetMultiple(minNumber, maxNumber);

            // Continue getting input from the command line next time if it's an undo operation
            while (result == GetResult.Undo && !m_enableUndo)
                result = m_getter.GetMultiple(minNumber, maxNumber);


            // If it's an object operation, add the objects adding the count
            if (result == GetResult.Object)
            {
                Logger.Info("Got multiple rhino objects");
                for(int i=0; i<m_getter.ObjectCount; i++)
                {
                    ObjRef oref = m_getter.Object(i);
                    m_objects.Add(oref);
                    Logger.Info("Object [" + i.ToString() + "]: " + oref.ObjectId.ToString());
                }

            }


            return result;
        }

        /// <summary>
        /// Gets the number of objects that were picked.
        /// </summary>
        /// <returns></returns>
        public int ObjectCount { get { return m_objects.Count; } }

        /// <summary>
        /// Gets the object reference at the specified index.
        /// </summary>
        /// <param name="index">Index of the object reference to get.</param>
        /// <returns></returns>
        public ObjRef ObjectAt(int index)
        {
            return m_objects[index];
        }

        /// <summary>
        /// Gets a command option input.
        /// </summary>
        /// <returns></returns>
        public GetResult Get()
        {
            if (m_mode == RunMode.Scripted)
            {
                // In scripted runs a "Param" option lets the pick parameter be typed in; an option
                // is added again on each call.
                AddOptionDouble("Param", ref m_paramOpt);
            }

            GetResult result = m_getter.Get();

            // Keep trying to get a result if it's an undo operation
            while (result == GetResult.Undo && !m_enableUndo) 
                result = m_getter.Get();

            // Handle option results
            while ( result == GetResult.Option)
            {
                // Pass around a param value change, which is how use can change the step number using the change param option
                if (m_getter.Option().EnglishName == "Param")
                {
                    m_selectionParam = m_paramOpt.CurrentValue;
                    result = m_getter.Get();
                }
                // user used a secondary option, so we pass around to the outher command
                else
                {
                    break;
                }
            }

            if (result == GetResult.Object)
            {
                RhinoObject obj = m_getter.Object(0).Object();
                Logger.Info("Got one rhino oject: " + obj.Id);
                
                PatternNode node = NodeRegistry.Get(m_doc, obj.Id);
                
                // Picking a virtual-view node redirects m_obj to its parent object, so Obj can
                // differ from the object the user clicked on.
                if (node != null && node.SupportSemantic(NodeSemantic.VirtualView))
                {
                    m_obj = Utility.FindObject(m_doc, node.ParentObjectId);
                }
                else
                {
                    m_obj = obj;
                }
                
                // The curve parameter is read only for interactive picks; otherwise
                // m_selectionParam keeps the typed "Param" value or the value from an earlier
                // pick.
                if (m_getter.Object(0).SelectionMethod() != SelectionMethod.Other)
                {
                    m_getter.Object(0).CurveParameter(out m_selectionParam);
                }

                return result;
            }
            
            return result;
        }

        public GetResult GetChainHints(ChainCurveNode chainNode, PreviewConduit preview = null)
        {
            DisablePreSelect();
            AcceptNothing(true);
            AcceptUndo(true);

            // Notch collection and closing-corner smoothing apply only to boundary chains.
            Boolean isBoundary = chainNode is BoundaryNode;

            foreach (PatternNode chain in NodeRegistry.GetAllActive<ChainCurveNode>(m_doc))
            {
                if (preview != null && chain.IsVisible)
                {
                    if (chain is BoundaryNode boundary)
                    {
                        // Existing visible chains are drawn for reference while picking, with
                        // boundaries and plain chains in separate lists.
                        preview.BoundCurves.Add(boundary.GetCachedCurve(""));
                    }
                    else
                    {
                        preview.ChainCurves.Add(chain.GetCachedCurve(""));
                    }
                }
                    
            }

            m_doc.Views.Redraw();

            OptionToggle notchOption = new OptionToggle(s_toogleNotch, I18n.Tr("No"), I18n.Tr("Yes"));
            OptionToggle smoothOption = new OptionToggle(s_toggleSmooth, I18n.Tr("No"), I18n.Tr("Yes"));

            if (isBoundary)
            {
                AddOptionToggle(I18n.Tr("AddNotches"), ref notchOption);
            }
            AddOptionToggle(I18n.Tr("AddSmooth"), ref smoothOption);

            GetResult result = GetResult.Nothing;
            // The two stacks move together: each pushed object has a matching parameter, with 0
            // for smooth corners, so an Undo removes one hint per step.
            Stack<double> selectionStack = new Stack<double>();
            Stack<RhinoObject> rhinoObjectStack = new Stack<RhinoObject>();

            bool isKeepGetting = true;

            while (isKeepGetting)
            {
                result = Get();

                if (result == GetResult.Object)
                {
                    // Picking the chain's own object would make it depend on itself, so the pick
                    // is skipped.
                    if (Obj.Id == chainNode.RhinoId)
                    {
                        continue;
                    }

                    if (MultiObjectUserData.GetMultiObjectNode(Obj) != null)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Selected object cannot be used"));
                        continue;
                    }

                    SmoothCornerNode potentialSmooth = NodeRegistry.Get<SmoothCornerNode>(Obj.Document, Obj.Id);

                    if (potentialSmooth != null)
                    {
                        // A smooth corner that already depends on this chain would form a cycle,
                        // so it is refused.
                        if (chainNode.IsDownwardDependant(potentialSmooth))
                        {
                            Logger.Warning("Cannot add a smooth to the chain as it is a dependant of the chain itself");
                            continue;
                        }
                    }

                    if (smoothOption.CurrentValue)
                    {
                        // A connecting corner needs a previous pick, so the first pick never adds
                        // a smooth corner.
                        if (rhinoObjectStack.Count != 0)
                        {
                            RhinoObject smooth = AddSmooth(
                                chainNode,
                                m_doc,
                                Obj,
                                rhinoObjectStack.Peek()
                                );
                            
                            if (smooth != null)
                            {
                                rhinoObjectStack.Push(smooth);
                                selectionStack.Push(0);
                            }
                            
                        }
                    }

                    // The smooth corner is pushed before this object, so the corner's hint falls
                    // between the previous curve and this one in the chain.
                    rhinoObjectStack.Push(Obj);
                    selectionStack.Push(SelectionParam);
                    chainNode.PushHint(Obj.Id, SelectionParam);

                    if (isBoundary)
                    {
                        if (notchOption.CurrentValue)
                        {
                            AddNotches(chainNode, m_doc, Obj);
                        }
                    }

                    if (preview != null)
                    {
                        preview.PointsToDraw.Clear();
                        // this is the temporary geometry now to draw!
                        Curve tempCurve = chainNode.CreateGeometry(preview.PointsToDraw, "", false, ChainCurveNode.Include.All);
                        // When a boundary closes, the corner between the last pick and the first
                        // hint is added, which wraps the chain around.
                        if (isBoundary && 
                            tempCurve != null &&
                            tempCurve.IsClosed && 
                            smoothOption.CurrentValue &&
                            rhinoObjectStack.Count != 0
                            ){
                            ChainCurveNode.ChainHint firstChain = chainNode.Hints[0];

                            RhinoObject firstObject =
                                Utility.FindObject(m_doc, firstChain.RhinoId);
                            RhinoObject smooth = AddSmooth(
                                chainNode,
                                m_doc,
                                firstObject,
                                Obj
                                );
                            if (smooth != null)
                            {
                                rhinoObjectStack.Push(smooth);
                                selectionStack.Push(0);
                            }
                        }

                        preview.PointsToDraw.Clear();
                        // Geometry is rebuilt because a closing corner may have just been added to
                        // the hints.
                        Curve nonRecursiveGeometry = chainNode.CreateGeometry(preview.PointsToDraw, "", false, ChainCurveNode.Include.All);
                        if (nonRecursiveGeometry != null)
                        {
                            preview.CurveToDraw = nonRecursiveGeometry;
                            m_doc.Views.Redraw(); 
                        }
                    }
                }

                if (result == GetResult.Undo)
                {
                    if (rhinoObjectStack.Count > 0)
                    {
                        // We've previously done at least one get...
                        RhinoObject removedObject = rhinoObjectStack.Pop();
                        double selection = selectionStack.Pop();
                        // PushHint toggles: pushing the popped hint with its own parameter takes it
                        // back out of the chain (the hint too, when that was its last parameter).
                        // The true flag passed to CreateGeometry below differs from the false used
                        // on a normal pick.
                        chainNode.PushHint(removedObject.Id, selection);

                        if (preview != null)
                        {
                            preview.PointsToDraw.Clear();
                            Curve tempCurve = chainNode.CreateGeometry(preview.PointsToDraw, "", true, ChainCurveNode.Include.All);
                            preview.CurveToDraw = tempCurve;
                            m_doc.Views.Redraw();
                        }

                    }
                }

                if (result == GetResult.Nothing)
                {
                    // The toggle states are remembered only when picking ends with Enter; a cancel
                    // leaves the earlier values.
                    s_toogleNotch = notchOption.CurrentValue;
                    s_toggleSmooth = smoothOption.CurrentValue;
                    isKeepGetting = false;
                }

                if (result == GetResult.Cancel)
                {
                    isKeepGetting = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Adds the visible smooth corner that joins <paramref name="lastObj"/> to <paramref name="thisObj"/>
        /// as a hint of the chain, or returns null if there is none.
        /// </summary>
        /// <param name="chainNode"></param>
        /// <param name="doc"></param>
        /// <param name="thisObj"></param>
        /// <param name="lastObj"></param>
        /// <returns></returns>
        static private RhinoObject AddSmooth(
            ChainCurveNode chainNode,
            RhinoDoc doc,
            RhinoObject thisObj,
            RhinoObject lastObj
            )
        {
            PatternNode lastNode = NodeRegistry.Get(doc, lastObj.Id);

            if (lastNode != null)
            {
                // Only the first visible corner that joins the two curves, in either order, is
                // used.
                foreach (SmoothCornerNode smoothNode in lastNode.GetDependants<SmoothCornerNode>(true))
                {
                    bool isAttached =
                        smoothNode.CurveAId == thisObj.Id ||
                        smoothNode.CurveBId == thisObj.Id;

                    // The non-short-circuit & evaluates both sides, which are plain booleans, so
                    // the result matches &&.
                    if (smoothNode.IsVisible & isAttached)
                    {
                        RhinoObject smooth = Utility.FindObject(doc, smoothNode.RhinoId);
                        chainNode.PushHint(smoothNode.RhinoId, 0);
                        return smooth;
                    }
                }
            }
            return null;
        }

        static private void AddNotches(
            ChainCurveNode chainNode,
            RhinoDoc doc,
            RhinoObject obj
        )
        {
            PatternNode node = NodeRegistry.Get(doc, obj.Id);
            if (node == null)
                return;
            // Notches already among the chain's ancestors are skipped so that none is hinted
            // twice.
            List<PatternNode> selectAncestors = chainNode.GatherAncestors();
            foreach (NotchNode notched in node.GetDependants<NotchNode>(true))
            {
                RhinoObject notchObject = Utility.FindObject(doc, notched.RhinoId);

                if (notchObject != null && notched.IsVisible)
                {
                    bool isInHints = false;
                    foreach (PatternNode ancestor in selectAncestors)
                    {
                        if (ancestor is NotchNode inputNotch)
                        {
                            if (notched.RhinoId == inputNotch.RhinoId)
                            {
                                isInHints = true;
                                break;
                            }
                        }
                    }

                    if (!isInHints)
                    {
                        // Notches are hinted with parameter 0 and are not pushed on the undo
                        // stacks, so an Undo step does not remove them.
                        chainNode.PushHint(notchObject.Id, 0);
                    }

                }
            }
        }
    }
}
