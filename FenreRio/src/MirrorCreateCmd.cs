/*
 * Creates a mirrored copy of a picked pattern line across a second picked curve. Notches, smooth
 * corners and multi-markers are passed to MirrorUtils. Stab intersections and multi-object nodes
 * get a mirror node that is evaluated at once. Any other line gets a MirrorNode whose partial
 * start and end are set through MirrorDialog, or through RunAsMacro in scripted runs, before
 * evaluation. A cancelled node, or one that fails evaluation, is removed through
 * DeleteNodeAndReturnFailure. A successful one is registered and selected.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Forms;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  [Guid("4546201a-7676-4ebe-ad7b-4df952ebc40a")]
  public class MirrorCreateCmd : ExceptionSafeCommand
  {
    private static MirrorCreateCmd s_instance;
    public MirrorCreateCmd()
    {
      s_instance = this;
    }

    public static MirrorCreateCmd Instance => s_instance;

    public override string EnglishName => "J_MirrorCreate";

    protected override string CommandContextHelpUrl => Utility.DocPath + @"\Pattern\mirror.html";

    protected override Result SafeRun( RhinoDoc doc, RunMode mode )
    {
      CurveObject curveObj;
      PatternNode lineToMirrorNode = null;

      using ( CustomGetObject go = new CustomGetObject( doc, mode ) )
      {
        go.SetCommandPrompt( I18n.Tr( "Please select the line to mirror" ) );
        if ( go.Get() != GetResult.Object ) return Result.Cancel;
        lineToMirrorNode = go.GetNode( true );
        curveObj = go.Obj as CurveObject;
      }

      if ( curveObj == null ) return Result.Cancel;

      CurveObject mirrorLine;
      using ( CustomGetObject go = new CustomGetObject( doc, mode ) )
      {
        go.SetCommandPrompt( I18n.Tr( "Please select the mirror line" ));
        // Preselection is off, so the line already picked is not taken again as the mirror line.
        go.DisablePreSelect();
        if ( go.Get() != GetResult.Object ) return Result.Cancel;
        mirrorLine = go.Obj as CurveObject;
      }
      
      if ( mirrorLine == null ) return Result.Cancel;
      doc.Objects.UnselectAll();

      // Special node types are checked in this order and each returns at once. Only multi-markers
      // go to MirrorUtils; single markers fall through to the generic path.
      NotchNode notch = lineToMirrorNode as NotchNode;
      if ( notch != null )
      {
        NotchNode mirroredNotch;
        bool success = MirrorUtils.MirrorNotch( doc, notch, mirrorLine, out mirroredNotch);
        doc.Views.Redraw();
        return ( success ? Result.Success : Result.Failure );
      }

      SmoothCornerNode smooth = lineToMirrorNode as SmoothCornerNode;
      if ( smooth != null )
      {
        SmoothCornerNode mirroredSmooth;
        bool success = MirrorUtils.MirrorSmooth( doc, smooth, mirrorLine, out mirroredSmooth );
        doc.Views.Redraw();
        return ( success ? Result.Success : Result.Failure );
      }

      MarkerNode marker = lineToMirrorNode as MarkerNode;
      if ( marker != null && marker.IsMultiMarker )
      {
        bool success = MirrorUtils.MirrorMultiMarker( doc, marker, mirrorLine );
        doc.Views.Redraw();
        return ( success ? Result.Success : Result.Failure );
      }

      PatternNode pn = NodeRegistry.AcquireNode( doc, curveObj );

      // Stab intersections skip the dialog and the command-line options.
      if ( lineToMirrorNode != null && lineToMirrorNode is StabIntersectionNode )
      {
        MirrorNode mn = MirrorNode.Create( pn, mirrorLine );
        if ( mn.EvaluateNode() )
        {
          NodeRegistry.RegisterNode( mn );
          doc.Objects.Select( mn.RhinoId );
          doc.Views.Redraw();
          return Result.Success;
        }
        else
        {
          return mn.DeleteNodeAndReturnFailure( doc );
        }
      }

      if ( pn is MultiObjectNode multiObject )
      {
        MultiObjectMirrorNode mn = MultiObjectMirrorNode.Create( multiObject, mirrorLine );
        if ( mn.EvaluateNode() )
        {
          NodeRegistry.RegisterNode( mn );
          // A multi-object mirror produces several objects, and all of them are selected.
          foreach ( Guid objectId in mn.ObjectIdList )
            doc.Objects.Select( objectId );
          doc.Views.Redraw();
          return Result.Success;
        }
        else
        {
          return mn.DeleteNodeAndReturnFailure( doc );
        }
      }

      MirrorNode newMirroredLine = MirrorNode.Create( pn, mirrorLine );

      // The dialog edits the new node directly; any result other than OK deletes it.
      if ( mode == RunMode.Interactive )
      {
        using ( MirrorDialog dialog = new MirrorDialog( newMirroredLine ) )
        {
          EtoUtils.ShowSemiModalEto( dialog, doc, null );
          if ( dialog.DialogResult != DialogResult.Ok )
          {
            return newMirroredLine.DeleteNodeAndReturnFailure( doc );
          }
        }
      }
      else
      {
        if ( !RunAsMacro( ref newMirroredLine, curveObj ) )
        {
          return newMirroredLine.DeleteNodeAndReturnFailure( doc );
        }
      }

      if ( newMirroredLine.EvaluateNode() )
      {
        NodeRegistry.RegisterNode( newMirroredLine );
        doc.Objects.Select( newMirroredLine.RhinoId );
        doc.Views.Redraw();
        return Result.Success;
      }
      else
      {
        return newMirroredLine.DeleteNodeAndReturnFailure( doc );
      }
    }

    /// <summary>
    /// Reads StartParam and EndParam on the command line, starting from the node's current
    /// percentages. Enter accepts the values. Cancel returns false and leaves the node untouched.
    /// The ref parameter lets MirrorEditCmd pass its local node variable.
    /// </summary>
    internal static bool RunAsMacro( ref MirrorNode node, CurveObject lineToMirror )
    {
      var geometry = lineToMirror.CurveGeometry;
      var optionDistanceFromStart = new OptionDouble(node.PercentPartialStart);
      var optionDistanceFromEnd = new OptionDouble(node.PercentPartialEnd);

      using ( GetOption go = new GetOption() )
      {
        go.AddOptionDouble( "StartParam", ref optionDistanceFromStart );
        go.AddOptionDouble( "EndParam", ref optionDistanceFromEnd );
        go.AcceptNothing( true );
        // Option values update in place, so the loop body has nothing to do.
        while(go.Get() == GetResult.Option)
        {
         
        }

        if ( go.Result() == GetResult.Cancel )
        {
         return false;
        }
      }

      node.PercentPartialStart = optionDistanceFromStart.CurrentValue;
      node.PercentPartialEnd = optionDistanceFromEnd.CurrentValue;
      return true;
    }
  }
}
