/*
 * Keeps a static registry of pattern nodes for each document, keyed by Rhino object id, along with
 * a matching table of listeners keyed by the id of the node they watch. It routes Rhino document
 * events (replace, delete, restore, unlock, visibility, linetype, color and layer changes) to the
 * node registered for the affected object. Nodes enter through RegisterNode or AcquireNode, which
 * can also attach them to the document's active parts. The query methods filter the registry by
 * validity, visibility, type, semantic or grade-like group. After a load, ReevaluateAllNodes
 * checks each node against its Rhino object and its ancestors, drops the invalid ones, and
 * evaluates base curves and their children in reverse breadth-first order. Init runs a license
 * check and sets a flag so that later calls return at once, and CloseDocument discards all state
 * held for a document.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using IxdeTo.Parts;
using System.IO;
using netDxf;
using Rhino.FileIO;
using System.Drawing;
using Rhino.UI;
using Eto;
using System.Collections;
using Eto.Forms;
using IxdeTo.Grade;
using JalriMex;
using Rhino.UI.Gumball;
using Rhino.UI.Controls;
using netDxf.Entities;

namespace IxdeTo
{
    /// <summary>
    /// Holds only static state, so every open document shares these tables, separated by the uint
    /// document id from Utility.GetIdFromDoc.
    /// </summary>
    public static class NodeRegistry
    {
        /// <summary>
        /// Document id, then node id, then node. The inner key is normally the node's RhinoId.
        /// InternalRegisterNode throws rather than overwrite an existing key, so each id maps to
        /// exactly one node per document.
        /// </summary>
        static Dictionary<uint, Dictionary<Guid, PatternNode>> m_patternNodes = new Dictionary<uint, Dictionary<Guid, PatternNode>>();
        /// <summary>
        /// Document id, then watched node id, then listener Id, then listener. Keying the innermost
        /// level by listener Id is what lets ListenTo reject a second registration of the same
        /// listener for the same node.
        /// </summary>
        static Dictionary<uint, Dictionary<Guid, Dictionary<Guid, INodeListener>>> m_listeners = new Dictionary<uint, Dictionary<Guid, Dictionary<Guid, INodeListener>>>();

        /// <summary>
        /// Set only on the successful path of Init; once true, Init returns true without checking
        /// again.
        /// </summary>
        static bool s_alreadyInitialized = false;

        public static bool IsImporting { get; set; } = false;

        /// <summary>
        /// SetCurrentDoc shifts the current id into this field, so the two differ only right after
        /// a switch. Example: calls with 3 then 5 give prev 3 and current 5, which reads as
        /// loading; a second call with 5 gives prev 5 and current 5, which does not.
        /// </summary>
        static uint s_prevDocId = 0;
        static uint s_currentDocId = 0;

        public static void SetCurrentDoc(uint docId, bool importing)
        {
            s_prevDocId = s_currentDocId;
            s_currentDocId = docId;
            // The importing flag is stored as given, independently of whether the document id
            // changed.
            IsImporting = importing;
        }

        public static bool IsDocumentLoadingOrImporting
        {
            get
            {
                // True while an import is flagged, or until SetCurrentDoc is called again with the
                // same id as the previous call.
                return IsImporting || s_prevDocId != s_currentDocId;
            }
        }

        public static uint CurrentDocId
        {
            get
            {
                return s_currentDocId;
            }
        }

        /// <summary>
        /// Returns true and sets the initialized flag only when licenseOk is still true at the end.
        /// On failure, errorMessage gets a SERIAL line followed by a translated description and
        /// whatever detail the checker placed in dataInfo.
        /// </summary>
        public static bool Init(ref string errorMessage)
        {
            if (s_alreadyInitialized) return true;

            List<string> failedModules;
            string serialNumber = "";
            // The checker is given the parent directory of Utility.AppPath, not AppPath itself.
            string appPath = System.IO.Directory.GetParent(Utility.AppPath).FullName;
            List<string> productsIds = new List<string>();
                              // Product identifiers handed to the license checker as the set to
                              // validate.
                              productsIds.Add("jp-evergreen");
                              productsIds.Add("jp-pattcost");
                              productsIds.Add("jp-macos");

            JalriMex.LicenseChecker licenseChecker = new LicenseChecker(appPath, productsIds, I18n.Instance, Logger.Instance);

            bool licenseOk = true;
            string dataInfo = "";
            try
            {
                if (!licenseChecker.CheckLicense(ref dataInfo))
                {
                    licenseOk = false;
                    // Called before the data file is read back below, so the values read
                    // afterwards follow this update.
                    Utility.UpdateLicenseDataFile(false, 45);

                    //Check for exiting
                    DateTime expDateLine = DateTime.Now;
                    int electronicMode = 0;
                    int expCode = -1;
                    int sampleFiles = -1;
                    // ReadLicenseDataFile fills the ref arguments. When it returns false, the
                    // expiry test below is skipped entirely and the defaults of -1 and the current
                    // time are never looked at.
                    bool check = Utility.ReadLicenseDataFile(ref serialNumber, ref expCode, ref expDateLine, ref electronicMode, ref sampleFiles);
                    if (check == true)
                    {
                        DateTime currentTime = DateTime.Now;
                        // Both conditions must hold. Example: a code of 1 with an expiry date of
                        // yesterday logs the error and writes the file, while a future expiry date
                        // or any other code writes nothing.
                        if (expCode == 1 /*Eval*/ && currentTime > expDateLine)
                        {
                            Logger.Error("Eval license expired");
                            // Writes, or overwrites, a text file named erase.me in the directory
                            // above Utility.AppPath.
                            File.WriteAllText(Path.Combine(Utility.AppPath, "..", "erase.me"), "Evaluation is finished.");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Reached only when CheckLicense throws. A non-null result from OfflineCheck
                // replaces the message and fails Init; a null result leaves licenseOk as it was
                // and falls through to the test below.
                errorMessage = licenseChecker.OfflineCheck(out failedModules);

                if (errorMessage != null)
                {
                    // serialNumber is still empty here unless ReadLicenseDataFile ran and filled
                    // it before the exception.
                    errorMessage = "SERIAL: " + serialNumber.ToString() + "\n";
                    errorMessage += I18n.Tr("Tampering detected") + ": " + dataInfo + "\nEXCCODE:" + exception.Message;
                    return false;
                }
            }

            // licenseOk becomes false only when CheckLicense returned false without throwing.
            if (licenseOk)
            {
                // Because the flag is set right after, AppWatchDog.Init runs at most once for as
                // long as Init keeps returning true.
                AppWatchDog.Init();
                s_alreadyInitialized = true;
                return true;
            }

            // Reached after CheckLicense returned false, whether or not the eval expiry branch
            // above ran.
            errorMessage = "SERIAL: " + serialNumber.ToString() + "\n";
            errorMessage += I18n.Tr("Some issues with your license have been detected.") + "\n" + dataInfo;
            return false;
        }

        /// <summary>
        /// Public entry point that defaults to attaching the node to the active parts, whereas
        /// AcquireNode defaults to not attaching.
        /// </summary>
        public static void RegisterNode(PatternNode node, bool addToActivePart = true)
        {
            InternalRegisterNode(node, addToActivePart);
        }

        /// <summary>
        /// Marks the node valid and files it under its DocId, creating the inner dictionary for the
        /// first node of a document. It throws on an empty RhinoId or a duplicate id. The part
        /// attachment below runs only after the insert has succeeded.
        /// </summary>
        static void InternalRegisterNode(PatternNode node, bool addToActivePart)
        {
            if (node.RhinoId == Guid.Empty)
                throw new Exception("Cannot add a ZERO guid node to the registry");

            node.IsValid = true;
            if (m_patternNodes.ContainsKey(node.DocId))
            {
                if (m_patternNodes[node.DocId].ContainsKey(node.RhinoId))
                    throw new Exception("Cannot add the object to the document, duplicated id");

                m_patternNodes[node.DocId].Add(node.RhinoId, node);
            }
            else
            {
                m_patternNodes.Add(node.DocId, new Dictionary<Guid, PatternNode>());
                m_patternNodes[node.DocId].Add(node.RhinoId, node);
            }

            // Hatch nodes are registered but never added to parts, whatever addToActivePart says.
            bool isMarkerHatch = node is HatchNode;
            if (addToActivePart && !isMarkerHatch && PartManager.ExistsForDoc(node.DocId))
            {
                var parts = PartManager.AcquireFromDocId(node.DocId);
                foreach (var part in parts.GetActiveParts())
                {
                    // Grade point nodes named after the upper or sole center stay out of parts.
                    // Any other grade point, and every other node type, is added to each active
                    // part in turn.
                    GradePointNode gpn = node as GradePointNode;
                    if (gpn == null
                        || (gpn.CenterName != GradeCenter.UpperCenterName
                        && gpn.CenterName != GradeCenter.SoleCenterName))
                    {
                        part.AddNode(node);
                        // With several active parts, IsUpper ends with the value of the last part
                        // in GetActiveParts.
                        node.IsUpper = part.IsUpper;
                    }
                }
            }
        }

        /// <summary>
        /// Calls ChangeId on each node, passing the whole list and the substitution map, and then
        /// remaps the multi-object user data on objs. A null entry stops the loop with false; nodes
        /// already processed keep their new ids, and the user data is not remapped.
        /// </summary>
        public static bool ReassignIds(List<PatternNode> nodes, List<File3dmObject> objs, Dictionary<Guid, Guid> substitutedIds)
        {
            foreach (var node in nodes)
            {
                if (node == null)
                {
                    Logger.Error("Node to import should not be null");
                    return false;
                }
                node.ChangeId(nodes, substitutedIds);
            }

            MultiObjectUserData.ReassignIds(objs, substitutedIds);

            return true;
        }

        /// <summary>
        /// Gathers the ids of the selected objects and runs the validity check before
        /// RemoveInvalidDependencies. That order lets the warning reflect the selection as it was
        /// before any dependency cleanup.
        /// </summary>
        public static void CheckSelectedObjects(RhinoDoc doc)
        {
            IEnumerable<RhinoObject> selectedObjs = doc.Objects.GetSelectedObjects(false, false);

            List<Guid> selectedIds = new List<Guid>();
            foreach (var obj in selectedObjs)
            {
                selectedIds.Add(obj.Id);
            }

            bool valid = PatternUtility.CheckValidity(doc, selectedIds);
            PatternUtility.RemoveInvalidDependencies(doc, selectedIds);

            if (!valid)
            {
                Dialogs.ShowMessage(I18n.Tr("Some pasted objects are not valid nodes. If you are trying to copy/paste objects with their dependencies, use Selective import instead."),
                                I18n.Tr("Invalid nodes"), ShowMessageButton.OK, ShowMessageIcon.Warning);
            }
        }

        /// <summary>
        /// Does nothing for a document with no registered nodes. Otherwise every node is reset,
        /// valid or not.
        /// </summary>
        static internal void CleanupTransientStates(uint docid)
        {
            if (m_patternNodes.ContainsKey(docid))
            {
                foreach (var obj in m_patternNodes[docid])
                    obj.Value.CleanupTransientStates();
            }
        }

        /// <summary>
        /// Walks every object in the document and, for registered nodes, drops dependant ids whose
        /// Rhino object can no longer be found. Returns true if at least one id was removed.
        /// </summary>
        static internal bool CleanupDependantReferences(RhinoDoc doc)
        {
            bool cleaned = false;
            foreach (var obj in doc.Objects)
            {
                PatternNode node = NodeRegistry.Get(doc, obj.Id);
                if (node != null)
                {
                    // Ids are collected first and removed afterwards, because removing from
                    // Dependant while enumerating it would break the enumeration.
                    HashSet<Guid> toErase = new HashSet<Guid>();

                    foreach (var depid in node.Dependant)
                    {
                        RhinoObject depobj = Utility.FindObject(doc, depid);
                        if (depobj == null)
                        {
                            toErase.Add(depid);
                            cleaned = true;
                        }
                    }

                    foreach (var id in toErase)
                        node.Dependant.Remove(id);
                }
            }

            return cleaned;
        }

        /// <summary>
        /// Calls SetVisibility only when the state actually differs, so repeated notifications with
        /// the same value do no work.
        /// </summary>
        internal static void NotifyObjectVisibilityChanged(RhinoObject rhinoObject, bool visible)
        {
            uint docid = Utility.GetIdFromDoc(rhinoObject.Document);
            if (m_patternNodes.ContainsKey(docid) && m_patternNodes[docid].ContainsKey(rhinoObject.Id))
            {
                PatternNode node = m_patternNodes[docid][rhinoObject.Id];
                if (node.IsVisible != visible)
                {
                    node.SetVisibility(visible);
                }
            }
        }

        /// <summary>
        /// Forwards the change to each dependant of the changed node rather than to the node
        /// itself. The document id comes from rhinoObject.Document, and dependant ids with no
        /// registered node are skipped through the null-conditional call.
        /// </summary>
        internal static void NotifyObjectLinetypeChanged(RhinoDoc document, RhinoObject rhinoObject, ObjectLinetypeSource source, int linetypeIndex)
        {
            uint docid = Utility.GetIdFromDoc(rhinoObject.Document);
            if (m_patternNodes.ContainsKey(docid) && m_patternNodes[docid].ContainsKey(rhinoObject.Id))
            {
                PatternNode node = m_patternNodes[docid][rhinoObject.Id];
                foreach (var depid in node.Dependant)
                {
                    NodeRegistry.Get(docid, depid)?.ParentLinetypeChanged(rhinoObject, source, linetypeIndex);
                }
            }
        }

        internal static void CloseDocument(RhinoDoc doc)
        {
            CloseDocument(Utility.GetIdFromDoc(doc));
        }

        /// <summary>
        /// Node and listener tables are removed together only when the document has node entries.
        /// The part manager's assessment token is cancelled before it is disposed and before the
        /// manager is removed. GradeProcessor.Clear runs in every case.
        /// </summary>
        internal static void CloseDocument(uint docid)
        {
            if (m_patternNodes.ContainsKey(docid))
            {
                m_patternNodes.Remove(docid);
                m_listeners.Remove(docid);
            }
            if (PartManager.ExistsForDoc(docid))
            {
                PartManager active = PartManager.AcquireFromDocId(docid);
                active.AssessCancelSource.Cancel(true);
                active.AssessCancelSource.Dispose();
                PartManager.RemoveFromDocId(docid);
            }
            GradeProcessor.Clear(docid);
        }

        /// <summary>
        /// Resolves which node owns the replaced object, updates grade centers and stacking if a
        /// grade processor exists, lets the node handle the replacement, and then may notify
        /// listeners.
        /// </summary>
        internal static void NotifyReplaceObject(RhinoReplaceObjectEventArgs e)
        {
            uint docid = Utility.GetIdFromDoc(e.Document);
            if (!m_patternNodes.ContainsKey(docid)) return;

            Guid nodeid = e.OldRhinoObject.Id;
            // A non-empty multi-object id takes precedence over the object's own id, so replacing
            // one member object reaches the node that owns the group.
            Guid multiNodeId = MultiObjectUserData.GetMultiObjectId(e.OldRhinoObject);
            if (multiNodeId != Guid.Empty)
                nodeid = multiNodeId;
            if (m_patternNodes[docid].ContainsKey(nodeid))
            {
                PatternNode node = m_patternNodes[docid][nodeid];
                if (GradeProcessor.ExistsForDoc(e.Document))
                {
                    var gProc = GradeProcessor.FromDocId(docid);
                    gProc.UpdateCentersPosition(e.Document, e.NewRhinoObject);
                    // Any existing stacking sizes cause a message box and a stack offset reset on
                    // every replace of a registered node.
                    if (gProc.GetAllStackingSizes().Count != 0)
                    {
                        Dialogs.ShowMessage(I18n.Tr("You replaced an object, stacking will be reset"), I18n.Tr("Stacking reset"), ShowMessageButton.OK, ShowMessageIcon.Information);
                        gProc.ResetStackOffset();
                    }
                }

                node.ObjectReplaced(e.Document, e.OldRhinoObject, e.NewRhinoObject);

                // Listeners are told only when the new object's runtime serial number is not lower
                // than the old one's. In a replace where the new serial is the lower one,
                // ObjectReplaced still runs but no listener is notified.
                if (e.OldRhinoObject.RuntimeSerialNumber <= e.NewRhinoObject.RuntimeSerialNumber && m_listeners.ContainsKey(docid) && m_listeners[docid].ContainsKey(nodeid))
                {
                    foreach (var listener in m_listeners[docid][nodeid])
                        listener.Value.ConnectedNodeChanged(node);
                }
            }
        }

        /// <summary>
        /// The node callback runs only for registered objects, but grade centers are updated for
        /// any deleted object in a document that has a grade processor.
        /// </summary>
        internal static void NotifyDeleteObject(RhinoDoc doc, RhinoObject obj)
        {
            uint docid = Utility.GetIdFromDoc(doc);
            Guid nodeid = obj.Id;
            if (m_patternNodes.ContainsKey(docid) && m_patternNodes[docid].ContainsKey(nodeid))
            {
                m_patternNodes[docid][nodeid].ObjectDeleted(doc, obj);
            }
            if (GradeProcessor.ExistsForDoc(doc))
            {
                var gProc = GradeProcessor.FromDocId(docid);
                gProc.UpdateCentersPosition(doc, obj);
            }
        }

        /// <summary>
        /// Annotation objects are reported to PartManager even when no node is registered for them.
        /// The return value says only whether a registered node handled the restore.
        /// </summary>
        internal static bool NotifyRestoredObject(RhinoDoc doc, RhinoObject obj)
        {
            uint docid = Utility.GetIdFromDoc(doc);
            Guid nodeid = obj.Id;
            if (obj is AnnotationObjectBase)
            {
                PartManager.NotifyAnnotationAdded(docid, nodeid);
            }
            if (m_patternNodes.ContainsKey(docid) && m_patternNodes[docid].ContainsKey(nodeid))
            {
                PatternNode node = m_patternNodes[docid][nodeid];
                node.ObjectRestored(doc);
                return true;
            }
            return false;
        }

        /// <summary>
        /// For a multi-object node, every member object is unlocked as well before the node is
        /// notified.
        /// </summary>
        internal static void NotifyUnlockedObject(RhinoDoc doc, RhinoObject obj)
        {
            uint docid = Utility.GetIdFromDoc(doc);
            Guid nodeid = obj.Id;
            if (m_patternNodes.ContainsKey(docid) && m_patternNodes[docid].ContainsKey(nodeid))
            {
                PatternNode node = m_patternNodes[docid][nodeid];
                if (node is MultiObjectNode mon)
                {
                    foreach (var objId in mon.ObjectIdList)
                        doc.Objects.Unlock(objId, false);
                }
                node.ObjectUnlocked();
            }
        }

        /// <summary>
        /// Only unlocking is handled. A locked state returns at once, and every registered node on
        /// the layer is then told it was unlocked.
        /// </summary>
        internal static void NotifyLayerLockstateChanged(RhinoDoc document, int layerIndex, bool locked)
        {
            if (locked) return;
            uint docId = Utility.GetIdFromDoc(document);
            if (!m_patternNodes.ContainsKey(docId)) return;
            Layer layer = document.Layers[layerIndex];
            List<RhinoObject> allObjects = Utility.GatherLayerObjects(document, layer);
            foreach (var obj in allObjects)
            {
                Guid nodeId = obj.Id;
                if (m_patternNodes[docId].ContainsKey(nodeId))
                {
                    PatternNode node = m_patternNodes[docId][nodeId];
                    node.ObjectUnlocked();
                }
            }
        }

        /// <summary>
        /// Objects hidden individually keep their visibility, so showing a layer does not reveal an
        /// object that was hidden on its own.
        /// </summary>
        internal static void NotifyLayerVisibilityStateChanged(RhinoDoc document, int layerIndex, bool visible)
        {
            uint docId = Utility.GetIdFromDoc(document);
            if (!m_patternNodes.ContainsKey(docId)) return;
            Layer layer = document.Layers[layerIndex];
            List<RhinoObject> allObjects = Utility.GatherLayerObjects(document, layer);
            foreach (var obj in allObjects)
            {
                Guid nodeId = obj.Id;
                if (m_patternNodes[docId].ContainsKey(nodeId))
                {
                    PatternNode node = m_patternNodes[docId][nodeId];
                    if (!obj.IsHidden)
                        node.SetVisibility(visible);
                }
            }
        }

        /// <summary>
        /// The color is passed through as an override on the registered node; unregistered objects
        /// are ignored.
        /// </summary>
        internal static void NotifyObjectColorChanged(RhinoDoc doc, RhinoObject obj, Color color)
        {
            uint docid = Utility.GetIdFromDoc(doc);
            Guid nodeid = obj.Id;
            if (m_patternNodes.ContainsKey(docid) && m_patternNodes[docid].ContainsKey(nodeid))
            {
                m_patternNodes[docid][nodeid].SetOverrideColor(color);
            }
        }

        /// <summary>
        /// Returns null for an unknown document or id. Invalid nodes are returned as well, since no
        /// IsValid filter is applied here.
        /// </summary>
        public static PatternNode Get(uint docid, Guid objid)
        {
            PatternNode result;
            if (m_patternNodes.ContainsKey(docid) && m_patternNodes[docid].ContainsKey(objid))
            {
                result = m_patternNodes[docid][objid];
                return result;
            }
            return null;
        }

        public static PatternNode Get(RhinoDoc doc, Guid objId)
        {
            return Get(Utility.GetIdFromDoc(doc), objId);
        }

        /// <summary>
        /// Returns null both when no node exists and when the node is not a T.
        /// </summary>
        public static T Get<T>(uint docid, Guid objid) where T : PatternNode
        {
            return Get(docid, objid) as T;
        }

        public static T Get<T>(RhinoDoc doc, Guid objId) where T : PatternNode
        {
            return Get<T>(Utility.GetIdFromDoc(doc), objId);
        }

        public static List<PatternNode> GetAllActive<T>(uint docid) where T : PatternNode
        {
            return GetAllActive(docid, typeof(T));
        }

        /// <summary>
        /// Declared as an extension method, so it can also be called as
        /// doc.GetAllActive&lt;T&gt;().
        /// </summary>
        public static List<PatternNode> GetAllActive<T>(this RhinoDoc doc) where T : PatternNode
        {
            return GetAllActive(Utility.GetIdFromDoc(doc), typeof(T));
        }

        /// <summary>
        /// Repeats the type filter through the cast, so the result holds only valid nodes that are
        /// T or derived from T.
        /// </summary>
        public static List<T> GetAllActiveCastTo<T>(RhinoDoc doc) where T : PatternNode
        {
            uint docid = Utility.GetIdFromDoc(doc);
            var result = new List<T>();
            var nodesWithType = GetAllActive(docid, typeof(T));
            foreach (PatternNode pn in nodesWithType)
            {
                T tn = pn as T;
                if (tn != null)
                    result.Add(tn);
            }
            return result;
        }

        /// <summary>
        /// Uses IsAssignableFrom, so derived types match. For example, typeof(PatternNode) returns
        /// every valid node of the document. The order follows dictionary enumeration.
        /// </summary>
        public static List<PatternNode> GetAllActive(uint docid, Type t)
        {
            List<PatternNode> result = new List<PatternNode>();
            if (m_patternNodes.ContainsKey(docid))
            {
                foreach (var node in m_patternNodes[docid])
                {
                    PatternNode pn = node.Value;
                    if (pn.IsValid && t.IsAssignableFrom(pn.GetType()))
                        result.Add(pn);
                }
            }
            return result;
        }

        public static List<PatternNode> GetAllVisible<T>(uint docid) where T : PatternNode
        {
            return GetAllVisible(docid, typeof(T));
        }

        public static List<PatternNode> GetAllVisible<T>(RhinoDoc doc) where T : PatternNode
        {
            return GetAllVisible(Utility.GetIdFromDoc(doc), typeof(T));
        }

        /// <summary>
        /// Same as GetAllActive, with IsVisible required as well.
        /// </summary>
        public static List<PatternNode> GetAllVisible(uint docid, Type t)
        {
            List<PatternNode> result = new List<PatternNode>();
            if (m_patternNodes.ContainsKey(docid))
            {
                foreach (var node in m_patternNodes[docid])
                {
                    PatternNode pn = node.Value;
                    if (pn.IsValid && pn.IsVisible && t.IsAssignableFrom(pn.GetType()))
                        result.Add(pn);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns nodes marked invalid whose RhinoId still exists among the document's objects.
        /// Invalid nodes whose object is gone are left out.
        /// </summary>
        public static List<PatternNode> GetAllInvalid<T>(RhinoDoc doc) where T : PatternNode
        {
            uint docid = Utility.GetIdFromDoc(doc);
            HashSet<Guid> existingIds = new HashSet<Guid>();

            foreach (var obj in doc.Objects)
                existingIds.Add(obj.Id);

            List<PatternNode> result = new List<PatternNode>();
            Type t = typeof(T);
            if (m_patternNodes.ContainsKey(docid))
            {
                foreach (var node in m_patternNodes[docid])
                {
                    PatternNode pn = node.Value;
                    if (!pn.IsValid && existingIds.Contains(pn.RhinoId) && t.IsAssignableFrom(pn.GetType()))
                        result.Add(pn);
                }
            }
            return result;
        }

        /// <summary>
        /// Requires the exact runtime type, so unlike GetAllActive a query for a base type excludes
        /// nodes of its subclasses.
        /// </summary>
        public static List<PatternNode> GetAllActiveSpecific(uint docid, Type t)
        {
            List<PatternNode> result = new List<PatternNode>();
            if (m_patternNodes.ContainsKey(docid))
            {
                foreach (var node in m_patternNodes[docid])
                {
                    PatternNode pn = node.Value;
                    if (pn.IsValid && t == pn.GetType())
                        result.Add(pn);
                }
            }
            return result;
        }

        public static List<PatternNode> GetAllActiveSpecific(RhinoDoc doc, Type t)
        {
            return GetAllActiveSpecific(Utility.GetIdFromDoc(doc), t);
        }

        /// <summary>
        /// The default excluded value of NodeSemantic.Invalid means no exclusion is applied.
        /// </summary>
        public static List<PatternNode> GetAllBySemantic(RhinoDoc doc, NodeSemantic supported, NodeSemantic excluded = NodeSemantic.Invalid)
        {
            //Get all nodes that support the semantic indicated
            var nodes = GetAllActive<PatternNode>(doc);
            List<PatternNode> selectedNodes = new List<PatternNode>();

            foreach (PatternNode pn in nodes)
            {
                if (pn.SupportSemantic(supported))
                {
                    if (excluded == NodeSemantic.Invalid || !pn.SupportSemantic(excluded))
                        selectedNodes.Add(pn);
                }
            }

            return selectedNodes;
        }

        /// <summary>
        /// Reads each active node's cached curve for the empty size key and keeps the ones that
        /// IsShort reports as short at a tolerance of 0.01. Nodes with no cached curve are skipped.
        /// </summary>
        public static List<PatternNode> GetShortCurves(RhinoDoc doc)
        {
            List<PatternNode> result = new List<PatternNode>();

            foreach (PatternNode pn in NodeRegistry.GetAllActive<PatternNode>(doc))
            {
                var c = pn.GetCachedCurve("");

                if (c != null && c.IsShort(0.01))
                    result.Add(pn);
            }

            return result;
        }

        /// <summary>
        /// Lookup order is the registry, then the multi-object user data on obj, and only then a
        /// new BaseCurveNode. A node found in the user data is returned without being registered
        /// here.
        /// </summary>
        public static PatternNode AcquireNode(RhinoDoc doc, RhinoObject obj, bool addToActivePart = false)
        {
            PatternNode node = Get(doc, obj.Id);

            if (node != null)
                return node;

            node = MultiObjectUserData.GetMultiObjectNode(obj);
            if (node != null)
                return node;

            // The type and id checks run only on the creation path, so existing or multi-object
            // nodes are returned for any geometry.
            if (!(obj.Geometry is Curve))
                throw new Exception("Trying to create a node over a non-curve object!");

            if (obj.Id == Guid.Empty)
                throw new Exception("Trying to acquire a node with an empty GUID object!");

            node = new BaseCurveNode(doc, obj.Id);
            InternalRegisterNode(node, addToActivePart);
            return node;
        }

        /// <summary>
        /// Because it asks for base curves only, every element passed through the as-cast is a
        /// BaseCurveNode.
        /// </summary>
        public static List<BaseCurveNode> GetGradeLike(uint docId, GradeGroup group)
        {
            var notBasedGL = NodeRegistry.GetGradeLike(docId, group, true);
            List<BaseCurveNode> bcNodes = new List<BaseCurveNode>();
            foreach (var node in notBasedGL)
            {
                bcNodes.Add(node as BaseCurveNode);
            }
            return bcNodes;
        }

        /// <summary>
        /// Matches on GradeLikeGroup equal to the group's Name, considering only valid nodes. With
        /// onlyBaseCurves set, other node types in the group are dropped.
        /// </summary>
        public static List<PatternNode> GetGradeLike(uint docid, GradeGroup group, bool onlyBaseCurves)
        {
            List<PatternNode> result = new List<PatternNode>();
            if (m_patternNodes.ContainsKey(docid) == false)
                return result;
            foreach (var node in m_patternNodes[docid])
            {
                PatternNode pn = node.Value;
                if (pn != null && pn.IsValid && pn.GradeLikeGroup == group.Name)
                {
                    if (onlyBaseCurves)
                    {
                        if (pn is BaseCurveNode)
                            result.Add(pn);
                    }
                    else
                    {
                        result.Add(pn);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Collects valid base curves whose anchor rule points at basecrv, either as the master
        /// curve of a grade-like margin rule or as the locking id of a lock-distance rule.
        /// </summary>
        public static List<BaseCurveNode> GetDependentGradeLike(uint docid, BaseCurveNode basecrv)
        {
            List<BaseCurveNode> result = new List<BaseCurveNode>();
            if (m_patternNodes.ContainsKey(docid) == false)
                return result;
            foreach (var node in m_patternNodes[docid])
            {
                BaseCurveNode pn = node.Value as BaseCurveNode;
                if (pn != null && pn.IsValid)
                {
                    GradeLikeMarginRule glmr = pn.AnchorRule as GradeLikeMarginRule;
                    if (glmr != null && glmr.MasterCurveId == basecrv.RhinoId)
                        result.Add(pn);

                    LockDistanceAnchorRule ldar = pn.AnchorRule as LockDistanceAnchorRule;
                    if (ldar != null && ldar.LockingId == basecrv.RhinoId)
                        result.Add(pn);
                }
            }
            return result;
        }

        /// <summary>
        /// Removes the given ids from the registry and counts only those actually removed. Node
        /// user data is purged from any matching Rhino object even when its id was not registered.
        /// </summary>
        internal static int Purge(RhinoDoc doc, IEnumerable<Guid> nodes)
        {
            uint docid = Utility.GetIdFromDoc(doc);

            if (!m_patternNodes.ContainsKey(docid))
                return 0;

            var objDict = m_patternNodes[docid];
            int erased = 0;
            foreach (Guid id in nodes)
            {
                if (objDict.Remove(id))
                    erased++;

                RhinoObject rhObj = Utility.FindObject(doc, id);
                if (rhObj != null)
                {
                    NodeUserData.Purge(rhObj);
                }
            }
            return erased;
        }

        /// <summary>
        /// Runs only for documents that have registered nodes, deleting each object whose node user
        /// data reports that it needs deletion.
        /// </summary>
        internal static void CheckModifyUserData(RhinoDoc doc)
        {
            if (m_patternNodes.ContainsKey(Utility.GetIdFromDoc(doc)))
            {
                foreach (var obj in doc.Objects)
                {
                    if(NodeUserData.NeedsDeletion(obj))
                        Utility.DeleteRhinoObject(doc, obj);
                }
            }
        }

        /// <summary>
        /// Sorts the list in place and evaluates each node without its children for the empty size
        /// key. It does not stop at failures and returns how many evaluations failed.
        /// </summary>
        public static int EvaluateBreadthFirst(List<PatternNode> nodes)
        {
            PatternUtility.SortBreadthFirst(nodes);

            int errors = 0;
            foreach (PatternNode node in nodes)
            {
                if (!node.EvaluateWithoutChildren(""))
                    errors++;
            }
            return errors;
        }

        /// <summary>
        /// Rebuilds node state after a load. Each node is validated against its Rhino object and
        /// ancestors, invalid nodes are removed, top-level nodes are evaluated along with the
        /// children of base curves, late evaluations are flushed, and any watermark is printed.
        /// </summary>
        internal static void ReevaluateAllNodes(RhinoDoc doc)
        {
            uint docid = Utility.GetIdFromDoc(doc);
            if (m_patternNodes.ContainsKey(docid))
            {
                List<Tuple<PatternNode, RhinoObject>> topLevelNodes = new List<Tuple<PatternNode, RhinoObject>>();

                foreach (var a in m_patternNodes[docid])
                {
                    PatternNode node = a.Value;
                    RhinoObject rhinoObj = Utility.FindObject(doc, a.Key);
                    // A node whose object is missing, or is geometry inside a block definition, is
                    // invalidated and skipped for the rest of the loop.
                    if (rhinoObj == null || rhinoObj.IsInstanceDefinitionGeometry)
                    {
                        if (node.IsValid)
                        {
                            //This really shouldn't happen, it is just for safety
                            Logger.Error("Some pattern entity were loaded but no correspondant rhino object is there." + (rhinoObj == null ? " Object is null." : " Object in block"));
                            node.IsValid = false;
                        }
                        continue;
                    }

                    // Refreshes and commits the object name from the node on every load.
                    rhinoObj.Attributes.Name = node.GenerateName();
                    rhinoObj.CommitChanges();

                    //Map other connections
                    if (node is BaseCurveNode || node is AnnotationNode || node is GradePointNode)
                    {
                        // Base curves, annotations and grade points are deferred to the evaluation
                        // phase; every other node goes through the dependant path below.
                        topLevelNodes.Add(new Tuple<PatternNode, RhinoObject>(node, rhinoObj));
                    }
                    else
                    {
                        if (node is MarkerNode mn)
                        {
                            if (mn.IsOldVersion)
                            {
                                mn.OrderParameters(doc);
                            }
                        }
                        DependantNode depNode = node as DependantNode;
                        // Circular dependencies are removed before the connection is restored and
                        // before ancestors are gathered, so GatherAncestors does not follow a
                        // cycle.
                        int erroneousParams = depNode.CleanCircularDependancies();
                        if (erroneousParams > 0)
                        {
                            Logger.Error("Chain with circular dependancy [" + depNode.RhinoId.ToString() + "], removed " + erroneousParams.ToString());
                        }

                        node.RestoredObjectConnection(doc);

                        List<PatternNode> ancestors = depNode.GatherAncestors();
                        // A dependant with no ancestors is marked invalid, and it is removed in
                        // the cleanup pass below.
                        if (ancestors.Count == 0)
                        {
                            node.IsValid = false;
                            continue;
                        }

                        foreach (var ancestor in ancestors)
                        {
                            Guid id = ancestor.RhinoId;
                            // A single ancestor missing from the registry is enough to invalidate
                            // the node.
                            if (NodeRegistry.Get(docid, id) == null)
                            {
                                node.IsValid = false;
                                break;
                            }
                        }
                    }

                    //Hide the node if its object or layer is hidden
                    Layer layer = doc.Layers[rhinoObj.Attributes.LayerIndex];
                    // A hidden object, or an object on a hidden layer, makes its node invisible
                    // here; visible ones are left unchanged.
                    if (!rhinoObj.Attributes.Visible || (layer != null && !layer.IsVisible))
                        node.SetVisibility(false);

                    RemoveUnmatchedDependants(doc, node);
                }

                //Clean up any left nodes
                var ids = m_patternNodes[docid];

                // Keys are copied to an array first, because removing entries while enumerating
                // the dictionary's Keys would throw.
                Guid[] idArray = new Guid[ids.Keys.Count];
                ids.Keys.CopyTo(idArray, 0);

                for (int i=0; i < idArray.Length; ++i)
                {
                    // Removes every node still marked invalid, including those flagged in the loop
                    // above.
                    if (Get(docid, idArray[i]).IsValid == false)
                        ids.Remove(idArray[i]);
                }

                //start evaluation of all, grades first
                List<PatternNode> evaluationSequence = new List<PatternNode>();

                // Shared across all base curves, so a child reachable from two base curves enters
                // the sequence only once.
                HashSet<Guid> baseAlreadyEvaluated = new HashSet<Guid>();

                foreach (var sp in topLevelNodes)
                {
                    // Base curves contribute their children to the sequence, while other top-level
                    // nodes are evaluated immediately and take their validity from the result.
                    PatternNode pn = sp.Item1;

                    //Check if it is a grade, so it will check also unreferenced children
                    if (pn is BaseCurveNode basecrv)
                    {
                        //It is a basenode, gather unreferenced children
                        basecrv.GetChildrenBreadthFirst(doc, ref evaluationSequence, ref baseAlreadyEvaluated);
                    }
                    else
                    {
                        //Just evaluate it, it is a marker or something else
                        pn.IsValid = pn.EvaluateNode("");
                    }
                }

                //go backward so children will be evaluated before in a specific order
                for (int i = evaluationSequence.Count - 1; i >= 0; --i)
                {
                    // Walking backwards evaluates the sequence from its end toward its start,
                    // following the order GetChildrenBreadthFirst produced.
                    bool evalresult = evaluationSequence[i].EvaluateWithoutChildren("");
                    if (evalresult)
                    {
                        //Allow evaluation of children because they could be tangent to it at end of evaluation.
                        evaluationSequence[i].IsValid = evalresult;
                    }
                    else
                    {
                        // On failure only dependant nodes are replaced with a plain base node. A
                        // failed base curve or other node keeps its current validity.
                        DependantNode dn = evaluationSequence[i] as DependantNode;

                        //If I have not enough data to recal, replace with a simple base node
                        //This is the only case to do this kind of replace
                        if (dn != null)
                            PatternUtility.ReplaceWithBaseNode(dn);
                    }
                }

                // Runs after the whole sequence, so evaluations deferred during the loop are
                // processed last.
                PatternNode.FlushLateEvaluation();

                // A non-empty watermark is printed to the command line as a warning.
                string watermark = Utility.GetWatermark(doc);

                if (!string.IsNullOrEmpty(watermark))
                {
                    RhinoApp.WriteLine(I18n.Tr("WARNING") + ": " + watermark);
                }
            }
        }

        /// <summary>
        /// Drops dependant ids that are not registered DependantNodes, or whose ancestors do not
        /// include this node. Example: if node A lists B and C as dependants but C's ancestors no
        /// longer contain A, C is removed while B stays.
        /// </summary>
        static void RemoveUnmatchedDependants(RhinoDoc doc, PatternNode node)
        {
            if (node == null) return;
            List<Guid> emptyDependants = new List<Guid>();
            foreach (Guid geo in node.Dependant)
            {
                DependantNode dep = NodeRegistry.Get<DependantNode>(doc, geo);
                if (dep == null)
                {
                    emptyDependants.Add(geo);
                    continue;
                }

                List<PatternNode> ancestors = dep.GatherAncestors();
                bool found = false;
                foreach (PatternNode pn in ancestors)
                {
                    if (pn.RhinoId == node.RhinoId)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                    emptyDependants.Add(geo);
            }
            foreach (var id in emptyDependants)
            {
                node.Dependant.Remove(id);
            }
        }

        /// <summary>
        /// Recomputes one size for a group of base curves. Their children are gathered into a
        /// sequence and the base curves are appended at the end, so the backward loop evaluates the
        /// base curves first and then the children.
        /// </summary>
        public static void ReevaluateSize(List<BaseCurveNode> bcNodes, string size, HashSet<Guid> set)
        {
            List<PatternNode> evaluationSequence = new List<PatternNode>();

            // An empty or null list returns before touching the progress meter.
            if (bcNodes == null || bcNodes.Count == 0)
                return;

            // The first node's document is used to gather the children of all nodes.
            RhinoDoc doc = bcNodes[0].GetDoc();

            foreach (var bc in bcNodes)
            {
                // The caller's set is shared and filled in, so ids it already holds are skipped
                // and it comes back with the ids added here.
                bc.GetChildrenBreadthFirst(doc, ref evaluationSequence, ref set);
            }

            evaluationSequence.AddRange(bcNodes);

            // Example: 16 entries show a progress meter and 15 do not.
            bool fewsteps = evaluationSequence.Count > 15;

            if (fewsteps)
            {
                // The label shows only the size part returned by SplitSizeAndFitting.
                StatusBar.ShowProgressMeter(0, evaluationSequence.Count, I18n.Tr("Generating size ") + GradeProcessor.SplitSizeAndFitting(size).Item1, true, true);
            }
            for (int i = evaluationSequence.Count - 1; i >= 0; --i)
            {
                //Avoid loss of data in possible exception due to some other calculations inconsistency.
                try
                {
                    // A failure is logged and the loop moves on; a thrown exception is caught
                    // below so that the remaining nodes still get evaluated.
                    if (!evaluationSequence[i].EvaluateWithoutChildren(size))
                    {
                        Logger.Error("Evaluation of " + evaluationSequence[i].NodeName + " failed ");
                    }
                    if (fewsteps)
                    {
                        StatusBar.UpdateProgressMeter(1, false);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(string.Format("Exception evaluating {0} baseNode:\n{1}\n{2}", evaluationSequence[i].RhinoId, ex.Message, ex.StackTrace));
                }
            }
            // Called whether or not the meter was shown.
            StatusBar.HideProgressMeter();
        }

        public static bool ListenTo(RhinoDoc doc, Guid objid, INodeListener listener)
        {
            return ListenTo(Utility.GetIdFromDoc(doc), objid, listener);
        }

        /// <summary>
        /// Creates the document and node levels on first use. Returns false when a listener with
        /// the same Id already watches this node, leaving the existing entry in place.
        /// </summary>
        public static bool ListenTo(uint docid, Guid objid, INodeListener listener)
        {
            if (!m_listeners.ContainsKey(docid))
                m_listeners[docid] = new Dictionary<Guid, Dictionary<Guid, INodeListener>>();

            if (!m_listeners[docid].ContainsKey(objid))
                m_listeners[docid][objid] = new Dictionary<Guid, INodeListener>();

            if (m_listeners[docid][objid].ContainsKey(listener.Id))
                return false;   //already listening

            m_listeners[docid][objid].Add(listener.Id, listener);
            return true;
        }

        public static void RemapListener(RhinoDoc doc, Guid oldid, Guid newid, INodeListener listener)
        {
            RemapListener(Utility.GetIdFromDoc(doc), oldid, newid, listener);
        }

        /// <summary>
        /// Removes the listener from the old id first; if it was not registered there, nothing is
        /// added and false is returned. The result of ListenTo is not checked.
        /// </summary>
        public static bool RemapListener(uint docid, Guid oldid, Guid newid, INodeListener listener)
        {
            if (!RemoveListener(docid, oldid, listener))
                return false;

            ListenTo(docid, newid, listener);
            return true;
        }

        /// <summary>
        /// Returns false at the first missing level. Emptied inner dictionaries are left in place
        /// after a removal.
        /// </summary>
        public static bool RemoveListener(uint docid, Guid oldid, INodeListener listener)
        {
            if (!m_listeners.ContainsKey(docid))
                return false;

            if (!m_listeners[docid].ContainsKey(oldid))
                return false;

            if (!m_listeners[docid][oldid].ContainsKey(listener.Id))
                return false;   //not listening

            m_listeners[docid][oldid].Remove(listener.Id);
            return true;
        }
    }
}
