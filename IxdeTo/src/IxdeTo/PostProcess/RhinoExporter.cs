using System;
using System.Collections.Generic;
using System.Drawing;
using IxdeTo.Parts;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace IxdeTo.PostProcess;

class RhinoExporter : IExporter
{
    public bool AllowsCustomConfigs => true;

    public string FileFilter => "Rhino Models (*.3dm)|.3dm";
    
    public string FileExtension => ".3dm";

    public string Identifier => "RHINO.3dm";

    public bool SupportsNesting => false;

    /// <summary>
    /// Builds a new 3dm model in memory and writes it only after every object is added; any failed
    /// add aborts the export without writing a file.
    /// </summary>
    public bool Export(string filename, RhinoDoc doc, ExportConfig config, Dictionary<string, List<PatternPart>> sizePartMapping)
    {
        // The null-forgiving use below assumes the config is always a RhinoConfig; any other type
        // would throw.
        var conf = config as ExportConfManager.RhinoConfig;
        var exportFile = new File3dm();
        
        // transfer all linetypes from the model
        foreach (var linetype in doc.Linetypes)
        {
            exportFile.AllLinetypes.Add(linetype);
        }
        
        // Non-pattern curves and text go into their own layer first, before the pattern layers.
        if (conf!.ExportAllEntities) // we must save all things EXCEPT JPattern parts
        {
            ExportNoZalmedexObject(exportFile, doc);
        }
        
        // add all objects from JPatterns
        if (conf.DividePerParts)
        {
            if (DivideByPart(doc, exportFile, conf, sizePartMapping) is false)
                return false;
        }
        else
        {
            if (DivideBySize(doc, exportFile, conf, sizePartMapping) is false)
                return false;
        }
        
        var options = new File3dmWriteOptions();
        // File3dmWriteOptions is used with its default settings.
        if (exportFile.Write(filename, options) is false)
            return false;
        
        return true;
    }

    public List<ExportConfig> GetConfigurations()
    {
        return ExportConfManager.GetConfigs<ExportConfManager.RhinoConfig>();
    }

    /// <summary>
    /// Exports Jeveron patterns partitioned by part. First, a layer for a patterns is created, for each size a subLayer at time is created and within it all the parts are processed (both export boundaries and seams).
    /// </summary>
    private bool DivideByPart(RhinoDoc doc, File3dm exportFile, ExportConfManager.RhinoConfig config, Dictionary<string, List<PatternPart>> sizePartMapping)
    {
        // Layers are ordered part, then size: one collapsed layer per part, with a sublayer for
        // each size that contains it.
        var patternParts = PostProcessor.GetPartsToExport(sizePartMapping);
        var progress = new RhinoCustomProgressReporter(0, patternParts.Count, "Rhino progress..");

        foreach (var part in patternParts)
        {
            // create a folder for a part
            var layerIndex = CreateLayer(exportFile, part.Name, Guid.Empty);
            var partLayer = exportFile.AllLayers.FindIndex(layerIndex);
            partLayer.IsExpanded = false;
            
            // find which sizes contain current part
            var sizes = GetSizePerPart(part, sizePartMapping);
            // A part whose only size key is empty or null goes straight into the part layer, with
            // no size sublayer.
            if (sizes.Count == 1 && string.IsNullOrEmpty(sizes[0])) // so in case there is no size
            {
                if (ExportOneLayer(doc, part, sizes[0], config, exportFile, layerIndex) is false)
                    return false;
            }
            else
            {
                foreach (var size in sizes)
                {
                    // Size layers are found or created under this part's layer, so the same size
                    // name can exist under many parts.
                    var sizeLayerIndex = CreateLayer(exportFile, size, partLayer.Id);
                    if (ExportOneLayer(doc, part, size, config, exportFile, sizeLayerIndex) is false)
                        return false;
                }
            }

            progress.ReportProgress(1);
        }

        progress.HideReportProgress();

        return true;
    }

    /// <summary>
    /// Exports Jeveron patterns partitioned by size. First, a layer for a size is created, and within it all parts of that size are exported (both export boundaries and seams). 
    /// </summary>
    private bool DivideBySize(RhinoDoc doc, File3dm exportFile, ExportConfManager.RhinoConfig config, Dictionary<string, List<PatternPart>> sizePartMapping)
    {
        // Layers are ordered size, then part: one collapsed layer per size key, with a sublayer
        // per part name.
        var progress = new RhinoCustomProgressReporter(0, sizePartMapping.Count, "Rhino progress..");
        
        foreach (var size in sizePartMapping.Keys)
        {
            var layerIndex = CreateLayer(exportFile, size, Guid.Empty);
            
            var sizeLayer = exportFile.AllLayers.FindIndex(layerIndex);
            sizeLayer.IsExpanded = false;
            
            foreach (var part in sizePartMapping[size])
            {
                var partLayerIndex = CreateLayer(exportFile, part.Name, sizeLayer.Id);

                if (ExportOneLayer(doc, part, size, config, exportFile, partLayerIndex) is false)
                    return false;
            }
            progress.ReportProgress(1);
        }
        
        progress.HideReportProgress();

        return true;
    }

    private bool ExportOneLayer(RhinoDoc doc, PatternPart part, string size, ExportConfManager.RhinoConfig conf, File3dm exportDoc, int layerIndex)
    {
        var attributes = new ObjectAttributes()
        {
            LayerIndex = layerIndex,
            ColorSource = ObjectColorSource.ColorFromObject
        };

        // part.Nodes is a new list on each call, so the generating lines added here leave the part
        // as it is, however often it is exported.
        var nodes = part.Nodes;
        if (conf!.ExportGeneratingLines)
            nodes.AddRange(part.GetGeneratingLines(false));
        
        GeometrySemantic geoSemantic;
        // With notches on, size codes choose the full boundary and otherwise the cut boundary;
        // with notches off, the pure cut boundary is used.
        if (conf.ExportNotches)
            geoSemantic = conf.ExportSizeCode ? GeometrySemantic.CutBoundary : GeometrySemantic.CutBoundaryNoSizeCodes;
        else
            geoSemantic = GeometrySemantic.CutBoundaryPure;

        var boundaries = part.GetBoundaryCurves(size, geoSemantic);

        // All boundary curves share one boundary colour; the same attributes object is then
        // changed for each node.
        attributes.ObjectColor = NodeSettings.BoundaryColor;
        foreach (var curve in boundaries)    // add export boundary to Rhino document
        {
            if (exportDoc.Objects.AddCurve(curve, attributes) == Guid.Empty)
                return false;
        }
        
        foreach (var node in nodes)
        {
            // add internal boundaries to Rhino document
            if (!node.SupportSemantic(NodeSemantic.CutBoundary))
            {
                var multiObjNode = node as MultiObjectNode;
                
                attributes.ObjectColor = node.GetNodeColor();
                
                // The linetype comes from the source object; a missing object would throw here.
                var rhObj = Utility.FindObject(doc, node.RhinoId);
                attributes.LinetypeSource = rhObj.Attributes.LinetypeSource;
                attributes.LinetypeIndex = rhObj.Attributes.LinetypeIndex;
                
                var newGuid = Guid.Empty;
                if (multiObjNode != null)
                {
                    // Only the last added curve's id is checked, so an earlier failed add in the
                    // set goes unnoticed.
                    foreach (var seam in multiObjNode.GetMultiCachedCurve(size))
                    {
                        newGuid = exportDoc.Objects.AddCurve(seam, attributes);
                    }
                }
                else
                {
                    newGuid = exportDoc.Objects.AddCurve(node.GetCachedCurve(size), attributes);
                }
                if (newGuid == Guid.Empty)
                    return false;
            }
        }
        // add Leaders, which are annotations with an arrow 
        // and ignore other annotation types, which are not relevant for manufacturing
        foreach (var id in part.GetValidAnnotations())                  
        {
            var annotation = Utility.FindObject(doc, id);
            // Only leaders are copied; a failed leader add is ignored and does not abort the
            // export.
            if (annotation is LeaderObject leaderObj)
            {
                var geo = leaderObj.LeaderGeometry;
                var attr = annotation.Attributes.Duplicate();
                attr.ColorSource = ObjectColorSource.ColorFromObject;
                attr.ObjectColor = GetObjectColor(doc, leaderObj);
                _ = exportDoc.Objects.AddLeader(geo.PlainText, geo.Plane, geo.Points2D, attr);
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the index of a layer with this name under the given parent, reusing one that already
    /// exists, so repeated names share one layer. Names are trimmed, and an empty name becomes
    /// "Sample size".
    /// </summary>
    private int CreateLayer(File3dm exportFile, string layerName, Guid parentLayerId)
    {
        if (string.IsNullOrEmpty(layerName))
            layerName = "Sample size";
        
        layerName = layerName.Trim();
        
        var foundLayer = exportFile.AllLayers.FindName(layerName, parentLayerId);
        if (foundLayer != null)
        {
            return foundLayer.Index;
        }
        
        var newLayer = new Layer
        {
            Name = layerName,
            ParentLayerId = parentLayerId
        };
        
        exportFile.AllLayers.Add(newLayer);

        return exportFile.AllLayers.FindName(layerName, parentLayerId).Index;
    }

    /// <summary>
    /// Returns size keys in dictionary order; matching uses the part list's Contains.
    /// </summary>
    private List<string> GetSizePerPart(PatternPart part, Dictionary<string, List<PatternPart>> sizeMapping)
    {
        var list = new List<string>();
        foreach (var size in sizeMapping.Keys)
        {
            if (sizeMapping[size].Contains(part))
                list.Add(size);
        }
        return list;
    }

    /// <summary>
    /// Saves every curve and text object in Rhino to a new document except for curves created by JPattern
    /// </summary>
    /// <param name="exportFile">File to save to</param>
    /// <param name="doc">Document from which to save from</param>
    private void ExportNoZalmedexObject(File3dm exportFile, RhinoDoc doc)
    {
        // write everything except for jpattern curves and create the respective layer
        var allCurvesFilter = new ObjectEnumeratorSettings()
        {
            ClassTypeFilter = typeof(CurveObject),
            HiddenObjects = true,
            NormalObjects = true,
            LockedObjects = true
        };
        
        var allTextFilter = new ObjectEnumeratorSettings()
        {
            ClassTypeFilter = typeof(TextObject),
            HiddenObjects = true,
            NormalObjects = true,
            LockedObjects = true
        };
        
        var allCurveObjs = doc.Objects.FindByFilter(allCurvesFilter);
        var allTextObjs = doc.Objects.FindByFilter(allTextFilter);
        
        // a way how to get index for attributes
        var layerIndex = CreateLayer(exportFile, "Other object", Guid.Empty);
        _ = exportFile.AllLayers.FindIndex(layerIndex);
        
        var attr = new ObjectAttributes
        {
            LayerIndex = layerIndex,
            ColorSource = ObjectColorSource.ColorFromObject
        };
        
        // skip the curves that belong to jpattern
        foreach (var crv in allCurveObjs)
        {
            if (NodeRegistry.Get(doc, crv.Id) != null)
                continue;

            attr.ObjectColor = GetObjectColor(doc, crv);
            // Non-curve geometry under a CurveObject is skipped without any notice.
            if (crv.Geometry is Curve curve)
                exportFile.Objects.AddCurve(curve, attr);
        }

        // now its time to export text
        foreach (var text in allTextObjs)
        {
            attr.ObjectColor = GetObjectColor(doc, text);
            var textEnt = text.Geometry as TextEntity;
            // Text is rebuilt from the rich text, font face, height, plane, bold and italic; any
            // other text settings are lost.
            var text3d = new Rhino.Display.Text3d(textEnt!.RichText)
            {       // Export props
                FontFace = textEnt.Font.FaceName,
                Height = textEnt.TextHeight,
                TextPlane = textEnt.Plane,
                Bold = textEnt.Font.Bold,
                Italic = textEnt.Font.Italic,
            };
            exportFile.Objects.AddText(text3d, attr);
        }
    }
    
    /// <summary>
    /// Resolves the colour shown on screen: the layer colour when the object uses its layer colour,
    /// otherwise its own colour. Other colour sources return the object's stored colour.
    /// </summary>
    public static Color GetObjectColor(RhinoDoc doc, RhinoObject obj)
        {
            var objColor = obj.Attributes.ObjectColor;
            if (obj.Attributes.ColorSource == ObjectColorSource.ColorFromLayer)
            {
                objColor = doc.Layers[obj.Attributes.LayerIndex].Color;
            }

            return objColor;
        }

    public bool ExportNestedParts(string filename, RhinoDoc doc, ExportConfig config, string size, Dictionary<PatternPart, Transform> partsDict, Eto.Drawing.Size sheet)
    {
        return false;
    }
}
