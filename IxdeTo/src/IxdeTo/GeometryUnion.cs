using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdeTo
{
    /// <summary>
    /// Holds exactly one kind of geometry; each accessor throws NotSupportedException unless Sort
    /// matches it.
    /// </summary>
    public struct GeometryUnion
    {
        public enum Kind
        {
            Invalid = 0,
            Circle,
            Curve,
            CurveList
        }

        /// <summary>
        /// A static field, not readonly, so any code can reassign it.
        /// </summary>
        public static GeometryUnion Invalid = new GeometryUnion { Sort = Kind.Invalid };

        private Kind es;
        public Kind Sort
        {
            get => es;
            private set => es = value;
        }

        private Rhino.Geometry.Curve m_crv;
        public Rhino.Geometry.Curve Curve
        {
            get
            {
                if (Sort != Kind.Curve)
                {
                    throw new NotSupportedException("Union is not of curve-type");
                }
                return m_crv;
            }
        }
        /// <summary>
        /// The curve is duplicated, so later Transform calls never change the caller's curve.
        /// </summary>
        public GeometryUnion(Rhino.Geometry.Curve crv)
        {
            Sort = Kind.Curve;
            m_crv = crv.DuplicateCurve();
            m_circle = new Circle();
            m_listCurves = null;
        }

        private Circle m_circle;
        public Circle Circle
        {
            get
            {
                if (Sort != Kind.Circle)
                {
                    throw new NotSupportedException("Union is not of circle-type");
                }
                    
                return m_circle;
            }
        }
        /// <summary>
        /// Circle is a struct, so the union keeps its own copy.
        /// </summary>
        public GeometryUnion(Circle circle)
        {
            Sort = Kind.Circle;
            m_crv = null;
            m_circle = circle;
            m_listCurves = null;
        }

        /// <summary>
        /// Each circle is turned into a NURBS curve, so the result is of CurveList kind, not
        /// Circle. ToCircleList recovers the circles later.
        /// </summary>
        public GeometryUnion(List<Circle> circles)
        {
            Sort = Kind.CurveList;
            m_crv = null;
            m_circle = new Circle();
            m_listCurves = new List<Curve>();
            for (int i = 0; i < circles.Count; i++)
            {
                m_listCurves.Add(circles[i].ToNurbsCurve());
            }
        }

        private List<Rhino.Geometry.Curve> m_listCurves;
        public List<Rhino.Geometry.Curve> CurveList
        {
            get
            {
                if (Sort != Kind.CurveList)
                {
                    throw new NotSupportedException("Union is not of curve list type");
                }

                return m_listCurves;
            }
        }
        /// <summary>
        /// The list is stored as given, not copied, so transforming the union also moves the
        /// caller's curves.
        /// </summary>
        public GeometryUnion(List<Rhino.Geometry.Curve> curves)
        {
            Sort = Kind.CurveList;
            m_crv = null;
            m_circle = new Circle();
            m_listCurves = curves;
        }

        public double Radius
        {
            get
            {
                //If union is Empty then radius returns -1.0.
                switch (Sort)
                {
                    case Kind.Circle: return m_circle.Radius;
                    case Kind.CurveList:
                        //Sort should never be CurveList in Pattern Workbench.
                        //CurveList is only used to avoid using IntPtrs everytime a GeometryUnion with a circle could be created in Rhinocommon,
                        //previously std::vector<on::ccurves::circle> in OpenNurbs.
                        List<Circle> circleList = ToCircleList();
                        // Only the first circle that can be recovered gives the radius; curves
                        // that are not circles are skipped.
                        if (circleList.Count > 0)
                        {
                            return circleList[0].Radius;
                        }
                        break;
                }
                return -1.0;
            }
        }

        /// <summary>
        /// For a list, every curve is transformed even after one fails, and the result is false if
        /// any failed. Invalid gives false.
        /// </summary>
        public bool Transform(Transform trafo)
        {
            bool ret = true;
            switch(Sort)
            {
                case Kind.Circle    : return m_circle.Transform(trafo);
                case Kind.Curve     : return m_crv.Transform(trafo);
                case Kind.CurveList:
                    foreach (var circle in m_listCurves)
                    {
                        ret = circle.Transform(trafo) && ret;
                    }
                    return ret;
                default             : return false;
            }           
        }

        public bool Transform(TransformUtils.Data data)
        {
            bool ret = true;            
            //In Pattern Workbench, wide extended curves (as used by extended piece nodes) have their RotRefId set to Guid.Empty.
            //These extended curves have to be computed using the actual rotation point that was used in TransformCurve().
            //In other words, these extended curves are "virtually" visible to the user and the rotation point was chosen interactively
            //by the user.
            //Other extensions (such as marker node extensions on pieces) have RotRefId != Guid.Empty and these
            //have the exact same internal behavior as geometry rotation points.
            if (data.RotRefId == Guid.Empty)
            {
                // An unset center or one at the origin takes the else branch, which scales and
                // rotates about the origin.
                if (data.RotationCenter != Point3d.Unset && data.RotationCenter != Point3d.Origin)
                {
                    //Because of how hidden rotation points for wide extended curves is computed
                    //when a TransformCurve() call has both scaling and rotation,
                    //We need to do a translation first.
                    ret &= Transform(Rhino.Geometry.Transform.Translation(data.Translation));

                    //Then we can rotate around the actual rotation point, which now
                    //will not be hidden for this kind of extended curves.
                    if (data.Rotation != 0.0)
                    {
                        ret &= Transform(Rhino.Geometry.Transform.Rotation(data.Rotation, data.RotationCenter));
                    }
                }
                //In Pattern Workbench there are two ways of transforming a wide extended curve.
                //
                //If there is no scaling, then the extended curve will have had its rotation point set as a rotation without scaling,
                //and those hidden rotation points will coincide with the actual vertical reference line of Pattern Workbench, at x = 0.
                //
                //Else
                //  First the curve is scaled around the center of the boundary, and then a rotation point is set as with rotation without scaling.
                //  Even though it is somewhat arbitrary, it was decided to place the hidden rotation point at the wide extended curve's centroid,
                //  which in general will be far from the vertical reference line of Pattern Workbench.
                else
                {
                    //If the boundary corresponding to the extended curve is scaled, we need to scale the extended curve
                    //around the boundary scale center and set its rotation point as the curve's centroid.
                    if (data.Scale != 1.0)
                    {
                        // Scales about the origin, not about ScaleCenter.
                        ret &= Transform(Rhino.Geometry.Transform.Scale(Point3d.Origin, data.Scale));
                    }

                    //At this point the hidden point is either the boundary curve center or the vertical reference line X axis, so rotation can done.
                    if (data.Rotation != 0.0)
                    {
                        ret &= Transform(Rhino.Geometry.Transform.Rotation(data.Rotation, Point3d.Origin));
                    }

                    //Finally the translation has to be done.
                    ret &= Transform(Rhino.Geometry.Transform.Translation(data.Translation));
                }
            }
            //Saving extended curves of geometry along with geometry in 3D files will result in these extended curves being actual 3D geometry,
            //but only piece projections can make use of them (they will form the edges of the polygon that makes up the final projection).
            else
            {
                // A scale is applied only when its center is set. In this branch the translation
                // comes before the rotation, unlike the else branch above.
                if (data.Scale != 1.0 && data.ScaleCenter != Point3d.Unset)
                {
                    ret &= Transform(Rhino.Geometry.Transform.Scale(data.ScaleCenter, data.Scale));
                }

                ret &= Transform(Rhino.Geometry.Transform.Translation(data.Translation));


                if (data.Rotation != 0.0 && data.RotationCenter != Point3d.Unset)
                {
                    ret &= Transform(Rhino.Geometry.Transform.Rotation(data.Rotation, data.RotationCenter));
                }
            }

            return ret;
        }

        /// <summary>
        /// Curves that TryGetCircle does not accept are left out, so the result can be shorter than
        /// CurveList. Kinds other than CurveList give an empty list.
        /// </summary>
        public List<Circle> ToCircleList()
        {
            List<Circle> circles = new List<Circle>();
            if (m_listCurves == null)
            {
                return circles;
            }

            for (int i = 0; i < m_listCurves.Count; i++)
            {
                Circle circle;
                if (m_listCurves[i].TryGetCircle(out circle))
                {
                    circles.Add(circle);
                }
            }

            return circles;
        }
    }
}
