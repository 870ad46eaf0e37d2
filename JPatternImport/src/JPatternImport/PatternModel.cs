/*
 * Holds an imported pattern's data and keeps a registry that ties integer indices to Rhino
 * objects, to the key each was imported with, and to its level entity. AddCurve fills the three
 * maps under one positive index, and AddAuxiliary does the same under a negative one, so both
 * kinds share the same lookups. AddGradingInfo groups base line indices by centre and by line
 * reference. GetObjectId, GetNode and GetEntity read the registry back, and SaveRefLineToKey
 * writes it out as a semicolon separated CSV once import has filled it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using IxdeTo;

namespace JPatternImport
{
	public class PatternModel
	{
        public string FormatVersion = "";
        public string ProgramVersion = "";
        /// <summary>
        /// Grows by the registry size each time SaveRefLineToKey runs, so the written total
        /// includes whatever the field held before.
        /// </summary>
        public int TotalEntitiesCount;
        public int EndExtenderCount;
        public int SmoothedCornerCount;

        public PatternInfo PatternInfo;

        public List<Note> Notes;
        public List<BaseLine> BaseLines;
        public Dictionary<int, Level> Levels;
        public List<Part> Parts;
        public List<PatternLayer> Layers;
        public Grading Grading;
        public Directives Directives;

        //map unique index to rhino object. Pluspoints have null object entries
        private Dictionary<int, RhinoObject> m_curves = new Dictionary<int, RhinoObject>();
        //maps index to original external reference
        private Dictionary<int, int> m_lineRefs = new Dictionary<int, int>();

        //maps index to lev entity.
        private Dictionary<int, LevelEntity> m_entities = new Dictionary<int, LevelEntity>();
        //maps centre line to all other lines/plus points that are near it
        private Dictionary<int, List<int>> m_refsForCenter = new Dictionary<int, List<int>>();
        //grade-like margin refs to related base line 
        public Dictionary<int, List<int>> GradeLikeMarginRefs = new Dictionary<int, List<int>>();


        /// <summary>
        /// Last positive index handed out by AddCurve; it starts at 0, so the first automatic index
        /// is 1.
        /// </summary>
        private int IndexCurves = 0;
        /// <summary>
        /// Last auxiliary index; it counts down from 0, so auxiliary entries are stored at -1, -2
        /// and so on.
        /// </summary>
        private int AuxIndexCurves = 0;
        private RhinoDoc m_doc;

        public PatternModel(Rhino.RhinoDoc doc)
        {
            PatternInfo = new PatternInfo();
            BaseLines = new List<BaseLine>();
            Notes = new List<Note>();
            Levels = new Dictionary<int, Level>();
            Parts = new List<Part>();
            Layers = new List<PatternLayer>();
            Grading = new Grading();
            Directives = new Directives();
            m_doc = doc;
        }

        /// <summary>
        /// Writes "&lt;source&gt;- index_key.csv" next to the model file. It holds a summary (name,
        /// format version, missing count, total), then a row of per-type missing counts, then one
        /// row per index with its key, entity type and Rhino object Id, left blank when there is no
        /// object.
        /// </summary>
        public void SaveRefLineToKey(string modelFileName)
        {
            string csvFileName = Path.GetDirectoryName(modelFileName);
            string source = Path.GetFileNameWithoutExtension(modelFileName);
            // GetDirectoryName can return null for a root path, and the empty fallback makes the
            // file name relative to the current directory.
            csvFileName = Path.Combine(csvFileName ?? "", source + "- index_key.csv");

            //set up an array of counters
            int numMissing = 0;
            // Has one slot per type up to ZIP, plus an extra last slot that collects EndExtender
            // entries under the trailing "Smoothes" header column.
            int[] entityTypeCount = new int[(int)EEntityType.ZIP+2];
            for (int i = 0; i < entityTypeCount.Length; i++)
            {
                entityTypeCount[i] = 0;
            }

            //do the first count all the missing ones
            foreach (KeyValuePair<int, int> pair in m_lineRefs)
            {
                LevelEntity e;
                m_entities.TryGetValue(pair.Key, out e);
                EEntityType type = e.GetEntityType();

                RhinoObject ro = null;
                m_curves.TryGetValue(pair.Key, out ro);
                // An entry counts as missing when it has no Rhino object. Grade centres and nests
                // are excluded because they are registered without one, but points with no object
                // are still counted.
                if ((ro == null)
                      && (type != EEntityType.GradeCentre)
                      && (type != EEntityType.Nest))
                {
                    numMissing++;
                    if (type == EEntityType.EndExtender)
                    {
                        //gets appended at the end
                        entityTypeCount[entityTypeCount.Length - 1] += 1;
                    }
                    else
                    {
                        entityTypeCount[(int)type] += 1;
                    }
                }
            }

            try
            {
                // StreamWriter overwrites any existing file. Only IOException is caught, so other
                // failures reach the caller.
                using (StreamWriter file = new StreamWriter(csvFileName))
                {
                    file.WriteLine("FileName;" + source);
                    file.WriteLine("Version;" + FormatVersion);
                    file.WriteLine("Missings (including corners);" + numMissing);
                    // Adds to the field rather than setting it, so calling this method twice
                    // counts the registry twice.
                    TotalEntitiesCount += m_lineRefs.Count;
                    file.WriteLine("Total;" + TotalEntitiesCount);
                    //semicolon separated headers
                    string s = "Entities;";
                    for (EEntityType t = EEntityType.BaseLine; t <= EEntityType.ZIP; t++)
                    {
                        s += t.ToString() + ";";
                    }
                    s += "Smoothes;";
                    file.WriteLine(s);
                    //semicolon separated values
                    s = ";";
                    for (int tt = 0; tt < entityTypeCount.Length; tt++)
                    {
                        if (entityTypeCount[tt] > 0)
                        {
                            s += entityTypeCount[tt];
                        }
                        s += ";";
                    }
                    file.WriteLine(s);

                    //line by line with index #s
                    file.WriteLine("LineRef;Key;Type;Guid");
                    // Auxiliary entries appear here too, with the same negative number in the
                    // LineRef and Key columns.
                    foreach (KeyValuePair<int, int> pair in m_lineRefs)
                    {
                        string p = pair.Key + ";";
                        p += pair.Value + ";";

                        LevelEntity e;
                        m_entities.TryGetValue(pair.Key, out e);
                        EEntityType type = e.GetEntityType();
                        p += type + ";";

                        RhinoObject ro = null;
                        m_curves.TryGetValue(pair.Key, out ro);
                        if (ro != null)
                        {
                            p += ro.Id;
                        }
                        file.WriteLine(p);
                    }
                }
            }
            catch (System.IO.IOException)
            {
                Logger.Error("Cannot write CSV file of keys. Close the file if it is already open.");
            }

        }
        /// <summary>
        /// With index -1 the counter simply increments; otherwise the entry is stored at index + 1
        /// and later automatic indices continue from there (index 4 stores at 5, and the next
        /// default call stores at 6). An existing entry at that slot is overwritten. A null crv
        /// returns false, but the entry is still kept so the key and entity stay reachable; the
        /// error is logged except for points, grade centres and nests.
        /// </summary>
        public bool AddCurve(RhinoObject crv, int key, LevelEntity entity, int index = -1)
        {
            if (index == -1)
            {
                IndexCurves++;
            }
            else
            {
                IndexCurves = index + 1;
            }

            m_lineRefs[IndexCurves] = key;
            m_entities[IndexCurves] = entity;
            m_curves[IndexCurves] = crv;

            if (crv == null)
            {
                EEntityType type = entity.GetEntityType();
                if (type != EEntityType.Point && type != EEntityType.GradeCentre && type != EEntityType.Nest)
                {
                    Logger.Error("[IMPORT] Null " + type + ": Index " + IndexCurves + ", " + key + "\n");
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Records bl.Index under the centre and, unless bl.LineRef is the int.MaxValue
        /// no-reference value, under that line reference in GradeLikeMarginRefs. Lists are created
        /// on first use, and repeated calls add duplicates.
        /// </summary>
        public void AddGradingInfo(int center, BaseLine bl)
        {
            if (m_refsForCenter.ContainsKey(center))
            {
                m_refsForCenter[center].Add(bl.Index);
            }
            else
            {
                List<int> newBls = new List<int> { bl.Index };
                m_refsForCenter.Add(center, newBls);
            }
            if (bl.LineRef != int.MaxValue && (GradeLikeMarginRefs.Keys.Contains(bl.LineRef)))
            {
                GradeLikeMarginRefs[bl.LineRef].Add(bl.Index);
            }
            else
            {
                if (bl.LineRef != int.MaxValue)
                {
                    GradeLikeMarginRefs.Add(bl.LineRef, new List<int> { bl.Index });
                }
            }
        }

        /// <summary>
        /// Returns the stored list itself, so changes made by the caller alter the registry. An
        /// unknown centre gets a fresh empty list that is not stored.
        /// </summary>
        public List<int> GetCurvesForCenter(int center)
        {
            if (m_refsForCenter.ContainsKey(center))
            {
                return m_refsForCenter[center];
            }
            return new List<int>();
        }

        /// <summary>
        /// Puts the extended object at the same index so later GetObjectId and GetNode calls return
        /// it. lineRef must already have an entity, or the indexer throws KeyNotFoundException.
        /// </summary>
        public void ReplaceBaseWithExtended(int lineRef, RhinoObject newObj)
        {
            m_curves[lineRef] = newObj;
            m_entities[lineRef].IsExtended = true;
        }

        /// <summary>
        /// Stores a helper object under a new negative index, with that index as its own key and a
        /// fresh LevelEntity, and returns the index for later lookups.
        /// </summary>
        public int AddAuxiliary(RhinoObject crv)
        {
            AuxIndexCurves -= 1;
            m_curves[AuxIndexCurves] = crv;
            m_lineRefs[AuxIndexCurves] = AuxIndexCurves;
            m_entities[AuxIndexCurves] = new LevelEntity();
            return AuxIndexCurves;
        }

        /// <summary>
        /// int.MaxValue is the no-reference value. Unknown indices and entries stored without an
        /// object, such as plus points, also give null.
        /// </summary>
        public Guid? GetObjectId(int indexRef)
        {
            RhinoObject ro = null;
            if (indexRef == Int32.MaxValue)
            {
                return null;
            }
            if (m_curves.TryGetValue(indexRef, out ro))
            {
                if (ro == null)
                {
                    return null;
                }
                return ro.Id;
            }
            return null;
        }

        /// <summary>
        /// Resolves the index to an Id, finds the document object with that Id and asks
        /// NodeRegistry for its node. Returns null when the index has no object.
        /// </summary>
        public PatternNode GetNode(int indexRef)
        {
            Guid? id = GetObjectId(indexRef);
            if (!id.HasValue)
            {
                return null;
            }
            var ro = Utility.FindObject(m_doc, id.Value);
            return NodeRegistry.AcquireNode(m_doc, ro, false);
        }

        /// <summary>
        /// Returns null when nothing is registered under lineRef.
        /// </summary>
        public LevelEntity GetEntity(int lineRef)
        {
            LevelEntity e = null;
            m_entities.TryGetValue(lineRef, out e);
            return e;
        }

        /// <summary>
        /// Counts every registered index, auxiliary ones included.
        /// </summary>
        public int LineRefCount
        {
            get { return m_lineRefs.Count; }
        }
    }
}
