/*
 * Holds a named grading group that maps each size name to the size whose grading it follows, and
 * uses that mapping to collapse sizes into runs for display. A new group maps every size of a
 * table to the table's sample size. Rename and Delete keep curves and centers that reference the
 * group by name in step with it through the GradeProcessor for a document id. Read and Write
 * serialize the name, then the keys, then the values, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace IxdeTo.Grade
{
    public class GradeGroup
    {
        private string m_name = "";        
        public string Name
        {
            get { return m_name; }
        }
        
        /// <summary>
        /// Key = Size, Values = Mapped size to use for grading
        /// </summary>
        Dictionary<string, string> m_sizeMapping = new Dictionary<string, string>();
        /// <summary>
        /// Returns a copy, so changes made to the result never reach the group's mapping.
        /// </summary>
        [Obsolete("DO NOT USE! Use accessor methods")]
        public Dictionary<string, string> Mapping {
            get { return new Dictionary<string, string>(m_sizeMapping); }
        }
        public List<string> MappingKeys {
            get { return new List<string>(m_sizeMapping.Keys); }
        }
        public List<string> MappingValues {
            get { return new List<string>(m_sizeMapping.Values); }
        }

        // The method Reflection.CreateInstance use default constructor
        // never remove it
        internal GradeGroup() { }

        /// <summary>
        /// Dictionary.Add throws if the table lists the same size name twice.
        /// </summary>
        public GradeGroup(string name, GradeTable table) {
            m_name = name;
            foreach (var size in table.Sizes)
                m_sizeMapping.Add(size.Name, table.SampleSizeName);
        }

        /// <summary>
        /// An unmapped size is returned unchanged; for example, with "M" mapped to "S" and
        /// fittingName "F" the result is "S$&amp;$F", and with no fitting it is "S".
        /// </summary>
        public string GetMappedSize(string size, string fittingName = "") {
            string innerSize = size;

            if (m_sizeMapping.ContainsKey(size))
                innerSize = m_sizeMapping[size];

            return innerSize + (!String.IsNullOrEmpty(fittingName) ? "$&$" + fittingName : "");
        }

        
        public bool RemoveSize(string size) {
            return m_sizeMapping.Remove(size);
        }

        /// <summary>
        /// Dictionary.Add throws if the size is already mapped, so callers must RemoveSize or
        /// ReplaceSize first.
        /// </summary>
        public void AddSize(string size, string value) {
            m_sizeMapping.Add(size, value);
        }

        /// <summary>
        /// An unknown key is ignored rather than added.
        /// </summary>
        public void ReplaceSize(string key, string value) {
            if (m_sizeMapping.ContainsKey(key))
                m_sizeMapping[key] = value;
        }

        public void ReplaceMappedSize(string oldValue, string newValue) {
            // The keys are copied first because assigning through the dictionary while enumerating
            // its Keys would invalidate the enumerator.
            var keys = new List<string>(m_sizeMapping.Keys);
            for (int i = 0; i < keys.Count; i++) {
                if (m_sizeMapping[keys[i]] == oldValue) {
                    m_sizeMapping[keys[i]] = newValue;
                }
            }
        }

        /// <summary>
        /// Curves and centers are collected while m_name still holds the old name, since the center
        /// lookup matches by name; the name changes before SetGradeLike runs, so centers see the
        /// updated group.
        /// </summary>
        public void Rename(uint docid, string newname) {
            GradeProcessor proc = GradeProcessor.FromDocId(docid);
            List<PatternNode> gradeLikeCrvs = NodeRegistry.GetGradeLike(docid, this, false);
            List<GradeCenter> gradeLikeCenters = proc.GetGradeLikeCenters(m_name);

            foreach (var crv in gradeLikeCrvs) {
                crv.GradeLikeGroup = newname;
            }

            m_name = newname;
            foreach (var c in gradeLikeCenters) {
                c.SetGradeLike(proc, newname);
            }
        }

        /// <summary>
        /// Widens the curve list to PatternNode so both overloads share one implementation.
        /// </summary>
        public void Delete(uint docId, List<GradeCenter> assignedCenters, List<BaseCurveNode> assignedCrvs) {
            Delete(docId, assignedCenters, new List<PatternNode>(assignedCrvs));
        }

        /// <summary>
        /// Clears the group reference on the given centers and curves before removing the group
        /// from the processor's table.
        /// </summary>
        public void Delete(uint docId, List<GradeCenter> assignedCenters, List<PatternNode> assignedCrvs) {
            GradeProcessor proc = GradeProcessor.FromDocId(docId);
            foreach (var center in assignedCenters) {
                center.SetGradeLike(proc, "");
            }
            foreach (var crv in assignedCrvs) {
                crv.GradeLikeGroup = "";
            }

            proc.Table.Groups.Remove(this);
        }

        /// <summary>
        /// Return a sub-divisoin of mapped sizes for each size, with for each size
        /// a mapped size it grades from and a list a sizes it grades to.
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, Tuple<string, List<string>>> GetGroupSets(GradeProcessor proc) {
            var sets = new Dictionary<string, Tuple<string, List<string>>>();

            string lastSize = "";
            var set = Tuple.Create("", new List<string>() );            
            foreach (var size in proc.Table.Sizes) {
                string realsize = size.Name;
                string mapped = GetMappedSize(realsize);
                // A new set starts only when the mapped size differs from the previous size's
                // mapping, so sizes sharing a mapped size but separated by another mapping land in
                // different sets. The first size always starts a new set labelled with its mapped
                // size.
                if (set.Item2.Count == 0 || mapped != lastSize)
                    set = Tuple.Create(mapped, new List<string>() { realsize });
                else
                    set.Item2.Add(realsize);

                // Sizes in one run share a single tuple, so later additions show through earlier
                // keys; with sizes S, M, L, XL mapped to A, A, B, A, S and M share {A: S, M}, L
                // gets {B: L} and XL gets {A: XL}.
                sets.Add(realsize, set);
                lastSize = mapped;
            }

            return sets;
        }

        /// <summary>
        /// Return for each size a range string that define sizes the size belongs to.
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetGroupSetRanges(GradeProcessor proc) {
            var ranges = new Dictionary<string, string>();
            var sets = GetGroupSets(proc);

            foreach (var pair in sets) {
                string size = pair.Key;
                var set = pair.Value.Item2;

                string s = size;
                // Continuing the example, S and M both get "S-M" while L gets "L"; every set holds
                // at least its own size, so the fallback to the size itself is not reached through
                // GetGroupSets.
                if (set.Count > 1) {
                    s = set[0] + "-" + set[set.Count - 1];
                }
                else if (set.Count == 1) {
                    s = set[0];                    
                }                
                ranges.Add(size, s);
            }
            return ranges;
        }

        #region IO

        /// <summary>
        /// The keys and values arrays are paired by index, so they must have been written in
        /// matching order.
        /// </summary>
        internal void Read(IInputArchive archive, int version) {
            m_name = archive.ReadString();
            var keys = archive.ReadStringArray();
            var vals = archive.ReadStringArray();
            for (int i = 0; i < keys.Length; i++)
                m_sizeMapping.Add(keys[i], vals[i]);
        }

        internal void Write(IOutputArchive archive) {
            archive.WriteString(Name);
            // Dictionary enumerates Keys and Values in the same order, which lets Read pair them
            // back by index.
            archive.WriteStringArray(m_sizeMapping.Keys);
            archive.WriteStringArray(m_sizeMapping.Values);
        }

        #endregion

    }    
}
