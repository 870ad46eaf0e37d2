using Rhino.DocObjects;
using Rhino.Geometry;

namespace IxdeTo
{
    /// <summary>
    /// Static class to convert <see cref="AnnotationObjectBase"/> to adapter object.
    /// </summary>
    public static class DimensionAdapter
    {
        /// <summary>
        /// Get a <see cref="DimensionAdapterObject"/> of this <see cref="AnnotationObjectBase"/>
        /// if supported. Returns null if not supported.
        /// </summary>
        /// <param name="annotationObjectBase">Annotation object base instance.</param>
        public static DimensionAdapterObject GetDimensionAdapterObject(AnnotationObjectBase annotationObjectBase)
        {
            var annotation = annotationObjectBase?.AnnotationGeometry;
            // Only dimensions and leaders are wrapped; every other annotation type, and a null
            // object, gives null.
            if (annotation is Dimension || annotation is Leader)
            {
                return new DimensionAdapterObject(annotation);
            }
            return null;
        }
    }
}
