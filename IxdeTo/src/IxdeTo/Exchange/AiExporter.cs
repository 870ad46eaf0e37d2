/*
 * Writes the pattern parts for every size into a .ai vector file through Rhino's own AI writer.
 * Export builds a headless scratch document, and AddPart fills it with one layer per part and
 * size, holding each node's cached curves in that node's colour. FileAi.Write then saves that
 * document. Custom configurations and nesting are not offered: the configuration list is empty and
 * nested export returns false.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using SimpleJSON;
using System.Collections.Generic;
using IxdeTo.PostProcess;

namespace IxdeTo.Exchange
{
    /// <summary>
    /// Export as Adobe Illustrator file (uses underlying Rhino exports).
    /// </summary>
    internal class AiExporter : IExporter
    {
        public bool AllowsCustomConfigs
        {
            get { return false; }
        }

        public string FileFilter
        {
            get { return "Adobe Illustrator file (*.ai)|*.ai"; }
        }
        public string FileExtension
        {
            get { return ".ai"; }
        }
        public string Identifier
        {
            get { return "ADOBE.ai"; }
        }

        public bool SupportsNesting
        {
            get { return false; }
        }

        public bool Export(string filename,
            Rhino.RhinoDoc doc,
            ExportConfig config,
            Dictionary<string, List<Parts.PatternPart>> sizePartMapping)
        {
            // Scratch document with no window; every curve is added here, so nothing is added to
            // the user's document.
            RhinoDoc fakeDoc = RhinoDoc.CreateHeadless(null);
            foreach (KeyValuePair<string, List<Parts.PatternPart>> pair in sizePartMapping)
            {
                string s = pair.Key;
                List<Parts.PatternPart> parts = pair.Value;
                for (int i = 0; i < parts.Count; i++)
                {
                    AddPart(fakeDoc, s, parts[i]);
                }
            }

            var aiWriter = new FileAiWriteOptions();
            // Millimetre units with model scale preserved, so the geometry keeps its model
            // dimensions in the written file.
            aiWriter.AiUnits = FileAiWriteOptions.Units.Millimeters;
            aiWriter.PreserveModelScale = true;
            return FileAi.Write(filename, fakeDoc, aiWriter);
        }

        /// <summary>
        /// Adds one layer named "&lt;part&gt;_&lt;size&gt;" (part "A" at size "42" goes on layer
        /// "A_42"), then adds each node's curves for that size on it.
        /// </summary>
        public void AddPart(RhinoDoc fakedoc, string size, Parts.PatternPart part)
        {
            Layer layer = new Layer();
            layer.Name = part.Name + "_" + size;
            int index = fakedoc.Layers.Add(layer);
            ObjectAttributes attr = new ObjectAttributes();
            // ColorFromObject makes the per-node ObjectColor set below show, instead of the layer
            // colour.
            attr.ColorSource = ObjectColorSource.ColorFromObject;
            attr.LayerIndex = index;
            foreach (PatternNode node in part.Nodes)
            {
                attr.ObjectColor = node.GetNodeColor();
                // Multi-object nodes give several curves per size, and other nodes give their
                // single cached curve. The single curve is wrapped in a list so both cases go
                // through one loop.
                var curves = node is MultiObjectNode multiNode ? multiNode.GetMultiCachedCurve(size) : new List<Rhino.Geometry.Curve> { node.GetCachedCurve(size) };
                foreach (var curve in curves)
                    fakedoc.Objects.Add(curve, attr);
            }
        }

        public List<ExportConfig> GetConfigurations()
        {
            //This exporter doesn't support configs
            return new List<ExportConfig>();
        }

        public bool ExportNestedParts(string filename, Rhino.RhinoDoc doc, ExportConfig config,
            string size, Dictionary<Parts.PatternPart, Rhino.Geometry.Transform> partsDict, Eto.Drawing.Size sheet)
        {
            //Does not support nesting
            return false;
        }
    }
}
