/*
 * Rhino command that opens the material manager dialog modally and returns Success only when it
 * closes with Ok, otherwise Nothing. SafeRun never reads the document argument. The static
 * Instance returns the last constructed command object.
 */
namespace FenreRio;

public class MaterialCreatorCmd : ExceptionSafeCommand
{
    public MaterialCreatorCmd()
    {
        s_instance = this;
    }

#nullable disable
    private static MaterialCreatorCmd s_instance;

    public static MaterialCreatorCmd Instance
    {
        get
        {
            return s_instance;
        }
    }
#nullable restore

    public override string EnglishName
    {
        get { return "J_MaterialEdit"; }
    }

    protected override string CommandContextHelpUrl
    {
        get
        {
            return System.IO.Path.Combine(IxdeTo.Utility.DocPath, "Parts", "material.html");
        }
    }

    protected override Rhino.Commands.Result SafeRun(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
        using (var dialog = new UX.MaterialManagerDialog())
        {
            IxdeTo.EtoUtils.ShowModalEto(dialog, null);
            if (dialog.DialogResult != Eto.Forms.DialogResult.Ok)
                return Rhino.Commands.Result.Nothing;
        }

        return Rhino.Commands.Result.Success;
    }
}
