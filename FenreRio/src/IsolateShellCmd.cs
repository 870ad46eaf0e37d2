/*
 * Isolates one shell part by changing visibility. Every document object, hidden ones included, is
 * shown if the named part contains its node or it is among the part's valid annotations, and
 * hidden otherwise. The command returns Cancel when the document has no part manager. It returns
 * Failure when the name does not resolve to a PatternPart with Shell semantic.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using IxdeTo;
using IxdeTo.Parts;
using System;
using System.Linq;
using System.IO;

namespace FenreRio
{
  public class IsolateShellCmd : ExceptionSafeCommand
  {
    static IsolateShellCmd _instance;

    public IsolateShellCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the IsolateShellCmd command.</summary>
    public static IsolateShellCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName => "J_IsolateShell";

    protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Utility", "showmaster.html#shell");

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var docId = Utility.GetIdFromDoc(doc);
      if (!PartManager.ExistsForDoc(docId))
        return Result.Cancel;

      var partManager = PartManager.AcquireFromDocId(docId);

      PatternPart targetPart;
      using (var gs = new GetString())
      {
        gs.SetCommandPrompt("Enter the name of the shell part to isolate");

        if (gs.Get() != Rhino.Input.GetResult.String)
          return Result.Cancel;

        var name = gs.StringResult();
        targetPart = partManager.Get(name) as PatternPart;
        if (targetPart == null || targetPart.PartSemantic != PatternPart.Semantic.Shell)
        {
          Logger.Error("IsolateShell called with null or not shell part");
          return Result.Failure;
        }
      }

      // show/hide: rhino objects
      var rhobjs = doc.Objects.FindByFilter( new ObjectEnumeratorSettings(){ HiddenObjects = true } );
      // Ids of annotation objects that stay visible with the part even though they are not its
      // nodes.
      var validDimStyles = targetPart.GetValidAnnotations();

      foreach (var rhobj in rhobjs)
      {
        if (!targetPart.ContainsNode(rhobj) && !validDimStyles.Contains(rhobj.Id))
          doc.Objects.Hide(rhobj.Id, true);
        else
          doc.Objects.Show(rhobj.Id, true);
      }

      // The view zooms to extents only when the ZoomOnMaster setting is positive, after visibility
      // has changed.
      if (NodeSettings.ZoomOnMaster > 0)
        doc.Views.ActiveView.ActiveViewport.ZoomExtents();

      return Result.Success;
    }
  }
}
