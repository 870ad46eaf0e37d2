/*
 * Toggles the visibility of every note in the document at once. Text dots, annotations and objects
 * with an end arrowhead count as notes. If any note is visible, all notes are hidden; otherwise
 * all are shown. The AnnotationNode of each scanned object gets the matching visibility.
 */
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace FenreRio
{
    [Guid("acfb12da-21cf-485b-91df-6190d37e8b0e")]
    public class ShowNotesCmd : ExceptionSafeCommand
    {
        private static ShowNotesCmd _instance;
        public ShowNotesCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the ShowNotesCmd command.</summary>
        public static ShowNotesCmd Instance => _instance;
        
        public override string EnglishName => "J_ShowNotes";

        protected override string CommandContextHelpUrl
        {
            get { return Utility.DocPath+ "\\Utility\\shownotes.html"; }
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            ObjectEnumeratorSettings objectEnumeratorSettings = new ObjectEnumeratorSettings();
            // Hidden objects must be enumerated, or notes that are already hidden could never be
            // found and shown again.
            objectEnumeratorSettings.HiddenObjects = true;

            List<RhinoObject> allTexts = doc.Objects.FindByFilter(objectEnumeratorSettings).ToList();
            List<RhinoObject> allNotes =new List<RhinoObject>();
            List<AnnotationNode> allNodes=new List<AnnotationNode>();

            foreach (var rhinoObject in allTexts)
            {
                if (rhinoObject.Attributes.ObjectDecoration == ObjectDecoration.EndArrowhead 
                    || rhinoObject.ObjectType == ObjectType.TextDot
                    || rhinoObject.ObjectType == ObjectType.Annotation )
                {
                    allNotes.Add(rhinoObject);
                }

                // The node lookup runs for every enumerated object, not only for objects that
                // passed the note test.
                AnnotationNode node = NodeRegistry.Get<AnnotationNode>(doc, rhinoObject.Id);
                if (node != null)
                {
                    allNodes.Add(node);
                }
            }

            bool show=false;
            // A single visible note is enough to make the command hide. For example, with three
            // notes of which one is visible, all three are hidden.
            foreach (RhinoObject rhinoObject in allNotes)
            {
                if (!rhinoObject.IsHidden)
                {
                    show=true;
                    break;
                }
            }

            // Picks Hide or Show once, so the loop below needs no branch; showQ holds the matching
            // node visibility.
            Func<Guid, bool, bool> act;
            bool showQ;
            if (show)
            {
                act= new Func<Guid,bool,bool>(doc.Objects.Hide);
                showQ = false;
            }
            else
            {
                act=new Func<Guid,bool,bool>(doc.Objects.Show);
                showQ = true;
            }


            foreach (RhinoObject rhinoObject in allNotes)
            {
                // Passing false for the second argument means the object's layer mode is not
                // ignored.
                act(rhinoObject.Id,false);
            }

            foreach (AnnotationNode allNode in allNodes)
            {
                allNode.SetVisibility(showQ);
            }

            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
