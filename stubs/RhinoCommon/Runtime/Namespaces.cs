// Stand-in of the CAD host's library (RhinoCommon): namespaces the project names in using directives only.
namespace Rhino.Runtime.InProcess
{
  /// <summary>Marks the namespace (the in-process host is the stand-in host itself).</summary>
  internal static class InProcessHost { }
}

namespace Rhino.NodeInCode
{
  /// <summary>Marks the namespace (no node-in-code components are used).</summary>
  internal static class NodeInCodeHost { }
}
