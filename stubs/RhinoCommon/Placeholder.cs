// Stand-in of the CAD host's library (RhinoCommon): see README.
namespace Rhino { }
