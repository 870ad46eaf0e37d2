/*
 * Declares two internal enums, OperationMode with Add, Replace and Delete, and GripStyle with
 * Split and Interpolate; there is no logic here.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Collections;
using Rhino.Geometry;
using netDxf.Entities;
using IxdeTo;
using Parts = IxdeTo.Parts;
using FenreRio.UX;
using FenreRio.Commands;


namespace FenreRio
{
    internal enum OperationMode
    {
        Add,
        Replace,
        Delete
    }
    internal enum GripStyle
    {
        Split,
        Interpolate
    }
}
