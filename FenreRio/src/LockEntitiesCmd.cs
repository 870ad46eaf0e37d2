/*
 * Locks or unlocks the document objects of visible pattern nodes chosen by semantic flags, and
 * optionally all annotations and arrowhead curves. The options are read in a loop. Afterwards,
 * every active node whose semantic shares a bit with the in value and none with the out value is
 * selected. Each of its Rhino objects is passed to ObjectTable.Lock or Unlock, depending on the
 * lock option.
 */
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FenreRio
{
  [CommandStyle(Style.ScriptRunner)]
  [Guid("fdbe9409-2147-4d97-8c47-40c1c65473d6")]
  public class LockEntitiesCmd : ExceptionSafeCommand
  {
    private static LockEntitiesCmd _instance;

    public LockEntitiesCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the LockEntitiesCmd command.</summary>
    public static LockEntitiesCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName => "J_LockEntities";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var toProcess = new List<PatternNode>();

      var lock_it = false;
      var affect_texts = false;
      var nodes = NodeRegistry.GetAllActive<PatternNode>(doc);

      var optionLock = new OptionToggle(false, "False", "True");
      var options2 = new OptionToggle(false, "False", "True");
      var optionsIn = new OptionInteger(0);
      var optionsOut = new OptionInteger(0);
      using (var go = new GetOption())
      {
        go.SetCommandPrompt(I18n.Tr("Set entities to show or hide"));
        go.AddOptionToggle("lock", ref optionLock);
        go.AddOptionToggle("text", ref options2);
        go.AddOptionInteger("in", ref optionsIn);
        go.AddOptionInteger("out", ref optionsOut);
        // Each chosen option shows the prompt again. Cancel ends option input and the command goes
        // on with the current values; any other result ends the command with Cancel.
        var res = true;
        while (res)
        {
          var got = go.Get();
          if (got == GetResult.Cancel)
            res = false;
          else if (got != GetResult.Option)
            return Result.Cancel;
        }

        lock_it = optionLock.CurrentValue;
        affect_texts = options2.CurrentValue;
        // The integers are cast to NodeSemantic and tested bitwise. Example: with in = 6 and out =
        // 4, a node with semantic 2 is selected (2 & 6 is nonzero, 2 & 4 is zero), but a node with
        // semantic 6 is not.
        var ins = (NodeSemantic)optionsIn.CurrentValue;
        var outs = (NodeSemantic)optionsOut.CurrentValue;

        foreach (var n in nodes)
        {
          if (!n.IsVisible)
            continue;
          var semantic = n.GetNodeSemantic();
          if ((semantic & outs) == 0 && (semantic & ins) != 0)
            toProcess.Add(n);
        }
      }

      // ObjectEnumeratorSettings
      var enumSettingsAnnot = new ObjectEnumeratorSettings()
      {
        ClassTypeFilter = typeof(Rhino.DocObjects.AnnotationObjectBase),
        HiddenObjects = true,
        LockedObjects = true,
        NormalObjects = true
      };
      var enumSettingsCrv = new ObjectEnumeratorSettings()
      {
        ClassTypeFilter = typeof(Rhino.DocObjects.CurveObject),
        HiddenObjects = true,
        LockedObjects = true,
        NormalObjects = true
      };

      // Lock and Unlock both take an object id and a bool and return a bool, so one delegate
      // serves either direction.
      Func<Guid, bool, bool> calledFct = null;
      if (lock_it)
        calledFct = doc.Objects.Lock;
      else
        calledFct = doc.Objects.Unlock;

      var annots = doc.Objects.FindByFilter(enumSettingsAnnot);
      var crvObjs = doc.Objects.FindByFilter(enumSettingsCrv);

      foreach (var n in toProcess)
      {
        // A MultiObjectNode stands for several Rhino objects, and each id in ObjectIdList is
        // processed.
        if (n is MultiObjectNode multi)
        {
          foreach (var idObj in multi.ObjectIdList)
            calledFct(idObj, true);
        }
        else
          calledFct(n.RhinoId, true);
      }

      // Text handling does not depend on the node selection. Every annotation, including hidden
      // and locked ones, is affected, and so is every curve with a start, end or both-ends
      // arrowhead decoration.
      if (affect_texts)
      {
        foreach (var a in annots)
          calledFct(a.Id, true);

        foreach (var c in crvObjs)
        {
          var decoration = c.Attributes.ObjectDecoration;
          if (decoration == ObjectDecoration.StartArrowhead || decoration == ObjectDecoration.EndArrowhead || decoration == ObjectDecoration.BothArrowhead)
            calledFct(c.Id, true);
        }
      }

      doc.Views.Redraw();
      return Result.Success;
    }
  }
}
