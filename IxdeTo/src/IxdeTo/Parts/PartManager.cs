/*
 * Keeps one ordered, name-indexed collection of parts per document id, held in a static dictionary
 * and created on first request by AcquireFromDocId. Parts live both in m_parts for order and in
 * m_partDict for lookup by name, and add, remove, rename and load update both. Assessments run as
 * background tasks throttled by a semaphore: AssessPart starts them, the Rhino idle handler
 * finalizes completed ones on the main thread, and WaitForAssessment blocks until one ends. Static
 * annotation notifications fan out to each PatternPart of the matching manager, and Write and Read
 * persist parts, processing applications, alignment data and assessers in one archive.
 */
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Linq;
using System.Drawing;
using Rhino.Display;
using Rhino.Collections;
using Rhino.DocObjects;

namespace IxdeTo.Parts
{
    /// <summary>
    /// A PartManager is a collection of named PatternParts
    /// </summary>
    public class PartManager : System.Collections.Generic.IEnumerable<PartLike>
    {
        /// <summary>Singleton of currently active PartManagers</summary>
        private static Dictionary<uint, PartManager> s_managers = new Dictionary<uint, PartManager>();
        /// <summary>Keep track of annotations modified via "TrySetAnnotationId"</summary>
        private static HashSet<Guid> s_replacingAnnotations = new HashSet<Guid>();
        /// <summary>
        /// While true (set by StartAnnotationEval, cleared by EndAnnotationEval) the added, deleted
        /// and restored notifications return at once, so parts ignore annotation changes made in
        /// that window; NotifyAnnotationReplaced does not check it.
        /// </summary>
        private static bool s_annotationEval = false;

        /// <summary>
        /// Type ids written with each part record by Write and matched in Read to choose how the
        /// record is parsed.
        /// </summary>
        private const int PatternPartId = 1;
        private const int AutoPartId = 2;

        public static void StartAnnotationEval() { s_annotationEval = true; }
        public static void EndAnnotationEval() { s_annotationEval = false; }

        public static PartManager AcquireFromDoc(Rhino.RhinoDoc doc)
        {
            uint docid = Utility.GetIdFromDoc(doc);
            return AcquireFromDocId(docid);
        }

        /// <summary>
        /// Lazily creates one manager per document id and returns the same instance on later calls.
        /// The id 2147483647 is the value this code uses for an invalid document (also the default
        /// DocId), so it is refused with an exception.
        /// </summary>
        public static PartManager AcquireFromDocId(uint docid)
        {
            if (docid == 2147483647u)
                throw new Exception("Cannot initialize an invalid part manager");

            if (!s_managers.ContainsKey(docid))
            {
                PartManager manager = new PartManager();
                manager.DocId = docid;
                s_managers.Add(docid, manager);
            }
            return s_managers[docid];
        }

        public static bool ExistsForDoc(uint docid)
        {
            return s_managers.ContainsKey(docid);
        }

        public bool ShowGeneratingLines { get; set; }

        public bool ShowHatches { get; set; } = true;

        /// <summary>
        /// The setter also writes NodeSettings.PrintBoxVisible, and the constructor seeds the
        /// backing field from that setting, so the two match at start and after each set through
        /// this property.
        /// </summary>
        public bool ShowPrintBoxes
        {
            get => m_showPrintCache;
            set
            {
                m_showPrintCache = value;
                NodeSettings.PrintBoxVisible = value;
            }
        }

        internal uint DocId { get; private set; } = 2147483647u;
        /// <summary>
        /// When no document import is under way, the application-wide auto parts are put first in
        /// the list and dictionary and pointed at this manager. Because SetContainer replaces the
        /// weak reference, a shared AutoPart ends up pointing at the most recently built manager.
        /// The cancellation token is taken once here from AssessCancelSource.
        /// </summary>
        private PartManager()
        {
            if (!NodeUserData.ImportDocument)
            {
                foreach (var part in AutoPart.AppAutoParts)
                {
                    m_parts.Add(part);
                    m_partDict.Add(part.ActualName, part);
                    part.SetContainer(this);
                }
            }
            m_token = this.AssessCancelSource.Token;
            m_showPrintCache = NodeSettings.PrintBoxVisible;
        }

        private bool m_showPrintCache;

        /// <summary>
        /// Drops the static entry only; the parts and any running tasks are left as they are, and a
        /// later AcquireFromDocId for the same id builds a fresh manager.
        /// </summary>
        internal static void RemoveFromDocId(uint docid)
        {
            s_managers.Remove(docid);
        }

        private List<PartLike> m_parts = new List<PartLike>();
        private Dictionary<string, PartLike> m_partDict = new Dictionary<string, PartLike>();
        private Dictionary<string, PartAssesser> m_partAssessers = new Dictionary<string, PartAssesser>();
        private Dictionary<string, Task> m_assessmentTasks = new Dictionary<string, Task>();
        /// <summary>
        /// With ProcessorCount - 1 slots one core stays free for the UI thread. On a single-core
        /// machine one slot is still given, so assessments can run.
        /// </summary>
        private System.Threading.SemaphoreSlim m_assessSemaphore = new System.Threading.SemaphoreSlim(Math.Max(1, Environment.ProcessorCount - 1));
        internal CancellationTokenSource AssessCancelSource = new CancellationTokenSource();

        public int Count
        {
            get { return m_parts.Count; }
        }

        public PartLike this[int index]
        {
            get { return m_parts[index]; }
        }

        /// <summary>
        /// Get the next available Part name for the user
        /// </summary>
        public string NextAvailablePartName
        {
            get
            {
                // Counting starts at the current part count: with 3 parts it tries "Part 3", then
                // "Part 4" if that name is taken, and so on until the dictionary has no such key.
                int indx = m_parts.Count;
                string name;
                do
                {
                    name = "Part " + indx;
                    indx++;
                } while (m_partDict.ContainsKey(name));

                return name;
            }
        }

        /// <summary>
        /// Get The amount of PatternParts
        /// </summary>
        public int PatternPartCount
        {
            get
            {
                int result = 0;
                foreach (var p in m_parts)
                {
                    if (p is PatternPart)
                        result++;
                }
                return result;
            }
        }

        internal RhinoDoc GetDoc()
        {
            return Utility.GetDocFromId(DocId);
        }

        public static void NotifyAnnotationAdded(uint docid, Guid id)
        {
            if (s_annotationEval)
                return;

            // An id marked by NotifyAnnotationReplaced is consumed here: the add that completes a
            // replacement is swallowed once, and the id leaves the set.
            if (s_replacingAnnotations.Contains(id))
            {
                s_replacingAnnotations.Remove(id);
                return;
            }

            if (!s_managers.ContainsKey(docid))
                return;

            foreach (PartLike part in s_managers[docid])
            {
                if (part is PatternPart pElem)
                    pElem.OnAnnotationAdded(id);
            }
        }

        public static void NotifyAnnotationDeleted(RhinoDoc doc, Guid id)
        {
            if (s_annotationEval)
                return;

            // A delete for an id under replacement is ignored, but the id stays in the set so the
            // matching add can still consume it.
            if (s_replacingAnnotations.Contains(id))
                return;

            uint docid = Utility.GetIdFromDoc(doc);
            if (!s_managers.ContainsKey(docid))
                return;

            foreach (PartLike part in s_managers[docid])
            {
                if (part is PatternPart pElem)
                pElem.OnAnnotationDeleted(id);
            }
        }

        public static void NotifyAnnotationRestored(RhinoDoc doc, Guid id)
        {
            if (s_annotationEval)
                return;

            uint docid = Utility.GetIdFromDoc(doc);
            if (!s_managers.ContainsKey(docid))
                return;

            foreach (PartLike part in s_managers[docid])
            {
                if (part is PatternPart pElem)
                    pElem.OnAnnotationRestored(id);
            }
        }

        public static void NotifyAnnotationReplaced(RhinoDoc doc, Guid id)
        {
            // The id is marked before anything else, even when no manager exists for the document;
            // the parts are then told the annotation was restored, not added.
            s_replacingAnnotations.Add(id);
            uint docid = Utility.GetIdFromDoc(doc);
            if (!s_managers.ContainsKey(docid))
                return;

            foreach (PartLike part in s_managers[docid])
            {
                if (part is PatternPart pElem)
                    pElem.OnAnnotationRestored(id);
            }
        }

        /// <summary>
        /// Every active PatternPart is returned. An active part of another kind is skipped.
        /// </summary>
        public List<PatternPart> GetActiveParts()
        {
            List<PatternPart> activeParts = new List<PatternPart>();
            foreach (var part in m_parts)
            {
                if (part.IsActive && part is PatternPart patternPart)
                    activeParts.Add(patternPart);
            }
            return activeParts;
        }

        public HashSet<PatternNode> GetActiveNodes()
        {
            // A HashSet keeps a node shared by several active parts only once; generating lines
            // join only while ShowGeneratingLines is on.
            var parts = GetActiveParts();
            HashSet<PatternNode> result = new HashSet<PatternNode>();
            foreach (var part in parts)
            {
                result.UnionWith(part.Nodes);
                if (ShowGeneratingLines)
                    result.UnionWith(part.GetGeneratingLines());
            }
            return result;
        }

        public BoundingBox GetAllPartsBbox(string size = "", bool excludePrintBox = false, bool includeProc = false)
        {
            // Unions the boxes of every PatternPart, visible or hidden; with none the result stays
            // BoundingBox.Empty.
            BoundingBox result = BoundingBox.Empty;
            foreach (var part in GetPatternParts(VisibleState.All))
                result.Union(part.GetBoundingBox("", excludePrintBox, includeProc));
            return result;
        }

        /// <summary>Tuple of bboxes containing the biggest parts in X, in Y</summary>
        public Tuple<BoundingBox, BoundingBox> GetPartsWidestAndTallestBBoxes(
            string size = "",
            bool includePrintBoxes = true,
            bool includeProc = false
        )
        {
            BoundingBox widestBox = BoundingBox.Empty;
            BoundingBox tallestBox = BoundingBox.Empty;

            foreach (var part in GetPatternParts(VisibleState.All))
            {
                BoundingBox currBox = part.GetBoundingBox("", !includePrintBoxes, includeProc);
                // Width and height are compared separately, so the widest and tallest boxes can
                // come from different parts. A part replaces the current pick only when strictly
                // larger, so on a tie the earlier part in list order wins.
                if (currBox.Diagonal.X > widestBox.Diagonal.X)
                    widestBox = currBox;
                if (currBox.Diagonal.Y > tallestBox.Diagonal.Y)
                    tallestBox = currBox;
            }

            return new Tuple<BoundingBox, BoundingBox>(widestBox, tallestBox);
        }

        internal static string SanitizePartName(string name)
        {
            // Strips the only character IsNameValid rejects: front"1 becomes front1.
            return name.Replace("\"", "");
        }

        /// <summary>
        /// Acquires a pattern part with the specified name
        /// </summary>
        public PatternPart Acquire(string name)
        {
            // The lookup uses the sanitized name, and if the part found is not a PatternPart the
            // as cast gives null rather than a new part.
            name = SanitizePartName(name);
            if (m_partDict.ContainsKey(name))
            {
                return m_partDict[name] as PatternPart;
            }
            //create a new pattern part
            PatternPart part = new PatternPart(name);
            Add(part);
            return part;
        }

        public PatternPart CreateCombinedFromPart(string originalPartName, string size = null)
        {
            // Builds originalPartName, then _size when a size is given, then _combined: "front"
            // with size "M" gives "front_M_combined", and GetNextPartName may add a counter. Add
            // still renames the part if the result is taken.
            var combinedPartName = originalPartName;
            if (!String.IsNullOrEmpty(size))
                combinedPartName += "_" + size;
            combinedPartName += "_combined";
            combinedPartName = GetNextPartName(combinedPartName);

            PatternPart part = new PatternPart(combinedPartName);
            Add(part);
            return part;
        }

        /// <summary>
        /// get the next available name, given a partName
        /// so, if the part with the given name is front and there is already a front (1) in the manager
        /// the string that this function will return is front (2).
        /// </summary>
        /// <param name="partName"></param>
        /// <returns></returns>
        private string GetNextPartName(string partName)
        {
            //all we want are numbers, matching WITHIN parenthises at the end of the string.
            string regSt = "\\s*\\(\\d+\\)";
            // ctr ends as one more than the largest counter among names that start with partName
            // and have a parenthesised number beginning no later than partName.Length. Example:
            // partName "front" with an existing "front (1)": the regex matches " (1)" at index 5,
            // which is not past 5, the text parses to 1, so ctr becomes 2 and "front (2)" is
            // returned. With no such match ctr stays 0 and partName comes back unchanged.
            int ctr = 0;
            foreach (PartLike p in m_parts)
            {
                string pName = p.Name;
                if (pName.StartsWith(partName))
                {
                    Match m = Regex.Match(pName, regSt);
                    if (pName.StartsWith(partName) && m.Success && m.Index <= partName.Length)
                    {//we found the part, 
                        //so get the contents between the parens
                        int parenIndex = pName.IndexOf("(");
                        int closeParenIndex = pName.IndexOf(")");
                        int counter;
                        //check for a success when turning this to a string, and 
                        //make sure we got the max ctr so far.
                        if (Int32.TryParse(pName.Substring(parenIndex + 1, closeParenIndex - parenIndex - 1), out counter))
                        {
                            counter++;
                            if (counter > ctr)
                                ctr = counter;
                        }

                    }
                }
            }
            if (ctr == 0)
                return partName;
            return partName + string.Format(" ({0})", ctr);
        }

        /// <summary>
        /// Gets a part by name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public PartLike Get(string name)
        {
            if (m_partDict.ContainsKey(name))
                return m_partDict[name];
            return null;
        }

        public List<PatternPart> GetPatternParts(VisibleState state = VisibleState.All)
        {
            List<PatternPart> result = new List<PatternPart>();
            foreach (var p in m_parts)
            {
                var patternPart = p as PatternPart;

                // VisibleState is a flag set: Visible keeps parts whose IsVisible is true, Hidden
                // keeps those where it is false, and All keeps both. Parts that are not
                // PatternPart are always left out.
                bool partVisibilityPasses = (
                    (p.IsVisible && state.HasFlag(VisibleState.Visible)) ||
                    (!p.IsVisible && state.HasFlag(VisibleState.Hidden))
                );

                if (patternPart != null && partVisibilityPasses)
                    result.Add(patternPart);
            }
            return result;
        }

        public List<PatternPart> GetPatternPartsBySemantic(PatternPart.Semantic semantic)
        {
            List<PatternPart> result = new List<PatternPart>();
            foreach (var p in m_parts)
            {
                PatternPart curr = p as PatternPart;
                if (curr != null && curr.PartSemantic == semantic)
                    result.Add(curr);
            }
            return result;
        }

        public bool Add(PartLike part)
        {
            return AddAt(part, m_parts.Count);
        }


        public bool AddAt(PartLike part, int index)
        {
            // Name clashes are resolved by trying initialName plus " (1)", " (2)" and so on, each
            // built from the original name. With "Part" and "Part (1)" taken, the part becomes
            // "Part (2)". ActualName is changed in place without going through SetName.
            int ctr = 1;
            string initialName = part.ActualName;
            //make sure the part name is available
            while (m_partDict.ContainsKey(part.ActualName))
            {
                part.ActualName = initialName + string.Format(" ({0})", ctr);
                ctr++;
            }
            m_partDict.Add(part.ActualName, part);

            // An index at or past the end appends, which is how Add reaches the end by passing
            // Count.
            if (index >= m_parts.Count)
                m_parts.Add(part);
            else
                m_parts.Insert(index, part);

            // The container is set after the part is in both collections, so a later SetName on
            // the part reaches TryRename on this manager.
            part.SetContainer(this);

            // Insert auto part to the application list of auto parts
            AutoPart autoPart = part as AutoPart;
            // AutoParts are also appended to the static application list, which StoreAutoPart
            // persists and new managers are seeded from. No path here returns false.
            if(autoPart != null)
                AutoPart.AppAutoParts.Add(autoPart);
            return true;
        }

        /// <summary>
        /// Removes a PatternPart from the list
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool Remove(string name)
        {
            int indx = FindIndex(name);
            if (indx == -1)
                return false;
            return RemoveAt(indx);
        }

        public void RemoveNodeFromParts(PatternNode node)
        {
            // Uses the part names the node reports; a name with no matching PatternPart is
            // skipped.
            foreach (var partName in node.GetPartNames())
            {
                var part = Get(partName) as PatternPart;
                if (part != null)
                    part.RemoveNode(node);
            }
        }

        /// <summary>
        /// Removes a PatternPart from the list
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool RemoveAt(int index)
        {
            // An index at or past Count returns false. The part leaves the list and dictionary,
            // its assesser and layer go, and its container is detached before Clear runs, so the
            // part no longer reaches this manager while clearing.
            if (Count > index)
            {
                PartLike part = m_parts[index];
                m_parts.RemoveAt(index);
                m_partDict.Remove(part.ActualName);
                DeletePartAssesser(part.ActualName);
                part.SetContainer(null);
                part.Clear();
                return true;
            }
            return false;
        }

        public int FindIndex(string name)
        {
            for (int i = 0; i < m_parts.Count; i++)
            {
                if (m_parts[i].ActualName == name)
                    return i;
            }
            return -1;
        }

        internal bool TryRename(PartLike part, string oldName, string newName)
        {
            // Refuses a name already in use or containing a double quote. On success the
            // dictionary key, the assesser and its task entry all move to the new key, so
            // assessment state follows the part.
            if (m_partDict.ContainsKey(newName))
                return false;
            if (!PartLike.IsNameValid(newName))
                return false;//not a valid name!
            PartAssesser pa = null;
            Task assessTask = null;
            if (m_partDict.ContainsKey(oldName))
            {//no reason to do this unless we are given an oldName that exists.
                m_partAssessers.TryGetValue(oldName, out pa);
                m_assessmentTasks.TryGetValue(oldName, out assessTask);
                m_partDict.Remove(oldName);
                m_partAssessers.Remove(oldName);
                m_assessmentTasks.Remove(oldName);
            }
            // The new key is added even when oldName was not registered, so the part becomes
            // reachable under newName either way.
            m_partDict.Add(newName, part);
            if (pa != null)
            {
                // The layer index is taken before RenamePart. The layer is then renamed by
                // replacing every occurrence of the old name in its name: old "A" and new "B" turn
                // layer "A_eval" into "B_eval".
                int parLayerIndex = pa.GetLayerIndex(this.GetDoc());

                pa.RenamePart(newName);
                if (parLayerIndex != -1)
                {
                    var doc = Utility.GetDocFromId(DocId);
                    var layer = doc.Layers[parLayerIndex];
                    string oldLayerName = layer.Name;
                    string newLayerName = oldLayerName.Replace(oldName, newName);
                    layer.Name = newLayerName;
                    doc.Layers.Modify(layer, parLayerIndex, true);
                }

                m_partAssessers.Add(newName, pa);
                if (assessTask != null)
                    m_assessmentTasks.Add(newName, assessTask);
            }
            return true;
        }

        public bool MoveItem(int fstIndex, int sndIndex)
        {
            if (fstIndex >= this.Count || sndIndex >= this.Count)
                return false;
            // Moves the part at fstIndex to sndIndex by adjacent swaps, shifting the parts between
            // by one. With [a,b,c,d], MoveItem(1,3) swaps 1 and 2, then 2 and 3, giving [a,c,d,b];
            // MoveItem(3,1) swaps 2 and 3, then 1 and 2, giving [a,d,b,c].
            int abs = Math.Abs(sndIndex - fstIndex);
            if (fstIndex < sndIndex)
                for (int i = 1; i <= abs; i++)
                {
                    PartLike temp = m_parts[fstIndex + i - 1];
                    m_parts[fstIndex + i - 1] = m_parts[fstIndex + i];
                    m_parts[fstIndex + i] = temp;

                }
            else
                for (int i = 1; i <= abs; i++)
                {
                    PartLike temp = m_parts[fstIndex - i];
                    m_parts[fstIndex - i] = m_parts[fstIndex - i + 1];
                    m_parts[fstIndex - i + 1] = temp;
                }
            return true;
        }

        public bool Swap(int fstIndex, int sndIndex)
        {
            if (fstIndex >= this.Count || sndIndex >= this.Count)
                return false;
            // Unlike MoveItem, only the two positions are exchanged and the parts between them
            // stay put.
            PartLike temp = m_parts[fstIndex];
            m_parts[fstIndex] = m_parts[sndIndex];
            m_parts[sndIndex] = temp;
            return true;
        }

        public static bool HasSole(uint docid)
        {
            // Goes through AcquireFromDocId, so an unknown id gets a new empty manager and the
            // invalid id throws. The result is true as soon as any PatternPart holds a node whose
            // IsUpper is false.
            PartManager man = PartManager.AcquireFromDocId(docid);
            var parts = man.GetPatternParts(VisibleState.All);
            foreach (var part in parts)
            {
                foreach (var node in part.Nodes)
                {
                    if (!node.IsUpper)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool GetGradeCenterVisibility(bool isUpper)
        {
            // Only parts whose IsUpper equals the argument are looked at, visible or hidden; it
            // returns true at the first visible node or visible generating line.
            var parts = GetPatternParts(VisibleState.All);
            foreach (var part in parts)
            {
                if (part.IsUpper != isUpper)
                    continue;
                foreach (var node in part.Nodes)
                {
                    if (node.IsVisible)
                        return true;
                }
                foreach (var genLine in part.GetGeneratingLines())
                {
                    if (genLine.IsVisible)
                        return true;
                }
            }
            return false;
        }

        public bool Contains(string name)
        {
            // Scans the ordered list by Name instead of looking in the dictionary.
            foreach (var p in m_parts)
            {
                if (p.Name == name)
                    return true;
            }
            return false;
        }

        public void MoveNodeIntoSameParts(PatternNode refNode, PatternNode newNode)
        {
            // First removes newNode from every part it belongs to, then adds it to each part of
            // refNode, so its memberships end up matching refNode's. Names that do not resolve to
            // a PatternPart are skipped by the null-conditional calls.
            foreach (var partName in newNode.GetPartNames())
            {
                (Get(partName) as PatternPart)?.RemoveNode(newNode);
            }
            foreach (var partName in refNode.GetPartNames())
            {
                (Get(partName) as PatternPart)?.AddNode(newNode);
            }
        }

        public bool HasAnyPartGroupLike()
        {
            foreach (var curr in m_parts)
            {
                string group;
                // Shell parts are excluded. For a part that is not a PatternPart the second test
                // gives null, which is not true, so the part is skipped.
                if ((curr as PatternPart)?.PartSemantic != PatternPart.Semantic.Shell &&
                    (curr as PatternPart)?.IsGradingLikeGroup(out group) == true)
                    return true;
            }
            return false;
        }

        public List<string> GetCategories()
        {
            HashSet<string> resultSet = new HashSet<string>();
            foreach (var p in m_parts)
            {
                // Drops the auto part marker category and empty ones, and the HashSet removes
                // duplicates; the returned order is not the part order.
                if (p.Category == "__AutoPart__" || String.IsNullOrEmpty(p.Category)) continue;
                resultSet.Add(p.Category);
            }
            return new List<string>(resultSet);
        }

        public PartAssesser GetPartAssesser(string name)
        {
            if (m_partAssessers.ContainsKey(name))
                return m_partAssessers[name];
            return null;
        }

        internal void SetPartAssesser(string name, PartAssesser value)
        {
            // Adds or replaces; TaskAction, WaitForAssessment, Write and TryRename all read this
            // dictionary.
            if (m_partAssessers.ContainsKey(name))
                m_partAssessers[name] = value;
            else
                m_partAssessers.Add(name, value);
        }

        /// <summary>
        /// Removes part assesser for a given name
        /// </summary>
        /// <param name="name"></param>
        public void DeletePartAssesser(string name)
        {
            if (!m_partAssessers.ContainsKey(name))
                return;
            // The task entry is dropped without waiting for or cancelling the task. The assessment
            // layer is purged unless it is the document's current layer, which is left in place.
            m_assessmentTasks.Remove(name);
            RhinoDoc doc = GetDoc();
            int assessmentLayerIndex = m_partAssessers[name].GetLayerIndex(doc);
            if (doc.Layers.CurrentLayerIndex != assessmentLayerIndex)
                doc.Layers.Purge(assessmentLayerIndex, false);
            m_partAssessers.Remove(name);
        }

        public PartAssesser AcquireAssesser(string name)
        {
            // The indexer throws KeyNotFoundException for an unknown name. A part that is not a
            // PatternPart gives null, and an assesser built here is returned without being stored
            // in m_partAssessers.
            PatternPart part = m_partDict[name] as PatternPart;
            if (part == null)
                return null;
            if (!m_partAssessers.ContainsKey(name))
                return new PartAssesser(GetDoc(), part);
            return m_partAssessers[name];
        }

        public void AssessPart(RhinoDoc doc, string name)
        {
            AssessPart(doc, name, false);
        }

        public void AssessPart(RhinoDoc doc, string name, bool force)
        {
            // Skipped when NodeSettings turns assessment off, unless force is set.
            if (!NodeSettings.PerfomAssessment && !force)
                return;
            PartAssesser assesser = AcquireAssesser(name);
            if (assesser == null)
                return;
            var pat = Get(name) as PatternPart;
            // A PatternPart whose area is within 0.01 of zero is not assessed.
            bool containerNullOrNoGeom = (pat != null && Rhino.RhinoMath.EpsilonEquals(pat.GetArea(), 0.0, 0.01));
            if (containerNullOrNoGeom)
                return;

            // The idle handler is attached only once, guarded by the static flag that IdleChecking
            // clears when it detaches.
            if (!s_idleListening)
            {
                Rhino.RhinoApp.Idle += IdleChecking;
                s_idleListening = true;
            }
            // While a task entry exists for the name, finished or not, nothing new starts until
            // IdleChecking or WaitForAssessment removes it.
            if (!m_assessmentTasks.ContainsKey(name))
            {
                //the absence of the name in the task array does not imply that the name is not in the assesser array,
                //while the absence of the name in the assesser array implies that the name is not in the task array
                if (assesser.InitAssessmentLayer(doc, false) == -1)
                {
                    // A layer index of -1 from InitAssessmentLayer drops the assesser and starts
                    // nothing.
                    m_partAssessers.Remove(name);
                    return;
                }
                // Once the token is cancelled, no task is started.
                if (m_token.IsCancellationRequested)
                {
                    AssessCancelSource.Dispose();
                    return;
                }
                // The task is stored under the part name; TaskAction assesses only if an assesser
                // is registered under that name when it runs.
                var task = Task.Factory.StartNew(() => TaskAction(name), m_token);
                m_assessmentTasks.Add(name, task);
            }
        }

        private readonly static string AutoPartListKey = "zalmedex.autoparts.list";
        private readonly static string AutoPartPrefix = "zalmedex.autoparts.item_";
        public static void StoreAutoPart(Rhino.PersistentSettings settings)
        {
            //First let's clean the previously stored items
            string[] storedItems = null;
            // Entries named in the previously stored list are overwritten with null first. Then
            // each auto part's type list is written under the item prefix plus its name, and
            // finally the names under the list key.
            if (settings.TryGetStringList(AutoPartListKey, out storedItems) && storedItems != null)
            {
                foreach (var item in storedItems)
                {
                    string currItem = PartManager.AutoPartPrefix + item;
                    settings.SetString(currItem, null);
                }
            }

            // Then save AutoPart list
            var storeItems = new List<string>();
            foreach (var part in AutoPart.AppAutoParts)
            {
                storeItems.Add(part.ActualName);
                
                List<string> types = part.ListTypes();
                string currentItem = PartManager.AutoPartPrefix + part.ActualName;
                settings.SetStringList(currentItem, types.ToArray()); 
            }
            settings.SetStringList(PartManager.AutoPartListKey, storeItems.ToArray());
        }

        public static void RestoreAutoPart(Rhino.PersistentSettings settings)
        {
            string[] items = null;
            // Names whose type list is missing, null or empty are skipped. SetName runs before the
            // part has a container, so it only sets the name and refreshes nodes with no manager
            // check.
            if (!settings.TryGetStringList(PartManager.AutoPartListKey, out items))
                return;
            if (items == null)
                return;
            foreach (var item in items)
            {
                string currentItem = PartManager.AutoPartPrefix + item;
                string[] types;
                if (!settings.TryGetStringList(currentItem, out types))
                    continue;
                if (types == null)
                    continue;
                if (types.Length < 1)
                    continue;
                var ap = new AutoPart();
                ap.SetName(item);
                ap.LoadTypes(types);
                AutoPart.AppAutoParts.Add(ap);
            }
        }

        public static void IdleChecking(object sender, EventArgs args)
        {
            // Only the active document's manager is checked. Completed tasks are collected first
            // and removed afterwards, since the dictionary cannot change while it is enumerated.
            uint docId = Utility.GetIdFromDoc(RhinoDoc.ActiveDoc);
            bool anyTaskPending = false;
            if (s_managers.ContainsKey(docId))
            {
                PartManager man = s_managers[docId];
                if (man.m_assessmentTasks.Count > 0)
                {
                    List<string> finishedParts = new List<string>();
                    foreach (var task in man.m_assessmentTasks)
                    {
                        if (task.Value.IsCompleted)
                            finishedParts.Add(task.Key);
                    }
                    //finalize on the main thread
                    foreach (var part in finishedParts)
                    {
                        // Finalization runs through a command on the main thread, with the part
                        // name wrapped in double quotes, and the entry is removed so it is
                        // finalized once.
                        RhinoApp.RunScript("_-J_PartAssessFinalize \"" + part + "\"", false);
                        man.m_assessmentTasks.Remove(part);
                    }
                }
                else
                    anyTaskPending = true;
            }
            else
                anyTaskPending = true;
            // When the active document has no manager, or its manager has no tasks, the handler
            // detaches and clears the flag so the next AssessPart attaches it again; while tasks
            // remain it stays attached.
            if (anyTaskPending)
            {
                Rhino.RhinoApp.Idle -= IdleChecking;
                s_idleListening = false;
            }
        }
        private static bool s_idleListening = false;
        private CancellationToken m_token;

        private void TaskAction(string name)
        {
            if (m_partAssessers.ContainsKey(name))
            {
                try
                {
                    // Waits for a semaphore slot. A cancelled token makes Wait throw, which is
                    // logged and ends the task without assessing and without releasing a slot it
                    // never took.
                    m_assessSemaphore.Wait(m_token);
                }
                catch (Exception)
                {
                    Logger.Info("Assess of " + name + " part has been cancelled");
                    return;
                }
                m_partAssessers[name].AssessPart(null);
                m_assessSemaphore.Release();
            }
        }

        public void WaitForAssessment(Rhino.RhinoDoc doc, string name)
        {
            if (m_assessmentTasks.ContainsKey(name))
            {
                if(!m_assessmentTasks[name].IsCompleted)
                    Rhino.RhinoApp.WriteLine(name + I18n.Tr(" is currently being assessed, please wait"));
                //Currently, there is a deadlock problem here stemming from the reentrancy (or otherwise)
                //of the exported functions from the .rhp,
                //therefore I have to go busywait, or else the program freezes entirely
                while (!m_assessmentTasks[name].IsCompleted)
                    m_assessmentTasks[name].Wait(500);//wait for given half second, the amount is arbitrary
                // After the task ends, the assessment is finalized here only when
                // PreviousWasLoaded is false. The entry is removed so IdleChecking does not
                // finalize it again.
                if (!m_partAssessers[name].PreviousWasLoaded)
                    m_partAssessers[name].FinalizeAssessment(doc);
                m_assessmentTasks.Remove(name);
            }
        }

        [Flags]
        public enum VisibleState
        {
            Visible = 1,
            Hidden = 2,
            All = Visible | Hidden
        };

        #region Persistency
        // public (internal) members
        public void Write(IOutputArchive archive)
        {
            // Layout: version; pattern part count; per PatternPart its name, position among
            // written parts, visibility, type id, properties, processing applications and
            // alignment block; then the assessers. Read consumes the fields in this exact order.
            archive.WriteUInt(Persistency.CurrentVersion);

            archive.WriteInt(PatternPartCount);
            int indx = 0;
            foreach (PartLike part in m_parts)
            {
                // AutoParts are left out and indx counts only written parts, so indices run 0, 1,
                // 2 without gaps and agree with PatternPartCount written above.
                if (part is AutoPart)
                    continue;

                archive.WriteString(part.Name);
                archive.WriteInt(indx);
                archive.WriteBool(part.IsVisible);
                archive.WriteInt(PatternPartId);//Part Type

                PatternPart patPart = part as PatternPart;
                patPart.PreSaveHook();
                patPart.Properties.Write(archive);
                patPart.PostPersistencyHook();

                //serialize procapps before alignments only serialized on client
                var applications = patPart.GetProcApplications();
                archive.WriteInt(applications.Count);
                foreach (var application in applications)
                {
                    application.Write(archive);
                }

                //explicitly write the alignment data to be backwards compatible
                archive.WriteInt(1);
                archive.WriteGuid(Guid.Empty);
                archive.WritePoint3d(Point3d.Unset);
                archive.WriteDouble(patPart.AlignmentPointNormalizedLength);
                archive.WriteVector3d(patPart.AlignmentVector);

                indx++;
            }

            var validAssessers = new List<string>();
            foreach (var assesserPair in m_partAssessers)
            {
                // Only assessers whose CurrentMaxEfficiency is not -1.0 are saved.
                if (assesserPair.Value.CurrentMaxEfficiency != -1.0)
                    validAssessers.Add(assesserPair.Key);
            }
            archive.WriteInt(validAssessers.Count);
            foreach (var partName in validAssessers)
            {
                archive.WriteString(partName);
                m_partAssessers[partName].Write(archive);
            }
        }

        public int Read(RhinoDoc doc, IInputArchive archive)
        {
            // Returns the version read from the archive. Fields added later are read only when
            // docVersion reaches the matching Persistency constant, so older archives still parse.
            int docVersion = archive.ReadInt();
            int count = archive.ReadInt();

            Dictionary<int, string> names = new Dictionary<int, string>();
            for (int i = 0; i < count; i++)
            {
                string name = archive.ReadString();
                int indx = archive.ReadInt();
                bool isVisible = archive.ReadBool();
                int partType = archive.ReadInt();

                PartLike targetPart = null;

                // True if we have to reinsert it in m_partDict
                bool bPatternPart = true;
                // An existing part with the same name is reused and not added again. If that part
                // is not a PatternPart, a new PatternPart with " (1)" appended is used and added
                // instead, and Add may rename it further.
                if (partType == PatternPartId)
                {
                    if (m_partDict.ContainsKey(name))
                    {
                        targetPart = m_partDict[name];
                        bPatternPart = false;
                    }
                    else
                    {
                        targetPart = new PatternPart(name);
                    }

                    var pp = targetPart as PatternPart;

                    if (pp == null)
                    {
                        pp = new PatternPart(name + " (1)");
                        bPatternPart = true;
                    }

                    pp.Properties.Read(archive, docVersion);
                    pp.PostLoadHook();
                    pp.PostPersistencyHook();
                    if (docVersion >= Persistency.Version2020R2)
                    {
                        int countProcApps = archive.ReadInt();
                        for (int j = 0; j < countProcApps; j++)
                        {
                            // Each application is read into a placeholder built around an empty
                            // black Processing, then copied into the part through
                            // AddProcApplication.
                            ProcessingApplication procApp = new ProcessingApplication(
                                new Processing("", Color.Black),
                                null
                            );
                            procApp.Read(archive);
                            if (procApp == null) continue;
                            pp.AddProcApplication(procApp.Processing, procApp.Notes, procApp.Geometry);
                        }
                    }
                    if (docVersion >= Persistency.Version2022R1)
                    {
                        int alignmentConts = archive.ReadInt();
                        for (int j = 0; j < alignmentConts; j++)
                        {
                            archive.ReadGuid();
                        }
                        archive.ReadPoint3d();
                    }
                    if (docVersion >= Persistency.Version2023R0)
                    {
                        pp.AlignmentPointNormalizedLength = archive.ReadDouble();
                        pp.AlignmentVector = archive.ReadVector3d();
                    }
                    targetPart = pp;

                    // names maps each written index to the part's name at this point; the ordered
                    // list is rebuilt from it below.
                    names.Add(indx, targetPart.ActualName);
                    //it can be the case that the parts already exists in the
                    //document, however, at this point I want to make sure
                    //that the container has references to the parts in the order that
                    //the parts were written out to the file.
                    if (bPatternPart)
                        Add(targetPart);
                }
                else if (partType == AutoPartId)
                {
                    // AutoPart records are parsed so the archive moves past them; the object is
                    // then dropped without being added.
                    var autoPart = new AutoPart();
                    autoPart.ActualName = name;
                    autoPart.Read(archive, docVersion);
                    continue;
                }

                // The stored visibility is applied, then forced to false when no node of the part
                // is visible, which includes a part with no nodes.
                targetPart.IsVisible = isVisible;

                bool setVisibility = false;
                foreach (var node in targetPart.Nodes)
                {
                    if (node.IsVisible)
                    {
                        setVisibility = true;
                        break;
                    }
                }
                if (!setVisibility)
                    targetPart.IsVisible = setVisibility;
            }

            // Pattern parts leave only the ordered list; the dictionary keeps them, and they come
            // back in file index order after any AutoParts still in the list.
            RemovePatternParts();

            int counter = 0;
            // counter rises from 0 until every stored index has been consumed; indices 0, 1, 2 are
            // appended in that order.
            while (names.Count > 0)
            {
                string s;
                if (names.TryGetValue(counter, out s))
                {
                    if (m_partDict.ContainsKey(s))
                        m_parts.Add(m_partDict[s]);
                    names.Remove(counter);
                }
                counter++;
            }
            // Dictionary entries not in the file, such as pattern parts that existed before
            // loading, are appended after the file's parts in the dictionary's enumeration order.
            List<string> allAvalOut = new List<string>(m_partDict.Keys);
            foreach (string name in allAvalOut)
            {
                if (m_parts.FindIndex(x => x.Name == name) == -1)
                {
                    m_parts.Add(m_partDict[name]);
                }
            }

            // Assessers are present from archive version 3 on; each stored name must already be in
            // the dictionary, or the indexer throws.
            if (docVersion >= 3)
            {
                int countPerfUpper = archive.ReadInt();
                for (int i = 0; i < countPerfUpper; i++)
                {
                    string name = archive.ReadString();
                    PartAssesser assesser = new PartAssesser(GetDoc(), m_partDict[name] as PatternPart);
                    assesser.Read(doc, archive, docVersion);
                }
            }

            return docVersion;
        }

        public void FixPartNames()
        {
            for (int i = 0; i < m_parts.Count; i++)
            {
                var part = m_parts[i];
                string name = part.Name;
                if (!PartLike.IsNameValid(name))
                {
                    // Each double quote becomes an underscore, and SetName applies TryRename's
                    // checks: if the result clashes with an existing name, the old name stays and
                    // a warning is logged.
                    name = name.Replace('\"', '_');
                    bool ok = part.SetName(name);
                    if (!ok)
                        Logger.Warning("Trying to rename part " + part.Name + " but failed");
                }
            }
        }

        /// <summary>
        /// Removes every PatternPart from the ordered list
        /// </summary>
        private void RemovePatternParts()
        {
            // Walks backward so RemoveAt does not shift indices still to be visited; the
            // dictionary is not touched.
            for (int i = m_parts.Count - 1; i >= 0; i--)
            {
                if (m_parts[i] is PatternPart)
                    m_parts.RemoveAt(i);
            }
        }
        #endregion

        public IEnumerator<PartLike> GetEnumerator()
        {
            // Enumerates the ordered list directly, so adding or removing parts during a foreach
            // over the manager throws InvalidOperationException.
            return m_parts.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_parts.GetEnumerator();
        }


    }
}
