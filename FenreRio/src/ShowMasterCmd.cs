/*
 * Toggles the master part's visibility. When that toggle hides it and the ZoomOnMaster setting is
 * positive, it zooms the active viewport to extents. When the master part ends up visible, picking
 * in the entity filter panel is turned off, if the panel exists.
 */
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using System.Runtime.InteropServices;

namespace FenreRio
{
    [Guid("52f37ec9-612b-4335-8fc4-150bbd6be6fe")]
    public class ShowMasterCmd : ExceptionSafeCommand
    {
        private static ShowMasterCmd _instance;
        public ShowMasterCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the ShowMasterCmd command.</summary>
        public static ShowMasterCmd Instance => _instance;
        
        
        public override string EnglishName => "J_ShowMaster";
        
        protected override string CommandContextHelpUrl
        {
            // The help path is built by joining DocPath to a backslash-separated relative path.
            get { return Utility.DocPath+ "\\Utility\\showmaster.html"; }
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {

            MasterPart.Toggle(doc);

            bool zoomExtends = NodeSettings.ZoomOnMaster > 0;
            // Read after Toggle, so it holds the new state and not the state before the command.
            bool isVisible = MasterPart.IsVisible(doc);

            if (zoomExtends && !isVisible)
            {
                doc.Views.ActiveView.ActiveViewport.ZoomExtents();
            }
            
            if (isVisible)
            {
                EntityFilterPanel panel = EntityFilterPanel.Get(doc);
                // The panel may be absent, so the call is null-conditional.
                panel?.DisablePicking();
            }
            
            doc.Views.Redraw();
            return Result.Success;
        }
    }

}
