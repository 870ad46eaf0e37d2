using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.UI;
using Eto.Forms;
using Eto.Drawing;
using System;


using SimpleJSON;


namespace IxdeTo
{
    /// <summary> Allows passing nodes to the UI. </summary>
    /// <param name="node">The newly-created node.</param>
    /// <returns>Settings for the new node.</returns>
    public delegate NodeUserData CreateNodeDataDelegate(PatternNode node);

    public interface IDeleteCheck
    {
        void DisableChecking();
        void EnableChecking();
        /// <summary>
        /// Disable and Enable bracket bulk changes so deletion checks are not run for each object.
        /// </summary>
        void AddNode(RhinoObject obj, RhinoDoc doc);
    }

    /// <summary>
    /// Interface for objects that report progress during operations.
    /// Implementations update UI or logging with progress percentage.
    /// </summary>
    public interface IProgressReporter
    {
        /// <summary>
        /// Reports current progress of an operation.
        /// </summary>
        /// <param name="progress">Progress value (0-100)</param>
        /// <param name="absolute">True if value should be set absolute, false for relative to current</param>
        void ReportProgress(int progress, bool absolute = false);
    }
}
