using Rhino;
using Rhino.Commands;
using Rhino.UI;
using IxdeTo;

namespace FenreRio
{
	/// <summary>
	/// Double-clicking a pattern node in a view, outside any command, opens its editor: the first
	/// click selects the object, the double click runs the generic edit command on it, which picks
	/// the edit command that fits the node.
	/// </summary>
	public class NodeEditCallback : MouseCallback
	{
		protected override void OnMouseDoubleClick(MouseCallbackEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			if (e.MouseButton != MouseButton.Left || Command.InCommand())
				return;

			var doc = RhinoDoc.ActiveDoc;
			if (doc == null)
				return;

			var selected = doc.Objects.GetSelectedObjects(false, false);
			foreach (var obj in selected)
			{
				if (NodeRegistry.Get(doc, obj.Id) == null)
					continue;
				RhinoApp.RunScript("_" + GenericEditCmd.Instance.EnglishName, false);
				return;
			}
		}
	}
}
