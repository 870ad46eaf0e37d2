/*
 * Declares the contract for a panel listing pattern parts. It reports the selected parts from a
 * PartManager, refreshes or reveals parts, and reacts to command and document events.
 */
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace FenreRio.UX
{
    public interface IPartPanel
    {
        HashSet<PatternPart> GetSelectedPartNames(PartManager partManager);
        void UpdateParts();
        void MakePartVisible(string partName);
        void OnEndCommand(CommandEventArgs e);
        void OnNewDocument(DocumentEventArgs e);
        void OnBeginOpenDocument(DocumentEventArgs e);
        void OnEndOpenDocument(DocumentOpenEventArgs e);
    }
}
