/*
 * Rhino command that builds a new auto part, fills it in through a semi-modal dialog when run
 * interactively or through command-line prompts when scripted, adds it to the document's part
 * manager, saves auto parts to the plugin settings and records an undo step. SafeRun passes the
 * same part object to RegisterUndo as the tag, and UndoRedo casts that tag back to remove the part
 * by name or add it again. After every add or remove, StoreAutoPart runs again so the saved
 * settings follow the document. The static Instance returns the most recently constructed command
 * object.
 */
namespace FenreRio;

[System.Runtime.InteropServices.Guid("70462a81-8b9b-4750-bd95-4a7ab3bf0719")]
public class AutoPartCreateCmd : ExceptionSafeCommand
{
    public AutoPartCreateCmd()
    {
        // Each construction overwrites the shared static, so Instance returns the last command
        // created and is null before any is created.
        s_instance = this;
    }

#nullable disable
    private static AutoPartCreateCmd s_instance;

    public static AutoPartCreateCmd Instance
    {
        get
        {
            return s_instance;
        }
    }
#nullable restore

    public override string EnglishName
    {
        get { return "J_AutoPartCreate"; }
    }

    protected override string CommandContextHelpUrl
    {
        get { return System.IO.Path.Combine(IxdeTo.Utility.DocPath, "Parts", "autopart.html"); }
    }

    /// <summary>
    /// Returns Cancel when the dialog is not confirmed, the macro prompt ends without a name, or
    /// the part manager rejects the part. Returns Success only after the part is added, saved and
    /// recorded for undo.
    /// </summary>
    protected override Rhino.Commands.Result SafeRun(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
        var part = new IxdeTo.Parts.AutoPart();
        if (mode == Rhino.Commands.RunMode.Interactive)
        {
            using (var dialog = new UX.AutoPartDialog(part))
            {
                // A false result ends the command before anything is added to the document.
                if (!IxdeTo.EtoUtils.ShowSemiModalEto(dialog, doc))
                    return Rhino.Commands.Result.Cancel;
            }
        }
        else
        {
            if (!RunAsMacro(part))
                return Rhino.Commands.Result.Cancel;
        }

        var partManager = IxdeTo.Parts.PartManager.AcquireFromDoc(doc);
        // When Add fails, nothing is stored or recorded for undo, so the saved settings stay as
        // they were.
        if (!partManager.Add(part))
        {
            Rhino.RhinoApp.WriteLine(IxdeTo.I18n.Tr("Cannot properly add the auto part"));
            return Rhino.Commands.Result.Cancel;
        }

        // Saving comes after the add so the stored auto parts include the new one.
        IxdeTo.Parts.PartManager.StoreAutoPart(FenreRio.Instance.Settings);
        // The part instance itself becomes the undo tag that UndoRedo reads back as an AutoPart.
        RegisterUndo(doc, "Undo auto part create", part);
        return Rhino.Commands.Result.Success;
    }

    /// <summary>
    /// Undo removes the tagged part by its name and redo adds the same instance back; both paths
    /// then store the auto parts again so the settings match the document.
    /// </summary>
    protected override void UndoRedo(bool isRedo, Rhino.RhinoDoc doc, object tag)
    {
        var partManager = IxdeTo.Parts.PartManager.AcquireFromDoc(doc);
        var part = tag as IxdeTo.Parts.AutoPart;
        if (!isRedo)
            partManager.Remove(part.Name);
        else
            partManager.Add(part);

        IxdeTo.Parts.PartManager.StoreAutoPart(FenreRio.Instance.Settings);
    }

    /// <summary>
    /// Prompts on the command line for the part name while the user can flip sixteen Yes/No
    /// toggles, each starting at No. Returns false when no name is typed, otherwise names the part
    /// and rebuilds its node types from the toggles.
    /// </summary>
    static bool RunAsMacro(IxdeTo.Parts.AutoPart part)
    {
        var baseCurvesOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boundariesOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var chainsOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var constraintsOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var constructionsOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var decorationsOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var gimpsOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var marginsOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var markersOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var mirrorsOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var notchesOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var sizeCodesOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var smoothesOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var stabsOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var transformOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var annotationOption = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        using (var gs = new Rhino.Input.Custom.GetString())
        {
            gs.SetCommandPrompt(IxdeTo.I18n.Tr("Please input part name and info"));
            gs.AddOptionToggle("BaseCurves", ref baseCurvesOption);
            gs.AddOptionToggle("Boundaries", ref boundariesOption);
            gs.AddOptionToggle("Chains", ref chainsOption);
            gs.AddOptionToggle("Constraints", ref constraintsOption);
            gs.AddOptionToggle("Constructions", ref constructionsOption);
            gs.AddOptionToggle("Decorations", ref decorationsOption);
            gs.AddOptionToggle("Gimps", ref gimpsOption);
            gs.AddOptionToggle("Margins", ref marginsOption);
            gs.AddOptionToggle("Markers", ref markersOption);
            gs.AddOptionToggle("Mirrors", ref mirrorsOption);
            gs.AddOptionToggle("Notches", ref notchesOption);
            gs.AddOptionToggle("SizeCodes", ref sizeCodesOption);
            gs.AddOptionToggle("Smoothes", ref smoothesOption);
            gs.AddOptionToggle("Stabs", ref stabsOption);
            gs.AddOptionToggle("Transform", ref transformOption);
            gs.AddOptionToggle("Annotation", ref annotationOption);
            // Starting rc at Option makes the loop run at least once. Clicking a toggle returns
            // Option and prompts again, so the loop exits only on a typed string or on some other
            // result such as a cancel.
            var rc = Rhino.Input.GetResult.Option;
            while (rc == Rhino.Input.GetResult.Option)
            {
                rc = gs.Get();
            }

            // Any result other than a typed string returns false and leaves the part's name and
            // types untouched.
            if (rc != Rhino.Input.GetResult.String)
                return false;

            part.SetName(gs.StringResult());
            // Clearing first means the part ends with only the types whose toggles are Yes; with
            // every toggle left at No it has no types.
            part.RemoveAllTypes();
            if (baseCurvesOption.CurrentValue)
                part.AddType(typeof(IxdeTo.BaseCurveNode));
            if (boundariesOption.CurrentValue)
                part.AddType(typeof(IxdeTo.BoundaryNode));
            if (chainsOption.CurrentValue)
                part.AddType(typeof(IxdeTo.ChainCurveNode));
            if (constraintsOption.CurrentValue)
                part.AddType(typeof(IxdeTo.ConstrainedChainNode));
            if (constructionsOption.CurrentValue)
                part.AddType(typeof(IxdeTo.ConstructionLineNode));
            if (decorationsOption.CurrentValue)
                part.AddType(typeof(IxdeTo.DecorationNode));
            if (gimpsOption.CurrentValue)
                part.AddType(typeof(IxdeTo.GimpNode));
            if (marginsOption.CurrentValue)
                part.AddType(typeof(IxdeTo.MarginNode));
            if (markersOption.CurrentValue)
                part.AddType(typeof(IxdeTo.MarkerNode));
            // The Mirrors toggle adds two node types, as Stabs does below, so one toggle can map
            // to more than one type.
            if (mirrorsOption.CurrentValue)
            {
                part.AddType(typeof(IxdeTo.MirrorNode));
                part.AddType(typeof(IxdeTo.MultiObjectMirrorNode));
            }

            if (notchesOption.CurrentValue)
                part.AddType(typeof(IxdeTo.NotchNode));
            if (sizeCodesOption.CurrentValue)
                part.AddType(typeof(IxdeTo.SizeCodeNode));
            if (smoothesOption.CurrentValue)
                part.AddType(typeof(IxdeTo.SmoothCornerNode));
            if (stabsOption.CurrentValue)
            {
                part.AddType(typeof(IxdeTo.StabNode));
                part.AddType(typeof(IxdeTo.StabIntersectionNode));
            }

            if (transformOption.CurrentValue)
                part.AddType(typeof(IxdeTo.TransformNode));
            if (annotationOption.CurrentValue)
                part.AddType(typeof(IxdeTo.AnnotationNode));
        }

        return true;
    }
}
