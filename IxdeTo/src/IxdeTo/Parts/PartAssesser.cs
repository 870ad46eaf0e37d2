/*
 * Estimates how tightly a pattern part repeats in a layout. PlacePolygons searches no-fit-polygon
 * placements for six copies whose anchor points span the smallest parallelogram, and
 * ComputeEfficiency reports twice the part's area over that parallelogram's area. Results are
 * drawn on a child layer of "Assessments". The six placed allowance curves, the best efficiency
 * and the layer path are saved through Write and Read. When loading, and when InitAssessmentLayer
 * finds an existing layer, the saved curves are checked against the part's current border length;
 * a mismatch goes through SetAsInvalid, which clears drawings and placements, resets efficiency to
 * -1 and raises UpdateEfficiency.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using DeepNestLib;
using WelroNor;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Math = System.Math;

namespace IxdeTo.Parts
{
    public class PartAssesser : BasePartAssesser
    {
        /// <summary>
        /// Shared threshold: ComputeEfficiency rejects unused area at or below -0.01, and
        /// PlacePolygons keeps a candidate only when GetInterlockingArea returns more than -0.01.
        /// </summary>
        private const double Eps = -0.01;
        private string m_targetLayerFullPath;
        public const string ParentLayerName = "Assessments";
        private const string PartAssessLayerName = " Assessment";
        private const decimal ClipperScale = 10000000M;
        /// <summary>
        /// -1 means no valid assessment. FinalizeAssessment only replaces it with a strictly larger
        /// value, and SetAsInvalid puts it back to -1.
        /// </summary>
        public double CurrentMaxEfficiency { get; private set; } = -1.0;

        /// <summary>
        /// The base gets an empty size string. The layer path is built before the instance
        /// registers itself with the document's PartManager under the part name.
        /// </summary>
        public PartAssesser(RhinoDoc doc, PatternPart part)
                : base(doc, part, "")
        {
            m_mode = CostingPersistency.PlacementMode.Rotated;
            m_numberOfParts = 6;
            UpdateLayerName();
            var manager = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc));
            manager.SetPartAssesser(part.Name, this);
        }

        public static event Action UpdateEfficiency;
        /// <summary>
        /// Set by InitAssessmentLayer when a saved assessment was redrawn; AssessPart then returns
        /// at once.
        /// </summary>
        public bool PreviousWasLoaded { get; private set; }

        public int GetLayerIndex(RhinoDoc doc)
        {
            // Returns -1 until InitAssessmentLayer has added the layer at the stored path.
            return doc.Layers.FindByFullPath(m_targetLayerFullPath, true);
        }

        internal void RenamePart(string newName)
        {
            m_partName = newName;
            // Only the stored path changes, so GetLayerIndex afterwards looks for a layer under
            // the new name.
            UpdateLayerName();
        }

        /// <summary>
        /// Valid only if a saved no-allowance curve exists, the part still exists, and its current
        /// no-allowance curve has the same length within AssessmentTolerance. If the part has an
        /// allowance property, that value must also exactly equal the allowance used last time.
        /// </summary>
        public bool GetIsCurrentValid(PartManager manager)
        {
            if (m_noAllowanceCurve == null)
                return false;
            var part = manager.Get(m_partName) as PatternPart;
            if (part == null)
            {
                Logger.Error("Cannot find associated part with assessment " + m_partName);
                return false;
            }
            var noAllowanceCurve = NestingUtils.GetNoAllowanceCurve(manager, m_partName);
            if (noAllowanceCurve != null && (RhinoMath.EpsilonEquals(noAllowanceCurve.GetLength(), m_noAllowanceCurve.GetLength(), AssessmentTolerance)))
            {
                if (part.Properties.HasProperty(PatternPart.AllowancePropName))
                {
                    // An unparsable value becomes NaN, and NaN never compares equal, so such a
                    // part counts as invalid.
                    if (part.Properties[PatternPart.AllowancePropName].ToDouble(Double.NaN) == m_internalAllowance)
                        return true;
                }
                else
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Offsets by the part's own allowance property and records it in m_internalAllowance.
        /// Without a usable value (missing, NaN or negative) it returns an unoffset copy and leaves
        /// m_internalAllowance unchanged.
        /// </summary>
        protected override Curve ApplyAllowance(PartManager partManager, Curve curve)
        {
            var part = partManager.Get(m_partName) as PatternPart;
            if (part == null)
                return null;
            if (part.Properties.HasProperty(PatternPart.AllowancePropName))
            {
                var allowance = part.Properties[PatternPart.AllowancePropName].ToDouble(Double.NaN);
                if (!Double.IsNaN(allowance) && allowance >= 0)
                {
                    m_internalAllowance = allowance;
                    return NestingUtils.ApplyAllowance(curve, allowance, Point3d.Unset, m_correctCurveLength, AssessmentTolerance);
                }
            }
            return curve.DuplicateCurve();
        }

        /// <summary>
        /// Returns the assessment layer index, or -1 if the curves or the part cannot be found. A
        /// new layer means a fresh search is needed. An existing layer either gets its saved
        /// assessment redrawn, or is invalidated when the saved data is empty or no longer matches
        /// the part's border.
        /// </summary>
        public int InitAssessmentLayer(RhinoDoc doc, bool visible = true)
        {
            if (!LoadCurve(doc))
            {
                Logger.Error("Cannot load current curves for assessment");
                return -1;
            }
            var pManager = PartManager.AcquireFromDoc(doc);
            var part = pManager.Get(m_partName) as PatternPart;
            if (part == null)
            {
                Logger.Error("Cannot find associated part with assessment " + m_partName);
                return -1;
            }
            var table = doc.Layers;
            var parentIndex = Utility.FindLayerByFullPath(doc, ParentLayerName);
            // The green parent layer is created once and shared by all part assessments.
            if (parentIndex == -1)
                parentIndex = table.Add(ParentLayerName, Color.Green);
            var partLayerName = UpdateLayerName();
            var index = GetLayerIndex(doc);
            if (index == -1)
            {
                // The layer is added under the parent's Id, so its full path matches the one
                // UpdateLayerName stored.
                Layer layer = new Layer(){ParentLayerId = table[parentIndex].Id, Name = partLayerName,IsVisible = visible};
                layer.SetPersistentVisibility(visible);
                index = table.Add(layer);
                PreviousWasLoaded = false;
            }
            else
            {
                if (m_bestPlacementsWithAllowance.Count == 0)
                {
                    RhinoApp.WriteLine(I18n.Tr("Previous assessment failed, must recompute"));
                    Logger.Info("Best placement empty");
                    SetAsInvalid(doc);
                    return index;
                }
                // Only the first saved curve is compared, using its length against the part's
                // current corrected length.
                if (!RhinoMath.EpsilonEquals(m_bestPlacementsWithAllowance[0].GetLength(), m_correctCurveLength, AssessmentTolerance))
                {
                    RhinoApp.WriteLine(I18n.Tr("Part border changed since last assessment. Must recompute"));
                    SetAsInvalid(doc);
                    return index;
                }
                //clear layer
                foreach (var ro in doc.Objects.FindByLayer(doc.Layers[index]))
                    Utility.DeleteRhinoObject(doc, ro);
                PreviousWasLoaded = true;
                FinalizeAssessment(doc);
            }
            return index;
        }

        private void SetAsInvalid(RhinoDoc doc)
        {
            if (!string.IsNullOrEmpty(m_targetLayerFullPath))
            {
                int layer = GetLayerIndex(doc);
                if (layer > -1)
                    foreach (var ro in doc.Objects.FindByLayer(doc.Layers[layer]))
                        Utility.DeleteRhinoObject(doc, ro);
            }
            m_bestPlacementsWithAllowance.Clear();
            // Replaces the transforms with a fresh array of default values, one per part.
            m_curveTrafos = new Transform[m_numberOfParts];
            PreviousWasLoaded = false;
            CurrentMaxEfficiency = -1;
            UpdateEfficiency?.Invoke();
        }

        /// <summary>
        /// Returns true without work when a saved assessment was loaded. False when there is no
        /// allowance curve or on cancellation. A null result from PlacePolygons' search also
        /// returns false.
        /// </summary>
        public bool AssessPart(CancellationTokenSource tokenSource = null)
        {
            if (PreviousWasLoaded)
                return true;
            if (m_allowanceCurve == null)
                return false;
            // Initialize must run before ComputeNFPs, and the no-fit polygons must exist before
            // PlacePolygons reads them from m_NFPmanager.
            Initialize();
            m_NFPmanager.ComputeNFPs(tokenSource);
            if (tokenSource != null && tokenSource.IsCancellationRequested)
                return false;
            List<PlacementItem> minPlacements = PlacePolygons(tokenSource, m_NFPmanager, out NFP bestParallelogram, out double scaleArea);
            if (tokenSource != null && tokenSource.IsCancellationRequested)
                return false;
            if (minPlacements == null)
                return false;
            // Turns the six winning placements into the transforms that RetrieveTransformedCurves
            // later applies.
            m_curveTrafos = GetTransformsFromPlacements(minPlacements, m_curveTrafos);
            return true;
        }

        /// <summary>
        /// Builds six copies: copy 0 is fixed at the origin, and copy 1 is the rotated part at a
        /// vertex of the rotated no-fit polygon. Copy 2 is the unrotated part where the first two
        /// no-fit polygons cross, and copy 4 comes from FindPlacements56CoupleAs24Near13. Copies 3
        /// and 5 are derived from copies 1 and 4 by subtracting copy 2's offset. Each copy-1
        /// candidate runs in parallel, and the arrangement whose corner parallelogram has the
        /// smallest area wins.
        /// </summary>
        public List<PlacementItem> PlacePolygons(CancellationTokenSource tokenSource, CostingPersistency.NoFitPolygonManager data, out NFP outBestParallelogram, out double outMinScaleArea)
        {
            // This list is both the lock object and the result marker. It starts with one polygon
            // and holds six only after some candidate has been accepted.
            List<NFP> bestPlacedParts = new List<NFP>(){data.PartToAssess};
            ParallelOptions po;
            var points = new NFP(data.NFPPartRotated).GetPoints();
            var secondPlacements = CostingPersistency.AssessmentUtils.GetAllPossiblePlacements(new NFP(data.RotatedPartToAssess), true, points);
            // No spot for the second copy means no arrangement can be built.
            if (secondPlacements.Count == 0)
            {
                outBestParallelogram = null;
                outMinScaleArea = Double.NaN;
                return null;
            }
            double minScaleArea = Double.MaxValue;
            List<PlacementItem> minPlacements = new List<PlacementItem>();
            NFP bestParallelogram = new NFP();
            po = new ParallelOptions();
            if (tokenSource != null)
                po.CancellationToken = tokenSource.Token;
            try
            {
                Parallel.For(0, secondPlacements.Count, po, j =>
                {
                    var rotate = secondPlacements[j];
                    List<PlacementItem> placements = new List<PlacementItem>() { new PlacementItem(), rotate };
                    NFP rotated = CostingPersistency.AssessmentUtils.Translate(data.RotatedPartToAssess, rotate);
                    List<NFP> currPlacement = new List<NFP>();
                    double currScaleArea;
                    NFP currParallelogram;
                    List<PlacementItem> currPlacements;
                    List<NFP> currPlacementNFP;
                    // Each worker copies the shared best into locals under the lock and then
                    // searches without holding it. Its local best starts at the global best, so
                    // only improvements on it survive the merge.
                    lock (bestPlacedParts)
                    {
                        currPlacement.AddRange(bestPlacedParts);
                        currPlacement.Add(rotated);
                        currScaleArea = minScaleArea;
                        currParallelogram = new NFP(bestParallelogram);
                        currPlacements = new List<PlacementItem>(minPlacements);
                        currPlacementNFP = new List<NFP>(bestPlacedParts);
                    }
                    data.RetrieveFormerNFPs(placements, false, out var dic);
                    // The two no-fit polygons for copies 0 and 1; the third copy is tried where
                    // their boundaries cross on the union outline.
                    var first = dic[0];
                    var second = dic[1];
                    if (!CostingPersistency.AssessmentUtils.UnifyPolygons(new List<NFP>() { first , second }, ClipperScale, out var unions))
                        return;
                    var intersections = NFP.FindIntersections(dic[0], dic[1], unions, 0.001);
                    if (intersections.Count == 0)
                        return;
                    var thirdPlacements = CostingPersistency.AssessmentUtils.GetAllPossiblePlacements(new NFP(data.PartToAssess), false, intersections);
                    if (thirdPlacements.Count == 0)
                        return;
                    for (int x = 0; x < thirdPlacements.Count; x++)
                    {
                        if (tokenSource != null && tokenSource.IsCancellationRequested)
                            return;
                        var newPlacement = thirdPlacements[x];
                        var currPlacements2 = new List<PlacementItem>(placements);
                        currPlacements2.Add(newPlacement);
                        rotated = CostingPersistency.AssessmentUtils.Translate(data.PartToAssess, newPlacement);
                        var currPlacementNFP2 = new List<NFP>(currPlacement);
                        currPlacementNFP2.Add(rotated);

                        // Negated offset of copy 2, reused to place copies 3 and 5.
                        var translation = new PlacementItem()
                        {
                            X = -currPlacements2[2].X, Y = -currPlacements2[2].Y
                        };
                        // Copy 3 sits at copy 1 minus copy 2. For example, copy 1 at (10,0) and
                        // copy 2 at (3,5) give copy 3 at (7,-5).
                        var translated = new PlacementItem()
                        {
                            X = translation.X + currPlacements2[1].X, Y = translation.Y + currPlacements2[1].Y, rotation = 180
                        };
                        currPlacements2.Add(translated);
                        rotated = new NFP(data.RotatedPartToAssess.Duplicate()); 
                        rotated = CostingPersistency.AssessmentUtils.Translate(rotated, translated);
                        currPlacementNFP2.Add(rotated);
                        var placements56 = CostingPersistency.AssessmentUtils.FindPlacements56CoupleAs24Near13(data, currPlacements2, ClipperScale, 0.001);
                        if (placements56 != null && placements56.Count > 0)
                        {
                            for (int y = 0; y < placements56.Count; y++)
                            {
                                if (tokenSource != null && tokenSource.IsCancellationRequested)
                                    return;
                                var newPlacement56 = placements56[y];
                                var currPlacements3 = new List<PlacementItem>(currPlacements2);
                                currPlacements3.Add(newPlacement56);
                                rotated = CostingPersistency.AssessmentUtils.Translate(data.RotatedPartToAssess, newPlacement56);
                                var currPlacementNFP3 = new List<NFP>(currPlacementNFP2);
                                currPlacementNFP3.Add(rotated);

                                // Copy 5 sits at copy 4 minus copy 2. With copy 4 at (12,8) and
                                // copy 2 at (3,5), copy 5 lands at (9,3).
                                translated = new PlacementItem() { X = translation.X + newPlacement56.X, Y = translation.Y + newPlacement56.Y, rotation = 180 };
                                currPlacements3.Add(translated);
                                rotated = new NFP(data.RotatedPartToAssess.Duplicate());
                                rotated = CostingPersistency.AssessmentUtils.Translate(rotated, translated);
                                currPlacementNFP3.Add(rotated);
                                // The list is replaced by the uninflated polygons, so the area
                                // below is measured without allowance.
                                currPlacementNFP3 = CostingPersistency.AssessmentUtils.RetrieveNonInflatedPolys(data, currPlacements3);
                                double scaleArea;
                                // Corners come from copies 1, 3, 5 and 4. With the worked offsets
                                // these are (10,0), (7,-5), (9,3) and (12,8): a parallelogram
                                // whose sides are copy 2's offset (3,5) and copy 4 minus copy 1,
                                // which is (2,8).
                                var curr = CostingPersistency.AssessmentUtils.GetParallelogram(currPlacementNFP3, new[] { 1, 3, 5, 4 }, out scaleArea);
                                if (scaleArea < currScaleArea && CostingPersistency.AssessmentUtils.GetInterlockingArea(data, scaleArea) > Eps)
                                {
                                    currScaleArea = scaleArea;
                                    currParallelogram = curr;
                                    currPlacements = currPlacements3;
                                    currPlacementNFP = currPlacementNFP3;
                                }
                            }
                        }
                    }
                    if (tokenSource != null && tokenSource.IsCancellationRequested)
                        return;
                    lock (bestPlacedParts)
                    {
                        // Checked again under the lock, because another worker may have stored a
                        // smaller area since the snapshot.
                        if (currScaleArea < minScaleArea && CostingPersistency.AssessmentUtils.GetInterlockingArea(data, currScaleArea) > Eps)
                        {
                            minScaleArea = currScaleArea;
                            bestParallelogram = currParallelogram;
                            minPlacements.Clear();
                            minPlacements.AddRange(currPlacements);
                            //inserted placements
                            bestPlacedParts.Clear();
                            bestPlacedParts.AddRange(currPlacementNFP);
                        }
                    }
                });
            } 
            catch { }
            outBestParallelogram = bestParallelogram;
            outMinScaleArea = minScaleArea;
            // Fewer than six polygons means no candidate was ever accepted.
            if (bestPlacedParts.Count != 6 || (tokenSource != null && tokenSource.IsCancellationRequested))
            {
                bestParallelogram = null;
                minScaleArea = Double.NaN;
                return null;
            }
            return minPlacements;
        }

        /// <summary>
        /// Uses the same corners as the search, taken from the start points of curves 1, 3, 5 and
        /// 4, so at least six curves are required. The absolute value makes the area independent of
        /// corner order.
        /// </summary>
        public NFP GetParallelogram(List<Curve> noAllowanceCurrPlacements, out double scaleArea)
        {
            List<SvgPoint> points = new List<SvgPoint>();
            NFP nfp = new NFP();
            points.Add(ToSvgPoint(noAllowanceCurrPlacements[1].PointAtStart));
            points.Add(ToSvgPoint(noAllowanceCurrPlacements[3].PointAtStart));
            points.Add(ToSvgPoint(noAllowanceCurrPlacements[5].PointAtStart));
            points.Add(ToSvgPoint(noAllowanceCurrPlacements[4].PointAtStart));
            nfp.Points = points;
            scaleArea = Math.Abs(GeometryUtil.PolygonArea(nfp));
            return nfp;
        }

        public void FinalizeAssessment(RhinoDoc doc)
        {
            // The parts are drawn once as transformed outlines. The allowance versions are drawn
            // again with the "Border" linetype only when an internal allowance is set.
            var transformed = RetrieveTransformedCurves(out var allowed);
            int layerIndex = GetLayerIndex(doc);
            var attributes = doc.CreateDefaultAttributes();
            attributes.LayerIndex = layerIndex;
            attributes.ColorSource = ObjectColorSource.ColorFromObject;
            DrawCurves(doc, transformed, attributes);
            if (m_internalAllowance > 0)
            {
                attributes.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
                attributes.LinetypeIndex = doc.Linetypes.Find("Border", true);
                DrawCurves(doc, allowed, attributes);
            }
            // The out value is the parallelogram's area, which ComputeEfficiency turns into a
            // percentage.
            NFP par = GetParallelogram(transformed, out double efficiency);
            DrawParallelogram(doc, par);
            double val = ComputeEfficiency(efficiency);
            // An invalid result returns -1, which never beats the starting value, so it cannot
            // replace stored placements.
            if (val > CurrentMaxEfficiency)
            {
                m_bestPlacementsWithAllowance = allowed;
                CurrentMaxEfficiency = val;
                UpdateEfficiency?.Invoke();
            }
        }

        /// <summary>
        /// Expects at least six curves: copy 0 red, copy 1 white, copies 2–3 green, copies 4–5
        /// purple. It changes ObjectColor on the attributes passed in.
        /// </summary>
        private void DrawCurves(RhinoDoc doc, List<Curve> curves, ObjectAttributes attributes)
        {
            attributes.ObjectColor = Color.Red;
            doc.Objects.Add(curves[0], attributes);
            attributes.ObjectColor = Color.White;
            doc.Objects.Add(curves[1], attributes);
            attributes.ObjectColor = Color.Green;
            doc.Objects.Add(curves[2], attributes);
            doc.Objects.Add(curves[3], attributes);
            attributes.ObjectColor = Color.Purple;
            doc.Objects.Add(curves[4], attributes);
            doc.Objects.Add(curves[5], attributes);
        }

        private void DrawParallelogram(RhinoDoc doc, NFP parall)
        {
            // The first corner is repeated at the end to close the polyline, and all points are
            // placed at z = 0.
            var poly = new PolylineCurve(new List<Point3d>() { new Point3d(parall[0].X, parall[0].Y, 0), new Point3d(parall[1].X, parall[1].Y , 0), new Point3d(parall[2].X, parall[2].Y , 0), new Point3d(parall[3].X, parall[3].Y , 0) , new Point3d(parall[0].X, parall[0].Y , 0)});
            if (doc != null)
            {
                var attributes = doc.CreateDefaultAttributes();
                attributes.LayerIndex = GetLayerIndex(doc);
                attributes.ColorSource = ObjectColorSource.ColorFromObject;
                attributes.ObjectColor = Color.Black;
                doc.Objects.AddCurve(poly, attributes);
            }
        }

        /// <summary>
        /// Two parts fill one parallelogram cell. For example, a part area of 10 and a
        /// parallelogram of 25 leave 5 unused and give 80%. A parallelogram of 19.99 leaves -0.01,
        /// which is at or below Eps, so it is rejected with -1. Areas just under 20 but above 19.99
        /// would exceed 100% and are capped.
        /// </summary>
        private double ComputeEfficiency(double scaleArea)
        {
            double singleArea = MathHelper.CurveArea(m_noAllowanceCurve);
            double unusedArea = scaleArea - 2 * singleArea;
            double efficiency = 2 * singleArea / scaleArea * 100;
            if (unusedArea <= Eps)
            {
                RhinoApp.WriteLine(m_partName + I18n.Tr(" placement is invalid, please edit it using specific part context menu item"));
                return -1;
            }
            if (efficiency > 100)
                efficiency = 100;
            RhinoApp.WriteLine(m_partName + I18n.Tr(" assessment: Pieces Area: {0:F4}, Parallelogram Area: {1:F4} ==> Efficiency:{2:F4}%", singleArea, scaleArea, efficiency));
            return efficiency;
        }

        internal void Write(IOutputArchive archive)
        {
            archive.WriteInt(-1); //6 allowed curves
            // Writes at most six curves and stops early if fewer are stored. Read, for current
            // versions, always reads six.
            for (var i = 0; i < 6; i++)
            {
                if (m_bestPlacementsWithAllowance.Count <= i)
                    break;
                archive.WriteGeometry(m_bestPlacementsWithAllowance[i].DuplicateCurve());
            }  
            archive.WriteDouble(CurrentMaxEfficiency);
            archive.WriteString(m_targetLayerFullPath);
        }

        internal void Read(RhinoDoc doc, IInputArchive archive, int version)
        {
            // The leading integer written by Write is read and discarded.
            archive.ReadInt();
            if (version < Persistency.Version2025R1)
            {
                //reading unused guid array
                archive.ReadGuidArray();
            }
            if (version < Persistency.Version2025R1)
            {
                // Older files store placements in a different layout, converted by
                // ReadOldVersionPlacements.
                ReadOldVersionPlacements(archive);
            }
            else
            {
                for (var i = 0; i < 6; i++)
                {
                    m_bestPlacementsWithAllowance.Add(archive.ReadGeometry());
                }
            }
            // Older versions leave efficiency and layer path at their defaults.
            if (version >= 4)
                CurrentMaxEfficiency = archive.ReadDouble();
            if (version >= Persistency.Version2020R1)
                m_targetLayerFullPath = archive.ReadString();
            // Transforms are rebuilt only when the part curve loads and the first saved curve
            // still matches the part's length; otherwise the loaded assessment is discarded.
            if (LoadCurve(doc))
            {
                if (!RhinoMath.EpsilonEquals(m_bestPlacementsWithAllowance[0].GetLength(), m_correctCurveLength, AssessmentTolerance))
                {
                    SetAsInvalid(doc);
                    return;
                }
                RebuildTrafo();
            }
        }

        /// <summary>
        /// Reads eight curves and keeps six. Entries 0 and 1 swap, 2 and 3 swap, 4 stays, 6 becomes
        /// 5, and entries 5 and 7 are dropped.
        /// </summary>
        private void ReadOldVersionPlacements(IInputArchive archive)
        {
            var bestPlacements = new Curve[6];
            for (var j = 0; j < 8; ++j)
            {
                var c = archive.ReadGeometry();
                if (j == 0)
                    bestPlacements[1] = c;
                else if (j == 1)
                    bestPlacements[0] = c;
                else if (j == 2)
                    bestPlacements[3] = c;
                else if (j == 3)
                    bestPlacements[2] = c;
                else if (j == 4)
                    bestPlacements[4] = c;
                else if (j == 6)
                    bestPlacements[5] = c;
            }
            m_bestPlacementsWithAllowance = new List<Curve>(bestPlacements);
        }

        /// <summary>
        /// For each saved curve, first moves the allowance curve's start onto the saved curve's
        /// start. It then rotates about that point by the angle between their start tangents. A2 *
        /// T1 applies the translation first.
        /// </summary>
        private void RebuildTrafo()
        {
            m_curveTrafos = new Transform[6];
            for (int i = 0; i < m_bestPlacementsWithAllowance.Count; i++)
            {
                var bPWA = m_bestPlacementsWithAllowance[i];
                Transform T1 = Transform.Translation(bPWA.PointAtStart - m_allowanceCurve.PointAtStart); 
                var rotDegAngle = GeometryUtility.VectorAngle(m_allowanceCurve.TangentAtStart, bPWA.TangentAtStart);
                var A2 = Transform.Rotation(rotDegAngle, Vector3d.ZAxis, bPWA.PointAtStart);
                m_curveTrafos[i] = A2 * T1;
            }
        }

        /// <summary>
        /// For a part named "Sleeve" the layer is "Sleeve Assessment" with full path
        /// "Assessments::Sleeve Assessment", using Rhino's "::" separator.
        /// </summary>
        private string UpdateLayerName()
        {
            string name = m_partName + PartAssessLayerName;
            m_targetLayerFullPath = "Assessments::" + name;
            return name;
        }
    }
}
