namespace FenreRio.UX
{
    /// <summary>
    /// The layering window that opens the layering comparison. Layering is not available on this
    /// platform (SetLayeringCmd refuses to run), so the form holds nothing of its own.
    /// </summary>
    public class SetLayeringForm : Eto.Forms.Form
    {
    }
}
