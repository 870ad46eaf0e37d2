/*
 * Opens the grade center management dialog semi-modally, with a LineGradeInfoConduit registered
 * and passed to it. Both the conduit and the dialog are disposed when the dialog closes. A false
 * dialog result cancels the command; any other result returns Success.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Eto.Forms;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using IxdeTo;
using IxdeTo.Grade;
using Tuple = System.Tuple;

namespace FenreRio
{
  public class ManageGradeCentersCmd : GenericGradeCommand
  {
    public override string EnglishName => "J_ManageGradeCenters";
    protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Grade", "anchorinspect.html#manage_centers");

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      m_processor = GradeProcessor.FromDoc(doc);
      using (LineGradeInfoConduit conduit = new LineGradeInfoConduit(doc))
      {
        RegisterConduit(conduit);
        using (ManageGradeCenterDialog dialog = new ManageGradeCenterDialog(doc, m_processor, conduit))
        {
          if (EtoUtils.ShowSemiModalEto(dialog, doc) == false)
            return Result.Cancel;
        }
      }

      return Result.Success;
    }
  }
}
