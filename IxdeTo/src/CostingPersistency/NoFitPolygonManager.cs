using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using DeepNestLib;

namespace CostingPersistency
{
    /// <summary>
    /// Represents an easy facility for handling and storing all the useful information
    /// needed by an Assessor in order to deal with the concept of No-Fit Polygon.
    /// </summary>
    public class NoFitPolygonManager
    {
        #region Fields
        /// <summary>
        /// Set automatically whenever PartToAssess is assigned.
        /// </summary>
        private double m_area;

        private NFP m_part;
        private NFP m_rotated;

        private NFP m_nonInflatedPart;

        private NFP m_nfpPartPart;
        private NFP m_nfpPartRotated;
        private NFP m_nfpRotatedPart;
        private NFP m_nfpRotatedRotated;
        #endregion

        #region Properties

        /// <summary>
        /// Gets or Sets the Part to assess Area (useful for inferring
        /// the No-Fit Polygon Clip Fitness).
        /// </summary>
        public double Area
        {
            get { return m_area; }
            set { m_area = value; }
        } // end property Area

        /// <summary>
        /// Gets or Sets Part (package) to assess (usually is an Inflated Part or a Rotated one).
        /// </summary>
        /// <remarks>
        /// To set a Part, its Area member is computed automatically.
        /// </remarks>
        public NFP PartToAssess
        {
            get { return m_part; }
            // value must not be null, because GetArea is called on it right away.
            set
            {
                m_part = value;
                m_area = m_part.GetArea();
            }
        } // end property PartToAssess

        /// <summary>
        /// Gets or Sets Part (package) in its Rotated version (180°) to assess.
        /// </summary>
        public NFP RotatedPartToAssess
        {
            get { return m_rotated; }
            set { m_rotated = value; }
        } // end property RotatedPartToAssess

        /// <summary>
        /// Gets or Sets the non-inflated version of the Part (package) to assess.
        /// </summary>
        public NFP NonInflatedPart
        {
            get { return m_nonInflatedPart; }
            set { m_nonInflatedPart = value; }
        } // end property NonInflatedPart

        /// <summary>
        /// Gets or Sets the No-Fit Polygon between the Part to assess and itself.
        /// </summary>
        /// <remarks>
        /// No-Fit Polygon is usually computed on the Inflated Part ones.
        /// </remarks>
        public NFP NFPPartPart
        {
            get { return m_nfpPartPart; }
            set { m_nfpPartPart = value; }
        } // end property NFPPartPart

        /// <summary>
        /// Gets or Sets the No-Fit Polygon between the Part to assess and its Rotated one.
        /// </summary>
        /// <remarks>
        /// No-Fit Polygon is usually computed on the Inflated Part ones.
        /// </remarks>
        public NFP NFPPartRotated
        {
            get { return m_nfpPartRotated; }
            set { m_nfpPartRotated = value; }
        } // end property NFPPartRotated

        /// <summary>
        /// Gets or Sets the No-Fit Polygon between the Rotated Part to assess and the Part one.
        /// </summary>
        /// <remarks>
        /// No-Fit Polygon is usually computed on the Inflated Part ones.
        /// </remarks>
        public NFP NFPRotatedPart
        {
            get { return m_nfpRotatedPart; }
            set { m_nfpRotatedPart = value; }
        } // end property NFPRotatedPart

        /// <summary>
        /// Gets or Sets the No-Fit Polygon between the Rotated Parts to assess.
        /// </summary>
        /// <remarks>
        /// No-Fit Polygon is usually computed on the Inflated Part ones.
        /// </remarks>
        public NFP NFPRotatedRotated
        {
            get { return m_nfpRotatedRotated; }
            set { m_nfpRotatedRotated = value; }
        } // end property NFPRotatedRotated
		#endregion

		#region Public interface
		/// <summary>
		/// Computes the No-Fit Polygons of the Parts to assess.
		/// </summary>
		/// <param name="justRotated">A flag raised for knowing if a
		/// partial No-Fit Polygon computation is owed due in order to
		/// limiting the process workload.</param>
		public bool ComputeNFPs(CancellationTokenSource tokenSource = null, bool justRotated = false)
        {
            // Cancellation is checked only between steps, never while an NFP is being computed.
            if (tokenSource != null && tokenSource.IsCancellationRequested)
            {
                return false;
            }
            //Part vs Rotated (it means with rotation achieved)
            m_nfpPartRotated = GetOuterNFP(m_part, m_rotated);
            if (m_nfpPartRotated == null)
            {
                return false;
            }
            if (justRotated)
            {
                return true;
            }

            if (tokenSource != null && tokenSource.IsCancellationRequested)
            {
                return false;
            }
            //Part vs Part
            m_nfpPartPart = GetOuterNFP(m_part, m_part);
            if (m_nfpPartPart == null)
            {
                return false;
            }

            if (tokenSource != null && tokenSource.IsCancellationRequested)
            {
                return false;
            }
            // Turning both polygons of a pair by 180° turns their NFP by 180°, so this avoids a
            // second NFP computation. This holds only if RotatedPartToAssess is PartToAssess
            // turned 180° about the origin.
            m_nfpRotatedPart = GeometryUtil.RotatePolygon(m_nfpPartRotated, 180);
            if (m_nfpRotatedPart == null)
            {
                return false;
            }
            m_nfpRotatedRotated = GeometryUtil.RotatePolygon(m_nfpPartPart, 180);
            if (m_nfpRotatedRotated == null)
            {
                return false;
            }

            return true;
        } // end method ComputeNFPs

        /// <summary>
        /// Gets the NFP outcropping the second polygon.
        /// </summary>
        public NFP GetOuterNFP(NFP A, NFP B)
        {
            // Only the first polygon returned is used, and any further ones are dropped. A null,
            // empty or zero-point result gives null.
            var nfps = BackgroundUtils.ComputeNFP(A, B, 0.001);
            if (nfps == null || nfps.Length == 0)
            {
                return null;
            }
            var outcropping = nfps.First();
            if (outcropping == null || outcropping.Length == 0)
            {
                return null;
            }
            return outcropping;
        }

        /// <summary>
        /// Gets the Polygon resulting from the union of two Parts
        /// to be accounted based on a specified configuration.
        /// </summary>
        public NFP GetCoupleNFP(PlacementItem partAplacement, bool isCoupleRotated, PlacementItem vector, decimal clipperScale)
        {
            NFP rotationContoursToPythonUnion = new NFP();
            if (partAplacement.rotation != 0 && isCoupleRotated) //rotated | rotated
            {
                rotationContoursToPythonUnion = new NFP(NFPRotatedRotated.Duplicate());
            }
            else if (partAplacement.rotation != 0 && !isCoupleRotated) //rotated | plain
            {
                rotationContoursToPythonUnion = new NFP(NFPRotatedPart.Duplicate());
            }
            else if (partAplacement.rotation == 0 && isCoupleRotated) //plain | rotated
            {
                rotationContoursToPythonUnion = new NFP(NFPPartRotated.Duplicate());
            }
            else //plain | plain
            {
                rotationContoursToPythonUnion = new NFP(NFPPartPart.Duplicate());
            }

            var vectToTransform = new PlacementItem();
            // The vector is reversed for a rotated couple.
            if (isCoupleRotated)
            {
                vectToTransform.X = -vector.X;
                vectToTransform.Y = -vector.Y;
            }
            else
            {
                vectToTransform.X = vector.X;
                vectToTransform.Y = vector.Y;
            }

            NFP pTranslated, vTranslated, nfp;
            // The NFP is placed at A, a second copy is shifted by the vector, and the union of
            // both is shifted back. With vector (10,0) and no couple rotation, the result covers
            // A's NFP at offset 0 and at offset -10. When the couple is rotated, it covers offset
            // 0 and offset +10.
            pTranslated = rotationContoursToPythonUnion.GetTranslated(partAplacement.X, partAplacement.Y);
            vTranslated = pTranslated.GetTranslated(vectToTransform.X, vectToTransform.Y);
            if (!AssessmentUtils.UnifyPolygons(
                    new List<NFP>() { pTranslated, vTranslated },
                    clipperScale,
                    out nfp))
            {
                return null;
            }

            return nfp.GetTranslated(-vectToTransform.X, -vectToTransform.Y);
        }

        /// <summary>
        /// Gets the Dictionary of the NFPs placed before the current one.
        /// </summary>
        public bool RetrieveFormerNFPs(List<PlacementItem> placements,
            bool isCurrentRotated,
            out Dictionary<int, NFP> formerNFPs)
        {
            formerNFPs = new Dictionary<int, NFP>();

            //Cast of the NFPs of the rotated or not ones
            for (int index = 0; index < placements.Count; index++)
            {
                NFP nfp;
                if (placements[index].rotation != 0 && isCurrentRotated)
                {//rotated | rotated
                    nfp = new NFP(NFPRotatedRotated.Duplicate());
                }
                else if (placements[index].rotation != 0 && !isCurrentRotated)
                { //rotated | plain
                    nfp = new NFP(NFPRotatedPart.Duplicate());
                }
                else if (placements[index].rotation == 0 && isCurrentRotated)
                { //plain | rotated
                    nfp = new NFP(NFPPartRotated.Duplicate());
                }
                else
                { //plain | plain
                    nfp = new NFP(NFPPartPart.Duplicate());
                }

                // The placement offset is added to the NFP's own X and Y, and then
                // ApplyTransformation runs before the NFP is stored.
                nfp.X += placements[index].X;
                nfp.Y += placements[index].Y;
                nfp.ApplyTransformation();

                formerNFPs.Add(index, nfp);
            }

            return true;
        } // end method RetrieveFormerNFPs
		#endregion
	} // end class NoFitPolygonManager
}
