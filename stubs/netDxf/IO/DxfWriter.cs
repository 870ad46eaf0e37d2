// Replacement of the netDxf library: writes a DxfDocument as an ASCII DXF file (HEADER, CLASSES, TABLES, BLOCKS, ENTITIES, OBJECTS).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;

namespace netDxf.IO
{
    /// <summary>
    /// Writes the document in the DXF layout of release 2000 and later (handles, owners and
    /// subclass markers), with $ACADVER set to the document's version (release 14 and up; older
    /// or unknown versions are written as 2000, whose layout they lack). Files before 2007 are in
    /// the ANSI_1252 code page (other characters as \U+XXXX); from 2007 on they are UTF-8.
    /// </summary>
    internal sealed class DxfWriter
    {
        private const string ModelSpaceName = "*Model_Space";
        private const string PaperSpaceName = "*Paper_Space";
        private const string TextStyleName = "Standard";

        private readonly DxfDocument doc;
        private readonly DxfVersion version;
        private readonly Dictionary<object, string> handles = new Dictionary<object, string>();
        private int nextHandle = 1;
        private readonly Encoding encoding;
        private readonly Dictionary<Dimension, Block> dimensionBlocks = new Dictionary<Dimension, Block>();
        private TextWriter w;

        internal DxfWriter(DxfDocument doc)
        {
            this.doc = doc;
            this.version = doc.DrawingVariables.AcadVer < DxfVersion.AutoCad14 ? DxfVersion.AutoCad2000 : doc.DrawingVariables.AcadVer;
            this.encoding = this.version >= DxfVersion.AutoCad2007 ? new UTF8Encoding(false) : AnsiEncoding();
        }

        /// <summary>Windows-1252 (the ANSI_1252 code page), or Latin-1 where that code page is missing.</summary>
        private static Encoding AnsiEncoding()
        {
            try
            {
                return Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            }
            catch (Exception)
            {
                return Encoding.GetEncoding(28591, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            }
        }

        private bool IsInCodePage(char c)
        {
            if (char.IsSurrogate(c))
            {
                return false;
            }
            try
            {
                this.encoding.GetBytes(new[] { c });
                return true;
            }
            catch (EncoderFallbackException)
            {
                return false;
            }
        }

        internal void Write(string file)
        {
            this.DrawDimensions();
            var body = new StringWriter(CultureInfo.InvariantCulture);
            this.w = body;
            this.WriteClasses();
            this.WriteTables();
            this.WriteBlocks();
            this.WriteEntities();
            this.WriteObjects();
            this.Pair(0, "EOF");

            var head = new StringWriter(CultureInfo.InvariantCulture);
            this.w = head;
            foreach (string comment in this.doc.Comments)
            {
                this.Pair(999, comment);
            }
            this.WriteHeader();

            File.WriteAllText(file, head.ToString() + body.ToString(), this.encoding);
        }

        /// <summary>Draws every dimension of model space and of the blocks into its own anonymous block *D1, *D2 ...</summary>
        private void DrawDimensions()
        {
            IEnumerable<EntityObject> all = this.doc.Entities.All.Concat(this.doc.Blocks.SelectMany(b => b.Entities));
            foreach (Dimension dimension in all.OfType<Dimension>())
            {
                if (!this.dimensionBlocks.ContainsKey(dimension))
                {
                    string name = "*D" + (this.dimensionBlocks.Count + 1).ToString(CultureInfo.InvariantCulture);
                    this.dimensionBlocks.Add(dimension, DimensionDrawing.Draw(dimension, name));
                }
            }
        }

        /// <summary>The drawing's blocks followed by the dimension pictures.</summary>
        private List<Block> AllBlocks()
        {
            return this.doc.Blocks.Concat(this.dimensionBlocks.Values).ToList();
        }

        #region pairs

        private string Handle(object item)
        {
            if (!this.handles.TryGetValue(item, out string handle))
            {
                handle = (this.nextHandle++).ToString("X");
                this.handles.Add(item, handle);
            }
            return handle;
        }

        private void Pair(int code, string value)
        {
            this.w.Write(code.ToString(CultureInfo.InvariantCulture).PadLeft(3));
            this.w.Write("\r\n");
            this.w.Write(value);
            this.w.Write("\r\n");
        }

        private void Pair(int code, double value)
        {
            this.Pair(code, FormatDouble(value));
        }

        private void Pair(int code, int value)
        {
            this.Pair(code, value.ToString(CultureInfo.InvariantCulture));
        }

        private void Text(int code, string value)
        {
            this.Pair(code, this.EncodeString(value));
        }

        private void Point(int code, Vector3 p)
        {
            this.Pair(code, p.X);
            this.Pair(code + 10, p.Y);
            this.Pair(code + 20, p.Z);
        }

        private void NormalIfNeeded(Vector3 normal)
        {
            if (!Ocs.IsWorldZ(normal))
            {
                this.Point(210, normal.Normalized());
            }
        }

        internal static string FormatDouble(double value)
        {
            string s = value.ToString("R", CultureInfo.InvariantCulture);
            if (s.IndexOf('E') >= 0)
            {
                s = value.ToString("0.0####################", CultureInfo.InvariantCulture);
            }
            else if (s.IndexOf('.') < 0)
            {
                s += ".0";
            }
            return s;
        }

        /// <summary>
        /// A string as one DXF line: line breaks become spaces; before 2007 every character
        /// outside the ANSI_1252 code page becomes \U+XXXX.
        /// </summary>
        private string EncodeString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            value = value.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
            if (this.version >= DxfVersion.AutoCad2007)
            {
                return value;
            }
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c < 128 || this.IsInCodePage(c))
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append("\\U+").Append(((int)c).ToString("X4"));
                }
            }
            return sb.ToString();
        }

        #endregion

        #region header, classes, objects

        private void WriteHeader()
        {
            this.Pair(0, "SECTION");
            this.Pair(2, "HEADER");
            this.Pair(9, "$ACADVER");
            this.Pair(1, DxfVersionCodes.ToCode(this.version));
            if (this.version < DxfVersion.AutoCad2007)
            {
                this.Pair(9, "$DWGCODEPAGE");
                this.Pair(3, "ANSI_1252");
            }
            this.Pair(9, "$INSBASE");
            this.Point(10, Vector3.Zero);
            this.Pair(9, "$INSUNITS");
            this.Pair(70, (int)this.doc.DrawingVariables.InsUnits);
            this.Pair(9, "$HANDSEED");
            this.Pair(5, this.nextHandle.ToString("X"));
            this.Pair(0, "ENDSEC");
        }

        private void WriteClasses()
        {
            this.Pair(0, "SECTION");
            this.Pair(2, "CLASSES");
            this.Pair(0, "ENDSEC");
        }

        private void WriteObjects()
        {
            string root = this.Handle("dictionary:root");
            string groups = this.Handle("dictionary:ACAD_GROUP");
            this.Pair(0, "SECTION");
            this.Pair(2, "OBJECTS");
            this.Pair(0, "DICTIONARY");
            this.Pair(5, root);
            this.Pair(330, "0");
            this.Pair(100, "AcDbDictionary");
            this.Pair(281, 1);
            this.Pair(3, "ACAD_GROUP");
            this.Pair(350, groups);
            this.Pair(0, "DICTIONARY");
            this.Pair(5, groups);
            this.Pair(330, root);
            this.Pair(100, "AcDbDictionary");
            this.Pair(281, 1);
            this.Pair(0, "ENDSEC");
        }

        #endregion

        #region tables

        private void TableStart(string name, int count)
        {
            this.Pair(0, "TABLE");
            this.Pair(2, name);
            this.Pair(5, this.Handle("table:" + name));
            this.Pair(330, "0");
            this.Pair(100, "AcDbSymbolTable");
            this.Pair(70, count);
            if (name == "DIMSTYLE")
            {
                this.Pair(100, "AcDbDimStyleTable");
            }
        }

        private void TableEnd()
        {
            this.Pair(0, "ENDTAB");
        }

        private void RecordStart(string type, object record, string table, string subclass)
        {
            this.Pair(0, type);
            this.Pair(type == "DIMSTYLE" ? 105 : 5, this.Handle(record));
            this.Pair(330, this.Handle("table:" + table));
            this.Pair(100, "AcDbSymbolTableRecord");
            this.Pair(100, subclass);
        }

        private void WriteTables()
        {
            this.Pair(0, "SECTION");
            this.Pair(2, "TABLES");

            this.TableStart("VPORT", 0);
            this.TableEnd();

            List<Linetype> linetypes = this.doc.Linetypes.ToList();
            this.TableStart("LTYPE", linetypes.Count);
            foreach (Linetype linetype in linetypes)
            {
                this.RecordStart("LTYPE", linetype, "LTYPE", "AcDbLinetypeTableRecord");
                this.Text(2, linetype.Name);
                this.Pair(70, 0);
                this.Text(3, linetype.Description);
                this.Pair(72, 65);
                this.Pair(73, linetype.Segments.Count);
                this.Pair(40, linetype.PatternLength);
                foreach (double segment in linetype.Segments)
                {
                    this.Pair(49, segment);
                    this.Pair(74, 0);
                }
            }
            this.TableEnd();

            List<Layer> layers = this.doc.Layers.ToList();
            this.TableStart("LAYER", layers.Count);
            foreach (Layer layer in layers)
            {
                this.RecordStart("LAYER", layer, "LAYER", "AcDbLayerTableRecord");
                this.Text(2, layer.Name);
                this.Pair(70, 0);
                short index = layer.Color.Index >= 1 && layer.Color.Index <= 255 ? layer.Color.Index : (short)7;
                this.Pair(62, layer.IsVisible ? index : -index);
                if (layer.Color.UseTrueColor && this.version >= DxfVersion.AutoCad2004)
                {
                    this.Pair(420, layer.Color.TrueColorValue);
                }
                this.Text(6, layer.Linetype.Name);
                if (this.version >= DxfVersion.AutoCad2000)
                {
                    this.Pair(370, -3);
                }
            }
            this.TableEnd();

            this.TableStart("STYLE", 1);
            this.RecordStart("STYLE", "style:" + TextStyleName, "STYLE", "AcDbTextStyleTableRecord");
            this.Pair(2, TextStyleName);
            this.Pair(70, 0);
            this.Pair(40, 0.0);
            this.Pair(41, 1.0);
            this.Pair(50, 0.0);
            this.Pair(71, 0);
            this.Pair(42, 2.5);
            this.Pair(3, "txt");
            this.Pair(4, string.Empty);
            this.TableEnd();

            this.TableStart("VIEW", 0);
            this.TableEnd();
            this.TableStart("UCS", 0);
            this.TableEnd();

            this.TableStart("APPID", 1);
            this.RecordStart("APPID", "appid:ACAD", "APPID", "AcDbRegAppTableRecord");
            this.Pair(2, "ACAD");
            this.Pair(70, 0);
            this.TableEnd();

            List<DimensionStyle> styles = this.doc.DimensionStyles.ToList();
            this.TableStart("DIMSTYLE", styles.Count);
            foreach (DimensionStyle style in styles)
            {
                this.RecordStart("DIMSTYLE", style, "DIMSTYLE", "AcDbDimStyleTableRecord");
                this.Text(2, style.Name);
                this.Pair(70, 0);
                this.Pair(41, style.ArrowSize);
                this.Pair(140, style.TextHeight);
                this.Pair(141, style.CenterMarkSize);
                this.Pair(340, this.Handle("style:" + TextStyleName));
            }
            this.TableEnd();

            List<Block> blocks = this.AllBlocks();
            this.TableStart("BLOCK_RECORD", blocks.Count + 2);
            this.BlockRecord("record:" + ModelSpaceName, ModelSpaceName);
            this.BlockRecord("record:" + PaperSpaceName, PaperSpaceName);
            foreach (Block block in blocks)
            {
                this.BlockRecord(this.RecordKey(block), block.Name);
            }
            this.TableEnd();

            this.Pair(0, "ENDSEC");
        }

        private void BlockRecord(object key, string name)
        {
            this.RecordStart("BLOCK_RECORD", key, "BLOCK_RECORD", "AcDbBlockTableRecord");
            this.Text(2, name);
        }

        /// <summary>The key of a block's BLOCK_RECORD entry (the block itself keys its BLOCK entity).</summary>
        private object RecordKey(Block block)
        {
            return new KeyValuePair<string, Block>("record", block);
        }

        #endregion

        #region blocks

        private void WriteBlocks()
        {
            this.Pair(0, "SECTION");
            this.Pair(2, "BLOCKS");
            this.BlockStart("block:" + ModelSpaceName, "record:" + ModelSpaceName, ModelSpaceName, Layer.DefaultName, Vector3.Zero, 0);
            this.BlockEnd("endblk:" + ModelSpaceName, "record:" + ModelSpaceName, Layer.DefaultName);
            this.BlockStart("block:" + PaperSpaceName, "record:" + PaperSpaceName, PaperSpaceName, Layer.DefaultName, Vector3.Zero, 0);
            this.BlockEnd("endblk:" + PaperSpaceName, "record:" + PaperSpaceName, Layer.DefaultName);

            foreach (Block block in this.AllBlocks())
            {
                object record = this.RecordKey(block);
                int flags = block.AttributeDefinitions.Count > 0 ? 2 : 0;
                if (block.Name.StartsWith("*", StringComparison.Ordinal))
                {
                    flags |= 1;
                }
                this.BlockStart(block, record, block.Name, block.Layer.Name, block.Origin, flags);
                string owner = this.Handle(record);
                foreach (EntityObject entity in block.Entities)
                {
                    this.WriteEntity(entity, owner);
                }
                foreach (AttributeDefinition definition in block.AttributeDefinitions)
                {
                    this.WriteAttributeDefinition(definition, owner);
                }
                this.BlockEnd(new KeyValuePair<string, Block>("endblk", block), record, block.Layer.Name);
            }
            this.Pair(0, "ENDSEC");
        }

        private void BlockStart(object key, object record, string name, string layer, Vector3 origin, int flags)
        {
            this.Pair(0, "BLOCK");
            this.Pair(5, this.Handle(key));
            this.Pair(330, this.Handle(record));
            this.Pair(100, "AcDbEntity");
            this.Text(8, layer);
            this.Pair(100, "AcDbBlockBegin");
            this.Text(2, name);
            this.Pair(70, flags);
            this.Point(10, origin);
            this.Text(3, name);
            this.Pair(1, string.Empty);
        }

        private void BlockEnd(object key, object record, string layer)
        {
            this.Pair(0, "ENDBLK");
            this.Pair(5, this.Handle(key));
            this.Pair(330, this.Handle(record));
            this.Pair(100, "AcDbEntity");
            this.Text(8, layer);
            this.Pair(100, "AcDbBlockEnd");
        }

        private void WriteAttributeDefinition(AttributeDefinition definition, string owner)
        {
            this.Pair(0, "ATTDEF");
            this.Pair(5, this.Handle(definition));
            this.Pair(330, owner);
            this.Pair(100, "AcDbEntity");
            this.Text(8, definition.Layer.Name);
            this.ColorPairs(definition.Color);
            this.Pair(100, "AcDbText");
            this.Point(10, definition.Position);
            this.Pair(40, definition.Height);
            this.Text(1, definition.Value);
            if (definition.Rotation != 0)
            {
                this.Pair(50, definition.Rotation);
            }
            this.Pair(7, TextStyleName);
            this.Pair(100, "AcDbAttributeDefinition");
            this.Text(3, definition.Prompt);
            this.Text(2, definition.Tag);
            this.Pair(70, (int)definition.Flags);
        }

        #endregion

        #region entities

        private void WriteEntities()
        {
            string owner = this.Handle("record:" + ModelSpaceName);
            this.Pair(0, "SECTION");
            this.Pair(2, "ENTITIES");
            foreach (EntityObject entity in this.doc.Entities.All)
            {
                this.WriteEntity(entity, owner);
            }
            this.Pair(0, "ENDSEC");
        }

        private void ColorPairs(AciColor color)
        {
            if (color.IsByLayer)
            {
                return;
            }
            this.Pair(62, (int)color.Index);
            if (color.UseTrueColor && this.version >= DxfVersion.AutoCad2004)
            {
                this.Pair(420, color.TrueColorValue);
            }
        }

        private void EntityStart(string type, object key, string owner, Layer layer, AciColor color, Linetype linetype)
        {
            this.Pair(0, type);
            this.Pair(5, this.Handle(key));
            this.Pair(330, owner);
            this.Pair(100, "AcDbEntity");
            this.Text(8, layer.Name);
            if (linetype != null && !linetype.IsByLayer)
            {
                this.Text(6, linetype.Name);
            }
            this.ColorPairs(color);
        }

        private void EntityStart(string type, EntityObject entity, string owner)
        {
            this.EntityStart(type, entity, owner, entity.Layer, entity.Color, entity.Linetype);
        }

        private void WriteEntity(EntityObject entity, string owner)
        {
            switch (entity)
            {
                case Line line:
                    this.EntityStart("LINE", line, owner);
                    this.Pair(100, "AcDbLine");
                    this.Point(10, line.StartPoint);
                    this.Point(11, line.EndPoint);
                    break;
                case Circle circle:
                    this.EntityStart("CIRCLE", circle, owner);
                    this.Pair(100, "AcDbCircle");
                    this.Point(10, Ocs.ToOcs(circle.Center, circle.Normal));
                    this.Pair(40, circle.Radius);
                    this.NormalIfNeeded(circle.Normal);
                    break;
                case Entities.Point point:
                    this.EntityStart("POINT", point, owner);
                    this.Pair(100, "AcDbPoint");
                    this.Point(10, point.Position);
                    break;
                case Polyline2D polyline2D:
                    this.WritePolyline2D(polyline2D, owner);
                    break;
                case Polyline3D polyline3D:
                    this.WritePolyline3D(polyline3D, owner);
                    break;
                case Spline spline:
                    this.WriteSpline(spline, owner);
                    break;
                case Text text:
                    this.WriteText(text, owner);
                    break;
                case MText mtext:
                    this.WriteMText(mtext, owner);
                    break;
                case Insert insert:
                    this.WriteInsert(insert, owner);
                    break;
                case Dimension dimension:
                    this.WriteDimension(dimension, owner);
                    break;
                case Leader leader:
                    this.WriteLeader(leader, owner);
                    break;
            }
        }

        private void WritePolyline2D(Polyline2D polyline, string owner)
        {
            this.EntityStart("LWPOLYLINE", polyline, owner);
            this.Pair(100, "AcDbPolyline");
            this.Pair(90, polyline.Vertexes.Count);
            this.Pair(70, polyline.IsClosed ? 1 : 0);
            if (polyline.Elevation != 0)
            {
                this.Pair(38, polyline.Elevation);
            }
            foreach (Polyline2DVertex vertex in polyline.Vertexes)
            {
                this.Pair(10, vertex.Position.X);
                this.Pair(20, vertex.Position.Y);
                if (vertex.Bulge != 0)
                {
                    this.Pair(42, vertex.Bulge);
                }
            }
            this.NormalIfNeeded(polyline.Normal);
        }

        private void WritePolyline3D(Polyline3D polyline, string owner)
        {
            string handle = this.Handle(polyline);
            this.EntityStart("POLYLINE", polyline, owner);
            this.Pair(100, "AcDb3dPolyline");
            this.Pair(66, 1);
            this.Point(10, Vector3.Zero);
            this.Pair(70, 8 | (polyline.IsClosed ? 1 : 0));
            for (int i = 0; i < polyline.Vertexes.Count; i++)
            {
                this.EntityStart("VERTEX", new KeyValuePair<Polyline3D, int>(polyline, i), handle, polyline.Layer, polyline.Color, polyline.Linetype);
                this.Pair(100, "AcDbVertex");
                this.Pair(100, "AcDb3dPolylineVertex");
                this.Point(10, polyline.Vertexes[i]);
                this.Pair(70, 32);
            }
            this.EntityStart("SEQEND", new KeyValuePair<string, object>("seqend", polyline), handle, polyline.Layer, polyline.Color, polyline.Linetype);
        }

        private void WriteSpline(Spline spline, string owner)
        {
            this.EntityStart("SPLINE", spline, owner);
            this.Pair(100, "AcDbSpline");
            bool planar = spline.ControlPoints.All(p => p.Z == spline.ControlPoints[0].Z);
            if (planar)
            {
                this.Point(210, Vector3.UnitZ);
            }
            bool rational = spline.IsRational;
            int flags = (planar ? 8 : 0) | (rational ? 4 : 0) | (spline.IsClosed ? 1 : 0) | (spline.IsClosedPeriodic ? 2 : 0);
            this.Pair(70, flags);
            this.Pair(71, (int)spline.Degree);
            this.Pair(72, spline.Knots.Length);
            this.Pair(73, spline.ControlPoints.Length);
            this.Pair(74, 0);
            this.Pair(42, 1e-10);
            this.Pair(43, 1e-10);
            foreach (double knot in spline.Knots)
            {
                this.Pair(40, knot);
            }
            if (rational)
            {
                foreach (double weight in spline.Weights)
                {
                    this.Pair(41, weight);
                }
            }
            foreach (Vector3 point in spline.ControlPoints)
            {
                this.Point(10, point);
            }
        }

        private static void AlignmentCodes(TextAlignment alignment, out int horizontal, out int vertical)
        {
            switch (alignment)
            {
                case TextAlignment.TopLeft: horizontal = 0; vertical = 3; break;
                case TextAlignment.TopCenter: horizontal = 1; vertical = 3; break;
                case TextAlignment.TopRight: horizontal = 2; vertical = 3; break;
                case TextAlignment.MiddleLeft: horizontal = 0; vertical = 2; break;
                case TextAlignment.MiddleCenter: horizontal = 1; vertical = 2; break;
                case TextAlignment.MiddleRight: horizontal = 2; vertical = 2; break;
                case TextAlignment.BottomLeft: horizontal = 0; vertical = 1; break;
                case TextAlignment.BottomCenter: horizontal = 1; vertical = 1; break;
                case TextAlignment.BottomRight: horizontal = 2; vertical = 1; break;
                case TextAlignment.BaselineCenter: horizontal = 1; vertical = 0; break;
                case TextAlignment.BaselineRight: horizontal = 2; vertical = 0; break;
                case TextAlignment.Aligned: horizontal = 3; vertical = 0; break;
                case TextAlignment.Middle: horizontal = 4; vertical = 0; break;
                case TextAlignment.Fit: horizontal = 5; vertical = 0; break;
                default: horizontal = 0; vertical = 0; break;
            }
        }

        private void WriteText(Text text, string owner)
        {
            this.EntityStart("TEXT", text, owner);
            this.Pair(100, "AcDbText");
            Vector3 position = Ocs.ToOcs(text.Position, text.Normal);
            this.Point(10, position);
            this.Pair(40, text.Height);
            this.Text(1, text.Value);
            if (text.Rotation != 0)
            {
                this.Pair(50, text.Rotation);
            }
            if (text.WidthFactor != 1.0)
            {
                this.Pair(41, text.WidthFactor);
            }
            this.Pair(7, TextStyleName);
            AlignmentCodes(text.Alignment, out int horizontal, out int vertical);
            if (horizontal != 0)
            {
                this.Pair(72, horizontal);
            }
            if (text.Alignment != TextAlignment.BaselineLeft)
            {
                Vector3 second = position;
                if (text.Alignment == TextAlignment.Aligned || text.Alignment == TextAlignment.Fit)
                {
                    if (text.SecondPoint.HasValue)
                    {
                        second = Ocs.ToOcs(text.SecondPoint.Value, text.Normal);
                    }
                    else
                    {
                        // The baseline end estimated from the text length.
                        double length = Math.Max(1, text.Value.Length) * text.Height * text.WidthFactor;
                        double a = text.Rotation * Math.PI / 180.0;
                        second = new Vector3(position.X + length * Math.Cos(a), position.Y + length * Math.Sin(a), position.Z);
                    }
                }
                this.Point(11, second);
            }
            this.NormalIfNeeded(text.Normal);
            this.Pair(100, "AcDbText");
            if (vertical != 0)
            {
                this.Pair(73, vertical);
            }
        }

        private void WriteMText(MText mtext, string owner)
        {
            this.EntityStart("MTEXT", mtext, owner);
            this.Pair(100, "AcDbMText");
            this.Point(10, mtext.Position);
            this.Pair(40, mtext.Height);
            this.Pair(41, mtext.RectangleWidth);
            this.Pair(71, (int)mtext.AttachmentPoint);
            this.Pair(72, 1);
            string value = this.EncodeString(mtext.Value);
            const int chunk = 250;
            int start = 0;
            while (value.Length - start > chunk)
            {
                this.Pair(3, value.Substring(start, chunk));
                start += chunk;
            }
            this.Pair(1, value.Substring(start));
            this.Pair(7, TextStyleName);
            this.NormalIfNeeded(mtext.Normal);
            Ocs.Axes(mtext.Normal, out Vector3 ax, out Vector3 ay);
            double angle = mtext.Rotation * Math.PI / 180.0;
            Vector3 direction = Vector3.Add(Vector3.Scale(ax, Math.Cos(angle)), Vector3.Scale(ay, Math.Sin(angle)));
            this.Point(11, direction);
        }

        private void WriteInsert(Insert insert, string owner)
        {
            string handle = this.Handle(insert);
            this.EntityStart("INSERT", insert, owner);
            this.Pair(100, "AcDbBlockReference");
            if (insert.Attributes.Count > 0)
            {
                this.Pair(66, 1);
            }
            this.Text(2, insert.Block.Name);
            this.Point(10, Ocs.ToOcs(insert.Position, insert.Normal));
            if (insert.Scale.X != 1 || insert.Scale.Y != 1 || insert.Scale.Z != 1)
            {
                this.Pair(41, insert.Scale.X);
                this.Pair(42, insert.Scale.Y);
                this.Pair(43, insert.Scale.Z);
            }
            if (insert.Rotation != 0)
            {
                this.Pair(50, insert.Rotation);
            }
            this.NormalIfNeeded(insert.Normal);
            if (insert.Attributes.Count == 0)
            {
                return;
            }
            foreach (netDxf.Entities.Attribute attribute in insert.Attributes)
            {
                this.EntityStart("ATTRIB", attribute, handle, attribute.Layer, attribute.Color, null);
                this.Pair(100, "AcDbText");
                this.Point(10, attribute.Position);
                this.Pair(40, attribute.Height);
                this.Text(1, attribute.Value);
                if (attribute.Rotation != 0)
                {
                    this.Pair(50, attribute.Rotation);
                }
                this.Pair(7, TextStyleName);
                this.Pair(100, "AcDbAttribute");
                this.Text(2, attribute.Tag);
                this.Pair(70, (int)attribute.Flags);
            }
            this.EntityStart("SEQEND", new KeyValuePair<string, object>("seqend", insert), handle, insert.Layer, insert.Color, null);
        }

        private void WriteDimension(Dimension dimension, string owner)
        {
            this.EntityStart("DIMENSION", dimension, owner);
            this.Pair(100, "AcDbDimension");
            bool hasPicture = this.dimensionBlocks.TryGetValue(dimension, out Block picture);
            if (hasPicture)
            {
                this.Text(2, picture.Name);
            }
            this.Point(10, dimension.DefinitionPoint);
            this.Point(11, dimension.TextMiddlePoint);
            this.Pair(70, dimension.TypeCode | (hasPicture ? 32 : 0));
            this.Pair(42, dimension.Measurement);
            this.Text(3, dimension.Style.Name);
            switch (dimension)
            {
                case AlignedDimension aligned:
                    this.Pair(100, "AcDbAlignedDimension");
                    this.Point(13, new Vector3(aligned.FirstReferencePoint.X, aligned.FirstReferencePoint.Y, 0));
                    this.Point(14, new Vector3(aligned.SecondReferencePoint.X, aligned.SecondReferencePoint.Y, 0));
                    break;
                case LinearDimension linear:
                    this.Pair(100, "AcDbAlignedDimension");
                    this.Point(13, new Vector3(linear.FirstReferencePoint.X, linear.FirstReferencePoint.Y, 0));
                    this.Point(14, new Vector3(linear.SecondReferencePoint.X, linear.SecondReferencePoint.Y, 0));
                    this.Pair(50, linear.Rotation);
                    this.Pair(100, "AcDbRotatedDimension");
                    break;
                case Angular3PointDimension angular:
                    this.Pair(100, "AcDb3PointAngularDimension");
                    this.Point(13, new Vector3(angular.StartPoint.X, angular.StartPoint.Y, 0));
                    this.Point(14, new Vector3(angular.EndPoint.X, angular.EndPoint.Y, 0));
                    this.Point(15, new Vector3(angular.CenterPoint.X, angular.CenterPoint.Y, 0));
                    break;
                case RadialDimension radial:
                    this.Pair(100, "AcDbRadialDimension");
                    this.Point(15, new Vector3(radial.ReferencePoint.X, radial.ReferencePoint.Y, 0));
                    this.Pair(40, 0.0);
                    break;
                case OrdinateDimension ordinate:
                    this.Pair(100, "AcDbOrdinateDimension");
                    this.Point(13, new Vector3(ordinate.FeaturePoint.X, ordinate.FeaturePoint.Y, 0));
                    this.Point(14, ordinate.LeaderEndPoint);
                    break;
            }
        }

        private void WriteLeader(Leader leader, string owner)
        {
            this.EntityStart("LEADER", leader, owner);
            this.Pair(100, "AcDbLeader");
            this.Text(3, leader.Style.Name);
            this.Pair(71, 1);
            this.Pair(72, (int)leader.PathType);
            this.Pair(73, leader.Annotation != null ? 0 : 3);
            this.Pair(74, 0);
            this.Pair(75, 0);
            if (leader.Annotation is MText annotationText)
            {
                this.Pair(40, annotationText.Height);
                this.Pair(41, annotationText.RectangleWidth);
            }
            this.Pair(76, leader.Vertexes.Count);
            foreach (Vector3 vertex in leader.Vertexes)
            {
                this.Point(10, vertex);
            }
            if (leader.Annotation != null)
            {
                this.Pair(340, this.Handle(leader.Annotation));
            }
            this.NormalIfNeeded(leader.Normal);
            if (leader.Annotation != null)
            {
                this.WriteEntity(leader.Annotation, owner);
            }
        }

        #endregion
    }
}
