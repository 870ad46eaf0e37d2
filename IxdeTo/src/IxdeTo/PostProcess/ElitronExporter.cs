/*
 * Writes pattern parts to DXF in one fixed form: a single application-defined configuration,
 * layers named from the part and size, and each exported curve flattened into a 2D polyline
 * shifted by the layout offset. AddBoundaries and AddSimpleCuts pass curves through CurveToEntity,
 * place the results on the given layer with fixed colors, and then call SetLineType with the
 * source object. A null entity from CurveToEntity makes the caller skip that curve. Custom
 * configurations and nesting are both reported as not supported.
 */
using Eto.Forms;
using IxdeTo.Grade;
using IxdeTo.Parts;
using netDxf;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Tables;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System.Collections.Generic;

namespace IxdeTo.PostProcess
{
    internal class ElitronExporter : DxfExporter
    {
        /// <summary>
        /// Name of the only configuration that GetConfigurations returns.
        /// </summary>
        public const string ElitronConfigName = "ONLY FOR ELITRON CAD";

        public override bool AllowsCustomConfigs => false;
        public override string FileExtension => base.FileExtension;
        public override string FileFilter => I18n.Tr("Elitron compatible DXF") + " (*.dxf)|*.dxf";
        public override string Identifier => "ELITRON.dxf";
        public override bool SupportsNesting => false;

        public override System.Collections.Generic.List<ExportConfig> GetConfigurations()
        {
            // Layers are on and markers are exported as magenta lines; plain lines, AAMA output
            // and the print box are off.
            var cfg = new ExportConfManager.DxfConfig()
            {
                Name = ElitronConfigName,
                DefinedBy = ExportConfig.DefinitionType.Application,
                AAMA = false,
                UseLayers = true,
                OneSizePerFile = false,
                OneColorPerSize = false,
                ExportLines = false,
                ExportMarker = true,
                MarkerAsLine = true,
                MarkerColor = AciColor.Magenta,
                StabColor = AciColor.Magenta,
                ExportPrintBox = false,
            };

            return new List<ExportConfig>() { cfg };
        }

        /// <summary>
        /// With a size, the layer name is the converted part name, an underscore, then the
        /// converted size; a null or empty size gives only the converted part name.
        /// </summary>
        protected override string GenerateLayerName(string partname, string size, ExportConfManager.DxfConfig cfg)
        {
            var p = ToDxfString(partname);
            if (!string.IsNullOrEmpty(size))
                p = p + "_" + ConvertSizeName(size, false); // 레이어에 포함되는 사이즈 문자열
            return p;
        }

        internal override bool AddBoundaries(netDxf.DxfDocument doc, Layer layer, Block block, RhinoDoc rhinoDoc, PatternPart part, string size, ExportConfManager.DxfConfig cfg, Vector3d layoutOffset, Transform trans)
        {
            var grader = GradeProcessor.FromDoc(rhinoDoc);
            if (grader != null && !grader.IsTableValid(false))
                grader = null;

            var boulist = part.GetBoundaries();
            // The actual size is resolved once and reused for both the outline and its notch
            // curves.
            var actsize = part.GetActualSize(size);

            foreach (var boundary in boulist)
            {
                var crv = boundary.CreateGeometry(null, actsize, true);
                var entity = CurveToEntity(crv, cfg, layoutOffset);
                if (entity == null)
                    continue;
                // Boundary outlines are blue and their notches yellow, so both stay on one layer
                // but can still be told apart by color.
                entity.Color = AciColor.Blue;
                entity.Layer = layer;
                doc.Entities.Add(entity);
                SetLineType(rhinoDoc, entity, boundary);

                // Notches come from each boundary's up-nodes; the entity variable is reused for
                // them after the outline has been added.
                foreach (var notch in boundary.GetUpNodes())
                {
                    var ncrv = notch.GetCachedCurve(actsize);
                    entity = CurveToEntity(ncrv, cfg, layoutOffset);
                    if (entity == null)
                        continue;
                    entity.Color = AciColor.Yellow;
                    entity.Layer = layer;
                    doc.Entities.Add(entity);
                    SetLineType(rhinoDoc, entity, notch);
                }
            }

            // Returns true whether or not any entity was added.
            return true;
        }

        internal override void AddSimpleCuts(RhinoDoc rhinoDoc, netDxf.DxfDocument dxfDoc, Layer layer, Block block, PatternPart part, string size, ExportConfManager.DxfConfig cfg, Vector3d layoutOffset, Transform trans)
        {
            var cutlines = part.GetAllSimpleCuts(size, true);
            foreach (var p in cutlines)
            {
                // Cuts whose Rhino object can no longer be found in the document are skipped.
                if (rhinoDoc.Objects.Find(p.RhinoId) == null)
                    continue;
                var crv = p.GetCachedCurve(size);
                var entity = CurveToEntity(crv, cfg, layoutOffset);
                if (entity == null)
                    continue;
                entity.Color = AciColor.Blue;
                entity.Layer = layer;
                dxfDoc.Entities.Add(entity);
                SetLineType(rhinoDoc, entity, p);
            }
        }

        protected override EntityObject CurveToEntity(Curve crv, ExportConfManager.DxfConfig cfg, Vector3d offset, int idx = 0)
        {
            // Curves shorter than 0.01 give no entity unless the configuration asks for degenerate
            // geometry.
            if (crv.IsShort(0.01) && !cfg.ExportDegenerate)
                return null;

            var pline = GeometryUtility.CurveToPolyline(crv);
            var v2arr = new List<Vector2>();

            for (int i = 0; i < pline.PointCount; i++)
            {
                var p = pline.Point(i);
                // Z is dropped and only the offset's X and Y are added, e.g. point (10, 5, 3) with
                // offset (100, 0, 0) becomes (110, 5).
                v2arr.Add(new Vector2(p.X + offset.X, p.Y + offset.Y));
            }
            var poly = new Polyline2D(v2arr);

            return poly;
        }
    }
}
