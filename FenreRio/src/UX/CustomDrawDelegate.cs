/*
 * Declares a callback type that receives display-pipeline draw arguments.
 */
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Security.Cryptography;

namespace FenreRio.UX
{
    public delegate void CustomDrawDelegate(DrawEventArgs e);

}
