namespace FenreRio;

[System.Runtime.InteropServices.Guid("70462a81-8b9b-4750-bd95-4a7ab3bf0719")]
public class AutoPartCreateCmd : ExceptionSafeCommand
{
    public AutoPartCreateCmd()
    {
        // The host creates each command once, so this static always refers to the single
        // registered instance.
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
    /// Interactive runs take settings from a dialog and scripted runs from command-line options.
    /// Both fill the same AutoPart before it is added.
    /// </summary>
    protected override Rhino.Commands.Result SafeRun(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
        var part = new IxdeTo.Parts.AutoPart();
        if (mode == Rhino.Commands.RunMode.Interactive)
        {
            using (var dialog = new UX.AutoPartDialog(part))
            {
                // Closing the semi-modal dialog without confirming cancels the command, so nothing
                // is added and no undo record is made.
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
        // When Add rejects the part, nothing is stored or recorded for undo, so the settings stay
        // unchanged.
        if (!partManager.Add(part))
        {
            Rhino.RhinoApp.WriteLine(IxdeTo.I18n.Tr("Cannot properly add the auto part"));
            return Rhino.Commands.Result.Cancel;
        }

        // The auto parts are saved back to plugin settings after every change, so the stored copy
        // matches the manager.
        IxdeTo.Parts.PartManager.StoreAutoPart(FenreRio.Instance.Settings);
        RegisterUndo(doc, "Undo auto part create", part);
        return Rhino.Commands.Result.Success;
    }

    /// <summary>
    /// Undo removes the part by its name and redo adds the same object again. The settings are
    /// stored again in both cases.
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
    /// Returns false unless the user enters a string. The loop keeps prompting while options are
    /// toggled, so only a typed name ends it.
    /// </summary>
    static bool RunAsMacro(IxdeTo.Parts.AutoPart part)
    {
        var boolOption0 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boolOption1 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boolOption2 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boolOption3 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boolOption4 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boolOption5 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boolOption6 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boolOption7 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boolOption8 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boolOption9 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boolOption10 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boolOption11 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boolOption12 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boolOption13 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boolOption14 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        var boolOption15 = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        using (var gs = new Rhino.Input.Custom.GetString())
        {
            gs.SetCommandPrompt(IxdeTo.I18n.Tr("Please input part name and info"));
            gs.AddOptionToggle("BaseCurves", ref boolOption0);
            gs.AddOptionToggle("Boundaries", ref boolOption1);
            gs.AddOptionToggle("Chains", ref boolOption2);
            gs.AddOptionToggle("Constraints", ref boolOption3);
            gs.AddOptionToggle("Constructions", ref boolOption4);
            gs.AddOptionToggle("Decorations", ref boolOption5);
            gs.AddOptionToggle("Gimps", ref boolOption6);
            gs.AddOptionToggle("Margins", ref boolOption7);
            gs.AddOptionToggle("Markers", ref boolOption8);
            gs.AddOptionToggle("Mirrors", ref boolOption9);
            gs.AddOptionToggle("Notches", ref boolOption10);
            gs.AddOptionToggle("SizeCodes", ref boolOption11);
            gs.AddOptionToggle("Smoothes", ref boolOption12);
            gs.AddOptionToggle("Stabs", ref boolOption13);
            gs.AddOptionToggle("Transform", ref boolOption14);
            gs.AddOptionToggle("Annotation", ref boolOption15);
            // Starting as Option makes the loop prompt at least once.
            var rc = Rhino.Input.GetResult.Option;
            while (rc == Rhino.Input.GetResult.Option)
            {
                rc = gs.Get();
            }

            if (rc != Rhino.Input.GetResult.String)
                return false;

            part.SetName(gs.StringResult());
            // The type set is cleared first so that only the toggled types remain, whatever
            // AutoPart started with.
            part.RemoveAllTypes();
            if (boolOption0.CurrentValue)
                part.AddType(typeof(IxdeTo.BaseCurveNode));
            if (boolOption1.CurrentValue)
                part.AddType(typeof(IxdeTo.BoundaryNode));
            if (boolOption2.CurrentValue)
                part.AddType(typeof(IxdeTo.ChainCurveNode));
            if (boolOption3.CurrentValue)
                part.AddType(typeof(IxdeTo.ConstrainedChainNode));
            if (boolOption4.CurrentValue)
                part.AddType(typeof(IxdeTo.ConstructionLineNode));
            if (boolOption5.CurrentValue)
                part.AddType(typeof(IxdeTo.DecorationNode));
            if (boolOption6.CurrentValue)
                part.AddType(typeof(IxdeTo.GimpNode));
            if (boolOption7.CurrentValue)
                part.AddType(typeof(IxdeTo.MarginNode));
            if (boolOption8.CurrentValue)
                part.AddType(typeof(IxdeTo.MarkerNode));
            // The Mirrors toggle adds two node types, so single- and multi-object mirrors are
            // grouped together.
            if (boolOption9.CurrentValue)
            {
                part.AddType(typeof(IxdeTo.MirrorNode));
                part.AddType(typeof(IxdeTo.MultiObjectMirrorNode));
            }

            if (boolOption10.CurrentValue)
                part.AddType(typeof(IxdeTo.NotchNode));
            if (boolOption11.CurrentValue)
                part.AddType(typeof(IxdeTo.SizeCodeNode));
            if (boolOption12.CurrentValue)
                part.AddType(typeof(IxdeTo.SmoothCornerNode));
            // The Stabs toggle covers both stab nodes and stab intersections.
            if (boolOption13.CurrentValue)
            {
                part.AddType(typeof(IxdeTo.StabNode));
                part.AddType(typeof(IxdeTo.StabIntersectionNode));
            }

            if (boolOption14.CurrentValue)
                part.AddType(typeof(IxdeTo.TransformNode));
            if (boolOption15.CurrentValue)
                part.AddType(typeof(IxdeTo.AnnotationNode));
        }

        return true;
    }
}
