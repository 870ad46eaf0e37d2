/*
 * Numbers the JSON node kinds, setting Custom apart at 0xFF, and two text layout modes.
 */
namespace SimpleJSON
{
    public enum JSONNodeType
    {
        Array = 1,
        Object = 2,
        String = 3,
        Number = 4,
        NullValue = 5,
        Boolean = 6,
        None = 7,
        Custom = 0xFF
    }

    public enum JSONTextMode
    {
        Compact,
        Indent
    }
}
