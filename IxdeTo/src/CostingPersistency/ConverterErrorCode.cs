/*
 * Defines the ushort status codes that font conversion operations return. Zero is the only success
 * value; codes 1 to 6 each name a failure.
 */
using PdfSharp.Fonts;
using Rhino.Geometry;
using PdfSharp.Drawing;

namespace CostingPersistency
{
    #region From TrueTypeFontConverterLib

    /// <summary>
    /// Error codes returned by font conversion operations.
    /// </summary>
    public enum ConverterErrorCode : ushort
    {
        NoError = 0,
        InvalidFileFormat = 1,
        InvalidNumFonts = 2,
        NoOputputFile = 3,
        OutputDirectoryNotExist = 4,
        OtherException = 5,
        FileDoesNotExist = 6
    }

    #endregion
}
