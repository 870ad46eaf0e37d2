/*
 * Creates a new pattern part from the current selection. Selected annotation objects are attached
 * by id, and selected curves are attached through the nodes acquired for them. The part always
 * gets a material. In interactive mode it is then edited in a dialog that can cancel and remove
 * it; in scripted mode its name, semantic and optional material come from command-line input.
 * Frequently used part and category names are kept in settings to seed the dialog, and a snapshot
 * of the part is registered for undo.
 */
using System;
using System.Collections.Generic;
using IxdeTo;
using IxdeTo.Exchange;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("764895fe-63af-459a-b226-2ae59d4efb00")]
  public class PartCreateCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Set by the constructor, so it holds the most recently constructed command object.
    /// </summary>
    private static PartCreateCmd _instance;
    public PartCreateCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the PartCreateCmd command.</summary>
    public static PartCreateCmd Instance => _instance;

    public override string EnglishName => "J_PartCreate";
    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Parts\\partcreate.html";

    /// <summary>
    /// Name lists created with sizes 100 and 50; interactive runs load them from, and store them
    /// to, plugin settings under the keys below.
    /// </summary>
    internal IxdeTo.MostOftenUsedString CommonPartNames = new IxdeTo.MostOftenUsedString(100);
    internal IxdeTo.MostOftenUsedString CategoryNames = new IxdeTo.MostOftenUsedString(50);
    public static readonly string CommonPartKey = "common-part-names";
    public static readonly string CategoryNameKey = "category-names";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      RhinoApp.WriteLine(I18n.Tr("Creating a part with selected objects"));
      // Lights and grips are left out of the selection.
      var rhinoObjs = doc.Objects.GetSelectedObjects(false, false);

      //We need to find the nodes that are already registered in the current doc
      var annIds = new List<Guid>();
      // A set, so a node reached more than once is added to the part only once.
      var linkedNodes = new HashSet<PatternNode>();
      foreach (var obj in rhinoObjs)
      {
        // Annotations are tracked by id. Only curve objects that yield a node become part nodes,
        // and other object types are ignored.
        var ann = obj as AnnotationObjectBase;
        if (ann != null)
        {
          annIds.Add(ann.Id);
        }
        else if (obj.ObjectType == ObjectType.Curve)
        {
          var node = NodeRegistry.AcquireNode(doc, obj);
          if (node != null)
            linkedNodes.Add(node);
        }
      }

      var partManager = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc));
      // Interactive runs keep the manager's next available name; scripted runs replace it with the
      // typed string.
      var newPartName = partManager.NextAvailablePartName;
      var selectedMaterial = MaterialManager.GetDefaultMaterial().Name;
      var selectedSemantic = PatternPart.Semantic.Upper;

      if (mode == RunMode.Scripted)
      {
        // Scripted-only toggle; when it is true, a second prompt asks for a material name.
        var mattToggle = new OptionToggle(false, "False", "True");
        using (var gs = new GetString())
        {
          gs.SetCommandPrompt(I18n.Tr("Please specify the name of the part to add"));

          var cycleIdx = gs.AddOptionEnumList("Type", selectedSemantic);
          gs.AddOptionToggle("SetMaterial", ref mattToggle);

          var res = gs.Get();
          // Each option pick loops back to Get. Only the Type list updates selectedSemantic, while
          // the toggle updates itself through its ref.
          while (res == GetResult.Option)
          {
            if (gs.OptionIndex() == cycleIdx)
            {
              selectedSemantic = gs.GetSelectedEnumValue<PatternPart.Semantic>();
            }
            res = gs.Get();
          }

          // Anything other than a typed string cancels before a part is acquired.
          if (res != GetResult.String)
          {
            return Result.Cancel;
          }

          newPartName = gs.StringResult();
        }

        if (mattToggle.CurrentValue)
        {
          using (var gs = new GetString())
          {
            gs.SetCommandPrompt("Please specify the name of the material for this part");
            // If no name is typed, the default material stays selected.
            if (gs.Get() == GetResult.String)
            {
              selectedMaterial = gs.StringResult();
              // Names are compared exactly. An unknown name creates a new material entry, so the
              // lookup by name below can find it.
              var foundMaterial = false;
              foreach (var kv in MaterialManager.Materials)
              {
                if (kv.Value.Name == selectedMaterial)
                {
                  foundMaterial = true;
                  break;
                }
              }

              if (!foundMaterial)
              {
                //create the item now
                var material = new IxdeTo.Exchange.Material() { Name = selectedMaterial };
                MaterialManager.Materials.Add(material.Id, material);
              }
            }
          }
        }
      }

      var part = partManager.Acquire(newPartName);
      //force the newly added part to be associated to a material
      var pieceMatt = MaterialManager.GetMaterialByName(selectedMaterial);

      // Both the material id and the material name are stored on the part.
      part.Properties.Add(PatternPart.MaterialGuidPropName, pieceMatt.Id.ToString());
      part.Properties.Add(PatternPart.MaterialPropName, pieceMatt.Name);

      foreach (var node in linkedNodes)
      {
        part.AddNode(node);
      }

      foreach (var annId in annIds)
      {
        part.AddAnnotationObj(annId);
      }

      if (mode == RunMode.Interactive)
      {
        CommonPartNames.Load(Settings, CommonPartKey);
        CategoryNames.Load(Settings, CategoryNameKey);
        using (var form = new PatternPartEtoDialog(doc, partManager, part, CommonPartNames.GetMostUsed(), CategoryNames.GetMostUsed()))
        {
          // Cancelling the dialog removes the newly acquired part and returns without registering
          // undo.
          if (!form.ShowSemiModalEto(doc, null))
          {
            partManager.Remove(part.Name);
            return Result.Cancel;
          }

          // The lists are synced to the names the dialog reports; then the new part's name, and
          // its category if any, are counted and stored.
          CommonPartNames.Sync(form.Names);
          CategoryNames.Sync(form.Categories);
        }

        CommonPartNames.Add(part.Name);
        CommonPartNames.Store(Settings, CommonPartKey);

        // An empty or null category is not recorded.
        if (!String.IsNullOrEmpty(part.Category))
        {
          CategoryNames.Add(part.Category);
          CategoryNames.Store(Settings, CategoryNameKey);
        }
        partManager.AssessPart(doc, part.Name);
      }
      else
      {
        // In scripted mode the semantic picked on the command line is applied; the interactive
        // branch does not call SetSemantic here.
        part.SetSemantic(selectedSemantic);
      }

      var undoData = new PartEditCmd.PatternEditData(part);
      RegisterUndo(doc, "Undo part create", undoData);

      doc.Views.Redraw();
      return Result.Success;
    }

    /// <summary>
    /// Undo removes the part by its recorded name. Redo restores the recorded nodes, properties and
    /// semantic to the stored part object and adds it back.
    /// </summary>
    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      var partManager = PartManager.AcquireFromDoc(doc);
      var undoData = (PartEditCmd.PatternEditData)tag;
      var part = undoData.Part;
      if (!isRedo)
      {
        partManager.Remove(undoData.Name);
      }
      else
      {
        foreach (var node in undoData.Nodes)
        {
          part.AddNode(node);
        }

        foreach (var key in undoData.Properties)
        {
          part.Properties.Set(key, undoData.Properties[key]);
        }

        part.SetSemantic(undoData.Semantic);
        partManager.Add(part);
      }
    }

  }
}
