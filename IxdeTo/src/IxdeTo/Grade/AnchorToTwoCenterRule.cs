/*
 * Grades with two anchor points on a curve, each tied to its own named grade center. The
 * constructor pairs anchors with center names in a SortedList and takes the name paired with the
 * lowest-ordered anchor as the rule's main center. It also stores fresh copies of the anchors, and
 * SecondCenter recovers the other name by elimination. Write stores the base rule data and then
 * the second center name, and Read rebuilds the anchor-to-center pairs after the base rule data
 * has been read.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace IxdeTo.Grade
{
    public class AnchorToTwoCenterRule : MultipleCenterRule
    {

        /// <summary>
        /// Gives back whichever paired name is not m_center; if both anchors carry m_center's name,
        /// that name comes back. Gives an empty string whenever the list does not hold exactly two
        /// pairs, for example after reading an archive older than Version2018R1.
        /// </summary>
        public string SecondCenter
        {
            get
            {
                if(m_anchorWithCenter.Count == 2)
                {
                    return m_anchorWithCenter.Values[0] == m_center ? m_anchorWithCenter.Values[1] : m_anchorWithCenter.Values[0];
                }
                return "";
            }
        }

        /// <summary>
        /// Index 0 follows the sorted anchor order set in the constructor, not the order of the
        /// constructor's arguments.
        /// </summary>
        public GradeAnchorPoint FirstPoint
        {
            get
            {
                return AnchorPoints[0];
            }
        }

        public GradeAnchorPoint SecondPoint
        {
            get
            {
                return AnchorPoints[1];
            }
        }

        /// <summary>
        /// Reports the main center and then the second one; the second entry is an empty string
        /// when SecondCenter finds no pair.
        /// </summary>
        public override List<string> GetUsedCenter()
        {
            return new List<string>() { Center, SecondCenter };
        }

        public AnchorToTwoCenterRule() { }

        public AnchorToTwoCenterRule(GradeCenter center, GradeCenter sndCenter, GradeAnchorPoint fstAnchorPoint, GradeAnchorPoint sndAnchorPoint)
        {
            // Dictionary.Add throws ArgumentException if both anchors compare equal as keys, so
            // the two anchors must differ.
            var anchorWitCenter = new Dictionary<GradeAnchorPoint, string>()
            {
                {fstAnchorPoint, center.Name},
                {sndAnchorPoint, sndCenter.Name}
            };

            // SortedList reorders the two anchors by the GradeAnchorPoint comparison, so index 0
            // may not be fstAnchorPoint; the rule's center is the one paired with index 0.
            m_anchorWithCenter = new SortedList<GradeAnchorPoint, string>(anchorWitCenter);
            m_center = m_anchorWithCenter.Values[0];
            m_anchorPoints = new List<GradeAnchorPoint>();

            // Each anchor is rebuilt from only NormalParam, ScaleAmount and Mode, so
            // m_anchorPoints shares no objects with the caller or with the keys of
            // m_anchorWithCenter.
            for(int i = 0; i < m_anchorWithCenter.Count; i++)
            {
                var anch = m_anchorWithCenter.Keys[i];
                var newAnchPt = new GradeAnchorPoint() { NormalParam = anch.NormalParam, ScaleAmount= anch.ScaleAmount, Mode=anch.Mode};
                m_anchorPoints.Add(newAnchPt);
            }
        }

        /// <summary>
        /// Looks both centers up by name in the given processor and passes them through the
        /// constructor, which sorts and copies the anchors again.
        /// </summary>
        public override GradeAnchorRule CloneRule(GradeProcessor processor)
        {
            var c = processor.GetCenter(m_center);
            var c2 = processor.GetCenter(SecondCenter);
            return new AnchorToTwoCenterRule(c, c2, AnchorPoints[0], AnchorPoints[1]);
        }

        protected override void Read(IInputArchive archive, uint version)
        {
            BaseRuleRead(archive, version);
            if(version >= Persistency.Version2018R1)
            {
                string sndCenterName = archive.ReadString();
                // Pairs the anchors left by the base read with the main center and the archived
                // second name, rebuilding the same mapping the constructor makes.
                m_anchorWithCenter.Add(m_anchorPoints[0], m_center);
                m_anchorWithCenter.Add(m_anchorPoints[1], sndCenterName);
            }
        }

        protected override void Write(IOutputArchive archive)
        {
            BaseRuleWrite(archive);
            // Written after the base data, which is the order Read expects when it reads the
            // second name.
            archive.WriteString(SecondCenter);
        }
    }

}
