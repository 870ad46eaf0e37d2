/*
 * Abstract base for rules that grade a curve from anchor points relative to a named center.
 * Subclasses supply grading, cloning and the list of center names they use. The base uses that
 * list to check validity against the processor and to gather every upstream master curve and
 * center, which callers use to detect dependency loops. Serialize writes the concrete type's full
 * name before the data, so Deserialize can create that subclass by reflection and then call its
 * Read override.
 */
using System;
using System.Collections.Generic;

namespace IxdeTo.Grade
{
    public abstract class GradeAnchorRule
    {
        /// <summary>
        /// Stored as a name rather than an object, so renames go through ReplaceCenter and lookups
        /// go through the processor.
        /// </summary>
        protected string m_center;
        protected List<GradeAnchorPoint> m_anchorPoints = new List<GradeAnchorPoint>();

        protected internal abstract Rhino.Geometry.Curve Grade(GradeProcessor proc, string targetSize, bool isUpper, Rhino.Geometry.Curve sampleSizeCurve);
        public abstract GradeAnchorRule CloneRule(GradeProcessor proc);
        public abstract List<string> GetUsedCenter();

        public virtual List<GradeAnchorPoint> AnchorPoints => m_anchorPoints;

        public virtual string Center => m_center;

        protected GradeAnchorRule()
        {
            m_center = "";
            m_anchorPoints = new List<GradeAnchorPoint>();
        }

        /// <summary>
        /// Copies each anchor into a new object, so later edits to the source list or its points do
        /// not reach this rule; a null center gives an empty name.
        /// </summary>
        protected GradeAnchorRule(GradeCenter center, List<GradeAnchorPoint> anchors)
        {
            if (center == null)
                m_center = "";
            else
                m_center = center.Name;
            m_anchorPoints = new List<GradeAnchorPoint>();
            if (anchors != null)
            {
                foreach (var ap in anchors)
                {
                    GradeAnchorPoint gap = new GradeAnchorPoint
                    {
                        ScaleAmount = ap.ScaleAmount,
                        NormalParam = ap.NormalParam,
                        Mode = ap.Mode
                    };
                    m_anchorPoints.Add(gap);
                }
            }
        }

        #region Rule invalidation
        public virtual bool IsRuleValid(GradeProcessor proc)
        {
            var usedCenters = GetUsedCenter();
            // Empty names mean no center and are not checked; any other name the processor cannot
            // find makes the rule invalid.
            foreach (string centName in usedCenters)
            {
                if (!string.IsNullOrEmpty(centName))
                {
                    var center = proc.GetCenter(centName);
                    if (center == null)
                        return false;
                }
            }
            return true;
        }
        #endregion

        #region Dependency resolution for checking loop
        /// <summary>
        /// Adds to both sets every center reachable from the used centers through master chains,
        /// and every curve they rely on through margin curves and intersection parents. Margin
        /// curve rules are followed recursively, and names missing from the processor are skipped.
        /// </summary>
        public virtual void GetMasterCurves(GradeProcessor proc, HashSet<Guid> curveIds, HashSet<string> centerNames)
        {
            foreach (string centerName in GetUsedCenter())
            {
                var center = proc.GetCenter(centerName);
                if (center != null)
                {
                    centerNames.Add(centerName);
                    var hs = center.GetAllMasters(proc);
                    centerNames.UnionWith(hs);
                    // hs now holds the master chain plus this center, so the loop below checks
                    // intersection parents for each of them.
                    hs.Add(centerName);
                    if (center.GradeMarginCurve != Guid.Empty)
                    {
                        curveIds.Add(center.GradeMarginCurve);
                        var marginCurve = NodeRegistry.Get(proc.DocId, center.GradeMarginCurve) as BaseCurveNode;
                        // Recursion follows the margin curve's own anchor rule, adding whatever it
                        // depends on.
                        if (marginCurve != null)
                            marginCurve.AnchorRule.GetMasterCurves(proc, curveIds, centerNames);
                    }
                    if (center is IntersectionGradeCenter ic)
                    {
                        curveIds.Add(ic.FirstObjectId);
                        curveIds.Add(ic.SecondObjectId);
                    }
                    foreach (var cName in hs)
                    {
                        if (proc.GetCenter(cName) is IntersectionGradeCenter igc)
                            igc.CheckMastersOnParents(proc, curveIds, centerNames);
                    }
                }
            }
        }
        #endregion

        #region Import/Export
        /// <summary>
        /// Writes this rule with its type name to allow the polymorphic
        /// reading of rules.
        /// </summary>
        internal static void Serialize(IOutputArchive archive, GradeAnchorRule rule)
        {
            Type t = rule.GetType();
            archive.WriteString(t.FullName);
            rule.Write(archive);
        }

        /// <summary>
        /// An override that adds fields must read them back in the same order in its Read override.
        /// </summary>
        protected virtual void Write(IOutputArchive archive)
        {            
            BaseRuleWrite(archive);
        }

        protected void BaseRuleWrite(IOutputArchive archive)
        {
            archive.WriteString(Center);

            // A null list is written as zero anchors, which BaseRuleRead reads back as an empty
            // list.
            if (m_anchorPoints == null)
            {
                archive.WriteInt(0);
            }
            else
            {
                archive.WriteInt(m_anchorPoints.Count);
                foreach (var ap in m_anchorPoints)
                {
                    // For each anchor: scale, then parameter, then mode as an int, the order
                    // BaseRuleRead expects.
                    archive.WriteDouble(ap.ScaleAmount);
                    archive.WriteDouble(ap.NormalParam);
                    archive.WriteInt((int)ap.Mode);
                }
            }
        }

        internal static GradeAnchorRule Deserialize(IInputArchive archive, uint version)
        {
            var typeName = archive.ReadString();
            // The type is looked up only in this assembly. A missing name, or a type that is
            // abstract or not a subclass, gives a null rule that is not read.
            Type t = string.IsNullOrEmpty(typeName) ? null : typeof(GradeAnchorRule).Assembly.GetType(typeName);
            GradeAnchorRule rule = null;
            // Activator.CreateInstance needs a parameterless constructor on the subclass.
            if (t != null && !t.IsAbstract && t.IsSubclassOf(typeof(GradeAnchorRule)))
                rule = (GradeAnchorRule)Activator.CreateInstance(t);

            if (rule != null)
                rule.Read(archive, version);
            return rule;
        }

        protected virtual void Read(IInputArchive archive, uint version)
        {
            BaseRuleRead(archive, version);
        }

        protected void BaseRuleRead(IInputArchive archive, uint version)
        {
            m_center = archive.ReadString();
            int apCount = archive.ReadInt();
            m_anchorPoints = new List<GradeAnchorPoint>();
            for (int i = 0; i < apCount; i++)
            {
                double scale = archive.ReadDouble();
                double param = archive.ReadDouble();
                AnchorMode mode = AnchorMode.AnchorXY;
                // Older archives carry no mode field, so their anchors default to AnchorXY.
                if (version >= Persistency.Version2019R2)
                    mode = (AnchorMode)archive.ReadInt();
                m_anchorPoints.Add(new GradeAnchorPoint() { ScaleAmount = scale, NormalParam = param, Mode = mode });
            }
        }
        #endregion

        internal virtual void InvalidateCache()
        { }

        /// <summary>
        /// Renames the stored center only when it equals oldName exactly.
        /// </summary>
        public virtual void ReplaceCenter(string oldName, string name)
        {
            if (m_center == oldName)
                m_center = name;
        }
    }
}
