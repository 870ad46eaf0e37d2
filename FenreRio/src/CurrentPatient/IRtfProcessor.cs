/*
 * Declares a contract that turns an RTF string into another string and exposes its RTFBuilderbase.
 */
namespace CurrentPatient
{
    public interface IRtfProcessor
    {
        RTF.RTFBuilderbase Builder { get; }

        string Process(string rtf);
    }
}
