/*
 * Declares a parameterless callback type with no return value.
 */
using Rhino;

namespace FenreRio.UX
{
    public delegate void WinEventDelegate();
}
