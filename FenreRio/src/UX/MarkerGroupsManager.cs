/*
 * Keeps marker groups keyed by group index, lets callers add, remove and list them, and copies the
 * style of one group's first marker onto all the others. Every group is saved and restored through
 * a MultiMarkerSnapshot. The snapshot holds the group count, then each key followed by that
 * group's own data, and Read consumes it in the same order.
 */
using IxdeTo;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using static IxdeTo.MarkerNode;

namespace FenreRio.UX
{
    public class MarkerGroupsManager
    {
        public MarkerGroupsManager()
        {
        }

        #region Public Properties
        /// <summary>
        /// Builds a new list on each call, in the dictionary's enumeration order.
        /// </summary>
        public List<MarkerGroupHelper> AllGroups
        {
            get
            {
                List<MarkerGroupHelper> groups = new List<MarkerGroupHelper>();
                foreach (MarkerGroupHelper group in m_markerGroups.Values)
                {
                    groups.Add(group);
                }
                return groups;
            }
        }


        #endregion

        #region Public Methods
        /// <summary>
        /// The group's index at the time of adding becomes the key; a second group with the same
        /// index makes Dictionary.Add throw.
        /// </summary>
        public void AddGroup(MarkerGroupHelper group)
        {
            m_markerGroups.Add(group.GroupIndex, group);
        }

        public bool RemoveGroup(int groupIndex)
        {
            return m_markerGroups.Remove(groupIndex);
        }

        /// <summary>
        /// Applies the style of the named group's first marker to every marker in every other
        /// group, leaving positions alone; returns false when no group has that index.
        /// </summary>
        public bool SynchronizeFromReferenceGroup(int groupIndex)
        {
            MarkerGroupHelper groupRef = m_markerGroups.ContainsKey(groupIndex) ? m_markerGroups[groupIndex] : null;
            if (groupRef == null)
                return false;

            foreach (var kvp in m_markerGroups)
            {
                MarkerGroupHelper groupHelper = kvp.Value;

                if (groupHelper.GroupIndex == groupIndex)
                    continue;
                MarkerNode.GeometryData dataRef = groupRef.AllMarkersData[0];

                groupHelper.ApplyProperties(dataRef);
            }

            return true;
        }
        #endregion

        #region Private Methods
        private void Write(IOutputArchive archive, uint version)
        {
            archive.WriteInt(m_markerGroups.Count);
            foreach (var kvp in m_markerGroups)
            {
                archive.WriteInt(kvp.Key);
                kvp.Value.Write(archive, version);
            }
        }

        /// <summary>
        /// Rebuilds the dictionary from the archive; groups whose keys are not in it are dropped.
        /// </summary>
        private void Read(IInputArchive archive, uint version)
        {
            var heldGroups = new Dictionary<int, MarkerGroupHelper>(m_markerGroups);
            m_markerGroups.Clear();
            int groupsCount = archive.ReadInt();
            for (int i = 0; i < groupsCount; i++)
            {
                int key = archive.ReadInt();
                // A group still held under its key reads back only its markers, keeping its
                // reference node and parent curve; a new group has neither until one is set.
                MarkerGroupHelper group = heldGroups.TryGetValue(key, out var held) ? held : new MarkerGroupHelper(RhinoDoc.ActiveDoc);
                group.Read(archive, version);
                m_markerGroups.Add(key, group);
            }
        }
        /// <summary>
        /// As with a group snapshot, each one can be restored only once, since reading empties its
        /// queues.
        /// </summary>
        public MultiMarkerSnapshot CreateSnapshot()
        {
            MultiMarkerSnapshot snapShot = new MultiMarkerSnapshot();
            this.Write(snapShot, 1);
            return snapShot;
        }
        public void RestoreSnapshot(MultiMarkerSnapshot snapshot)
        {
            this.Read(snapshot, 1);
        }
        #endregion

        #region Fields
        private Dictionary<int, MarkerGroupHelper> m_markerGroups = new Dictionary<int, MarkerGroupHelper>();
        #endregion
    }
}
