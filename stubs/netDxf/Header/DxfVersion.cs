// Replacement of the netDxf library: the DXF database versions (netDxf.Header.DxfVersion).
namespace netDxf.Header
{
    /// <summary>
    /// The DXF database version, in release order so that versions compare with &lt; and &gt;.
    /// The $ACADVER code of each is given by <see cref="DxfVersionCodes"/>.
    /// </summary>
    public enum DxfVersion
    {
        Unknown = 0,
        AutoCad12,
        AutoCad13,
        AutoCad14,
        AutoCad2000,
        AutoCad2004,
        AutoCad2007,
        AutoCad2010,
        AutoCad2013,
        AutoCad2018
    }

    /// <summary>
    /// The $ACADVER strings (AC1009 ...) of the versions.
    /// </summary>
    internal static class DxfVersionCodes
    {
        internal static string ToCode(DxfVersion version)
        {
            switch (version)
            {
                case DxfVersion.AutoCad12: return "AC1009";
                case DxfVersion.AutoCad13: return "AC1012";
                case DxfVersion.AutoCad14: return "AC1014";
                case DxfVersion.AutoCad2000: return "AC1015";
                case DxfVersion.AutoCad2004: return "AC1018";
                case DxfVersion.AutoCad2007: return "AC1021";
                case DxfVersion.AutoCad2010: return "AC1024";
                case DxfVersion.AutoCad2013: return "AC1027";
                case DxfVersion.AutoCad2018: return "AC1032";
                default: return "AC1015";
            }
        }

        internal static DxfVersion FromCode(string code)
        {
            switch ((code ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "AC1009": return DxfVersion.AutoCad12;
                case "AC1012": return DxfVersion.AutoCad13;
                case "AC1014": return DxfVersion.AutoCad14;
                case "AC1015": return DxfVersion.AutoCad2000;
                case "AC1018": return DxfVersion.AutoCad2004;
                case "AC1021": return DxfVersion.AutoCad2007;
                case "AC1024": return DxfVersion.AutoCad2010;
                case "AC1027": return DxfVersion.AutoCad2013;
                case "AC1032": return DxfVersion.AutoCad2018;
                default: return DxfVersion.Unknown;
            }
        }
    }
}
