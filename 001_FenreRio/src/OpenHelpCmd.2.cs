using Rhino;
using Rhino.Commands;
using Microsoft.Win32;
using IxdeTo;

namespace FenreRio
{
}
