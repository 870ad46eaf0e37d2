// Replacement of the netDxf library: reads a DXF file (ASCII or binary) into a DxfDocument.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;
using netDxf.Units;

namespace netDxf.IO
{
    /// <summary>
    /// Reads the header variables, the LTYPE, LAYER and DIMSTYLE tables, the block definitions
    /// and the model space entities of a DXF file. The entities read are LINE, CIRCLE, POINT,
    /// LWPOLYLINE, POLYLINE (2D and 3D; meshes are skipped), SPLINE, TEXT, MTEXT, INSERT with its
    /// ATTRIBs and, in blocks, ATTDEF; other entities and paper space entities are skipped.
    /// </summary>
    internal sealed class DxfReader
    {
        /// <summary>
        /// Read takes $ACADVER and $DWGCODEPAGE from a Latin-1 pass over the bytes, then chooses
        /// the encoding: UTF-8 from AutoCad2007 on, the file's code page before it. It turns the
        /// whole file into one list of pairs and walks it with the shared cursor pos. Each section
        /// reader pulls Records (a code 0 pair and what follows) up to ENDSEC. ReadEntity may move
        /// pos past following VERTEX, ATTRIB and SEQEND records, so those records never reach the
        /// section loop as entities. Entity handles and LEADER 340 links are gathered while
        /// reading, and each leader takes its annotation only after its whole block or ENTITIES
        /// section is read.
        /// </summary>
        private static readonly Regex s_unicodeEscape = new Regex(@"\\U\+([0-9A-Fa-f]{4})", RegexOptions.Compiled);

        private readonly byte[] bytes;
        private readonly Dictionary<string, Block> blocks = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, EntityObject> byHandle = new Dictionary<string, EntityObject>(StringComparer.OrdinalIgnoreCase);
        private readonly List<KeyValuePair<Leader, string>> leaderAnnotations = new List<KeyValuePair<Leader, string>>();
        private List<DxfPair> pairs;
        private int pos;
        private DxfDocument doc;

        internal DxfReader(byte[] bytes)
        {
            this.bytes = bytes;
        }

        /// <summary>A group of the file: its type (the code 0 value) and the groups that follow until the next code 0.</summary>
        private sealed class Record
        {
            internal Record(string type)
            {
                this.Type = type;
                this.Pairs = new List<DxfPair>();
            }

            internal string Type { get; }

            internal List<DxfPair> Pairs { get; }

            internal string Get(int code)
            {
                foreach (DxfPair pair in this.Pairs)
                {
                    if (pair.Code == code)
                    {
                        return pair.Value;
                    }
                }
                return null;
            }

            internal bool Has(int code)
            {
                return this.Get(code) != null;
            }

            internal double Double(int code, double fallback = 0)
            {
                return ParseDouble(this.Get(code), fallback);
            }

            internal int Int(int code, int fallback = 0)
            {
                return ParseInt(this.Get(code), fallback);
            }

            internal Vector3 Point(int code)
            {
                return new Vector3(this.Double(code), this.Double(code + 10), this.Double(code + 20));
            }

            internal Vector3 Normal
            {
                get
                {
                    if (!this.Has(210) && !this.Has(220) && !this.Has(230))
                    {
                        return Vector3.UnitZ;
                    }
                    Vector3 n = new Vector3(this.Double(210), this.Double(220), this.Double(230, 1)).Normalized();
                    return n.Length == 0 ? Vector3.UnitZ : n;
                }
            }
        }

        /// <summary>The value of a header variable ($ACADVER ...) as written in the file, or null.</summary>
        internal static string ReadHeaderVariable(byte[] bytes, string name)
        {
            bool afterName = false;
            bool expectSectionName = false;
            foreach (DxfPair pair in DxfTokenizer.Read(bytes, Latin1()))
            {
                if (afterName)
                {
                    return pair.Value.Trim();
                }
                if (expectSectionName)
                {
                    if (pair.Code == 2 && !string.Equals(pair.Value, "HEADER", StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                    expectSectionName = false;
                }
                if (pair.Code == 0)
                {
                    if (pair.Value == "SECTION")
                    {
                        expectSectionName = true;
                    }
                    else if (pair.Value == "EOF")
                    {
                        return null;
                    }
                }
                else if (pair.Code == 9 && string.Equals(pair.Value, name, StringComparison.OrdinalIgnoreCase))
                {
                    afterName = true;
                }
            }
            return null;
        }

        internal DxfDocument Read()
        {
            // Files of every version, Unknown included, are read here, unlike netDxf, which does
            // not load files older than AutoCad2000.
            DxfVersion version = DxfVersionCodes.FromCode(ReadHeaderVariable(this.bytes, "$ACADVER"));
            Encoding encoding = version >= DxfVersion.AutoCad2007
                ? new UTF8Encoding(false)
                : CodePageEncoding(ReadHeaderVariable(this.bytes, "$DWGCODEPAGE"));
            this.pairs = DxfTokenizer.Read(this.bytes, encoding).ToList();
            this.pos = 0;
            this.doc = new DxfDocument(version);

            while (this.pos < this.pairs.Count)
            {
                DxfPair pair = this.pairs[this.pos];
                if (pair.Code == 999)
                {
                    this.doc.Comments.Add(pair.Value);
                    this.pos++;
                    continue;
                }
                if (pair.Code != 0)
                {
                    this.pos++;
                    continue;
                }
                if (pair.Value == "EOF")
                {
                    break;
                }
                Record record = this.NextRecord();
                if (record.Type != "SECTION")
                {
                    continue;
                }
                switch ((record.Get(2) ?? string.Empty).ToUpperInvariant())
                {
                    case "HEADER":
                        this.ReadHeader(record);
                        break;
                    case "TABLES":
                        this.ReadTables();
                        break;
                    case "BLOCKS":
                        this.ReadBlocks();
                        break;
                    case "ENTITIES":
                        this.ReadEntities();
                        break;
                    // Every other section, OBJECTS and CLASSES among them, is skipped whole here,
                    // unlike netDxf, which reads objects such as layouts and groups.
                    default:
                        this.SkipSection();
                        break;
                }
            }
            return this.doc;
        }

        #region plumbing

        private static Encoding Latin1()
        {
            return Encoding.GetEncoding(28591);
        }

        private static Encoding CodePageEncoding(string codePage)
        {
            if (!string.IsNullOrEmpty(codePage))
            {
                string digits = new string(codePage.Where(char.IsDigit).ToArray());
                if (int.TryParse(digits, out int number))
                {
                    try
                    {
                        return Encoding.GetEncoding(number);
                    }
                    catch (Exception)
                    {
                        // Code page not available here: Latin-1 keeps every byte.
                    }
                }
            }
            try
            {
                return Encoding.GetEncoding(1252);
            }
            catch (Exception)
            {
                return Latin1();
            }
        }

        private static double ParseDouble(string value, double fallback)
        {
            if (value != null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
            {
                return result;
            }
            return fallback;
        }

        private static int ParseInt(string value, int fallback)
        {
            if (value == null)
            {
                return fallback;
            }
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
            {
                return result;
            }
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                return (int)d;
            }
            return fallback;
        }

        /// <summary>Turns the \U+XXXX escapes of files before 2007 back into characters.</summary>
        private static string Decode(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf("\\U+", StringComparison.Ordinal) < 0)
            {
                return value ?? string.Empty;
            }
            return s_unicodeEscape.Replace(value, m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber)).ToString());
        }

        private string PeekType()
        {
            return this.pos < this.pairs.Count && this.pairs[this.pos].Code == 0 ? this.pairs[this.pos].Value : null;
        }

        private Record NextRecord()
        {
            var record = new Record(this.pairs[this.pos].Value);
            this.pos++;
            while (this.pos < this.pairs.Count && this.pairs[this.pos].Code != 0)
            {
                record.Pairs.Add(this.pairs[this.pos]);
                this.pos++;
            }
            return record;
        }

        private void SkipSection()
        {
            while (this.pos < this.pairs.Count)
            {
                string type = this.PeekType();
                if (type == null)
                {
                    this.pos++;
                    continue;
                }
                this.pos++;
                if (type == "ENDSEC" || type == "EOF")
                {
                    if (type == "EOF")
                    {
                        this.pos--;
                    }
                    return;
                }
            }
        }

        /// <summary>Records of the current section up to its ENDSEC (which is consumed).</summary>
        private IEnumerable<Record> SectionRecords()
        {
            while (this.pos < this.pairs.Count)
            {
                string type = this.PeekType();
                if (type == null)
                {
                    this.pos++;
                    continue;
                }
                if (type == "EOF")
                {
                    yield break;
                }
                Record record = this.NextRecord();
                if (record.Type == "ENDSEC")
                {
                    yield break;
                }
                yield return record;
            }
        }

        #endregion

        #region header and tables

        private void ReadHeader(Record record)
        {
            string variable = null;
            foreach (DxfPair pair in record.Pairs)
            {
                if (pair.Code == 9)
                {
                    variable = pair.Value.ToUpperInvariant();
                    continue;
                }
                // Only $INSUNITS and $DWGCODEPAGE are taken here; netDxf reads many more header
                // variables.
                switch (variable)
                {
                    case "$INSUNITS":
                        if (pair.Code == 70)
                        {
                            this.doc.DrawingVariables.InsUnits = (DrawingUnits)ParseInt(pair.Value, 0);
                        }
                        break;
                    case "$DWGCODEPAGE":
                        if (pair.Code == 3)
                        {
                            this.doc.DrawingVariables.DwgCodePage = pair.Value;
                        }
                        break;
                }
            }
        }

        private void ReadTables()
        {
            foreach (Record record in this.SectionRecords())
            {
                // Only LTYPE, LAYER and DIMSTYLE records are kept; text styles, UCS, views,
                // viewports and application ids are dropped here, unlike netDxf, which reads those
                // tables too.
                switch (record.Type)
                {
                    case "LTYPE":
                        this.ReadLinetype(record);
                        break;
                    case "LAYER":
                        this.ReadLayer(record);
                        break;
                    case "DIMSTYLE":
                        this.ReadDimensionStyle(record);
                        break;
                }
            }
        }

        private void ReadLinetype(Record record)
        {
            string name = Decode(record.Get(2));
            if (string.IsNullOrEmpty(name) || this.doc.Linetypes.Contains(name))
            {
                return;
            }
            var segments = record.Pairs.Where(p => p.Code == 49).Select(p => ParseDouble(p.Value, 0)).ToArray();
            this.doc.Linetypes.Add(new Linetype(name, Decode(record.Get(3)), segments));
        }

        private void ReadLayer(Record record)
        {
            string name = Decode(record.Get(2));
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            Layer layer = this.doc.Layers.Add(new Layer(name));
            int color = record.Int(62, 7);
            layer.IsVisible = color >= 0;
            color = Math.Abs(color);
            layer.Color = record.Has(420)
                ? AciColor.FromTrueColorValue(record.Int(420))
                : AciColor.FromCadIndex((short)(color >= 1 && color <= 255 ? color : 7));
            string linetype = Decode(record.Get(6));
            if (!string.IsNullOrEmpty(linetype))
            {
                layer.Linetype = this.GetLinetype(linetype);
            }
        }

        private void ReadDimensionStyle(Record record)
        {
            string name = Decode(record.Get(2));
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            DimensionStyle style = this.doc.DimensionStyles[name] ?? this.doc.DimensionStyles.Add(new DimensionStyle(name));
            style.TextHeight = record.Double(140, style.TextHeight);
            style.ArrowSize = record.Double(41, style.ArrowSize);
            style.CenterMarkSize = record.Double(141, style.CenterMarkSize);
        }

        private Layer GetLayer(string name)
        {
            name = string.IsNullOrEmpty(name) ? Layer.DefaultName : Decode(name);
            return this.doc.Layers[name] ?? this.doc.Layers.Add(new Layer(name));
        }

        private Linetype GetLinetype(string name)
        {
            if (string.Equals(name, Linetype.ByLayerName, StringComparison.OrdinalIgnoreCase))
            {
                return Linetype.ByLayer;
            }
            if (string.Equals(name, Linetype.ByBlockName, StringComparison.OrdinalIgnoreCase))
            {
                return Linetype.ByBlock;
            }
            return this.doc.Linetypes[name] ?? this.doc.Linetypes.Add(new Linetype(name, string.Empty));
        }

        private static AciColor ReadColor(Record record)
        {
            if (record.Has(420))
            {
                return AciColor.FromTrueColorValue(record.Int(420));
            }
            int index = Math.Abs(record.Int(62, 256));
            return AciColor.FromCadIndex((short)(index <= 256 ? index : 256));
        }

        #endregion

        #region blocks and entities

        private Block GetBlock(string name)
        {
            if (!this.blocks.TryGetValue(name, out Block block))
            {
                block = new Block(name);
                this.blocks.Add(name, block);
            }
            return block;
        }

        private void ReadBlocks()
        {
            Block current = null;
            foreach (Record record in this.SectionRecords())
            {
                switch (record.Type)
                {
                    case "BLOCK":
                        string name = Decode(record.Get(2) ?? record.Get(3) ?? string.Empty);
                        current = this.GetBlock(name);
                        current.Origin = record.Point(10);
                        current.Layer = this.GetLayer(record.Get(8));
                        // Model space, paper space ($MODEL_SPACE in release 12) and anonymous
                        // blocks (*D dimensions, *U ...) are not block definitions of the drawing.
                        bool layoutBlock = name.StartsWith("$MODEL_SPACE", StringComparison.OrdinalIgnoreCase)
                            || name.StartsWith("$PAPER_SPACE", StringComparison.OrdinalIgnoreCase);
                        if (!name.StartsWith("*", StringComparison.Ordinal) && !layoutBlock && name.Length > 0)
                        {
                            this.doc.Blocks.Add(current);
                        }
                        break;
                    case "ENDBLK":
                        current = null;
                        break;
                    case "ATTDEF":
                        if (current != null && record.Has(2))
                        {
                            var definition = new AttributeDefinition(Decode(record.Get(2)))
                            {
                                Value = Decode(record.Get(1)),
                                Prompt = Decode(record.Get(3)),
                                Position = Ocs.ToWcs(record.Point(10), record.Normal),
                                Height = record.Double(40, 1) > 0 ? record.Double(40, 1) : 1,
                                Rotation = record.Double(50),
                                Flags = (short)record.Int(70),
                                Layer = this.GetLayer(record.Get(8)),
                                Color = ReadColor(record)
                            };
                            bool duplicate = current.AttributeDefinitions.Any(d => string.Equals(d.Tag, definition.Tag, StringComparison.OrdinalIgnoreCase));
                            if (!duplicate)
                            {
                                current.AttributeDefinitions.Add(definition);
                            }
                        }
                        break;
                    default:
                        EntityObject entity = this.ReadEntity(record);
                        if (entity != null && current != null)
                        {
                            current.Entities.Add(entity);
                        }
                        break;
                }
            }
            foreach (Block block in this.blocks.Values)
            {
                this.LinkLeaderAnnotations(block.Entities, e => block.Entities.Remove(e));
            }
        }

        /// <summary>
        /// Makes the text a leader names (group 340) the leader's annotation, taking it out of the
        /// entities, where it was read on its own.
        /// </summary>
        private void LinkLeaderAnnotations(IEnumerable<EntityObject> entities, Func<EntityObject, bool> remove)
        {
            var held = new HashSet<EntityObject>(entities);
            foreach (KeyValuePair<Leader, string> link in this.leaderAnnotations)
            {
                if (held.Contains(link.Key) && this.byHandle.TryGetValue(link.Value, out EntityObject annotation) && held.Contains(annotation))
                {
                    link.Key.Annotation = annotation;
                    remove(annotation);
                }
            }
        }

        private void ReadEntities()
        {
            foreach (Record record in this.SectionRecords())
            {
                EntityObject entity = this.ReadEntity(record);
                // An entity whose group 67 is 1 lies in paper space and is dropped here, unlike
                // netDxf, which keeps paper space entities in their layout.
                if (entity != null && record.Int(67) != 1)
                {
                    this.doc.Entities.All.Add(entity);
                }
            }
            this.LinkLeaderAnnotations(this.doc.Entities.All, e => this.doc.Entities.All.Remove(e));
        }

        /// <summary>
        /// The entity of the record, with its layer, colour and linetype; null for the kinds not
        /// read. A POLYLINE takes its VERTEX records and an INSERT its ATTRIB records, with the
        /// closing SEQEND.
        /// </summary>
        private EntityObject ReadEntity(Record record)
        {
            EntityObject entity;
            switch (record.Type)
            {
                case "LINE":
                    entity = new Line(record.Point(10), record.Point(11));
                    break;
                case "CIRCLE":
                    entity = this.ReadCircle(record);
                    break;
                case "POINT":
                    entity = new Entities.Point(record.Point(10));
                    break;
                case "LWPOLYLINE":
                    entity = ReadLwPolyline(record);
                    break;
                case "POLYLINE":
                    entity = this.ReadPolyline(record);
                    break;
                case "SPLINE":
                    entity = ReadSpline(record);
                    break;
                case "TEXT":
                    entity = ReadText(record);
                    break;
                case "MTEXT":
                    entity = ReadMText(record);
                    break;
                case "INSERT":
                    entity = this.ReadInsert(record);
                    break;
                case "DIMENSION":
                    entity = this.ReadDimension(record);
                    break;
                case "LEADER":
                    entity = this.ReadLeader(record);
                    break;
                // ARC, ELLIPSE, HATCH, SOLID, 3DFACE, IMAGE, MLINE, RAY, XLINE and the other kinds
                // give null and are lost here, unlike netDxf, which reads them as entities of
                // their own.
                default:
                    entity = null;
                    break;
            }
            if (entity == null)
            {
                return null;
            }
            string handle = record.Get(5);
            if (!string.IsNullOrEmpty(handle))
            {
                this.byHandle[handle] = entity;
            }
            entity.Layer = this.GetLayer(record.Get(8));
            entity.Color = ReadColor(record);
            string linetype = record.Get(6);
            if (!string.IsNullOrEmpty(linetype))
            {
                entity.Linetype = this.GetLinetype(Decode(linetype));
            }
            return entity;
        }

        private EntityObject ReadCircle(Record record)
        {
            double radius = record.Double(40);
            if (radius <= 0)
            {
                return null;
            }
            Vector3 normal = record.Normal;
            return new Circle(Ocs.ToWcs(record.Point(10), normal), radius) { Normal = normal };
        }

        /// <summary>
        /// A planar polyline from its vertices in object coordinates. One drawn upside down
        /// (normal -Z, as mirrored drawings have) is turned into the same shape seen from +Z.
        /// </summary>
        private static Polyline2D MakePolyline2D(List<Polyline2DVertex> vertexes, bool closed, double elevation, Vector3 normal)
        {
            // netDxf keeps the normal as it is read; this stub rewrites a -Z polyline as a +Z one,
            // mirroring x and negating the elevation and bulges.
            bool upsideDown = Math.Abs(normal.X) < 1e-12 && Math.Abs(normal.Y) < 1e-12 && normal.Z < 0;
            if (upsideDown)
            {
                foreach (Polyline2DVertex vertex in vertexes)
                {
                    vertex.Position = new Vector2(-vertex.Position.X, vertex.Position.Y);
                    vertex.Bulge = -vertex.Bulge;
                }
                elevation = -elevation;
                normal = Vector3.UnitZ;
            }
            return new Polyline2D(vertexes)
            {
                IsClosed = closed,
                Elevation = elevation,
                Normal = normal
            };
        }

        private static EntityObject ReadLwPolyline(Record record)
        {
            var vertexes = new List<Polyline2DVertex>();
            double x = 0;
            foreach (DxfPair pair in record.Pairs)
            {
                switch (pair.Code)
                {
                    case 10:
                        x = ParseDouble(pair.Value, 0);
                        break;
                    case 20:
                        vertexes.Add(new Polyline2DVertex(new Vector2(x, ParseDouble(pair.Value, 0))));
                        break;
                    case 42:
                        if (vertexes.Count > 0)
                        {
                            vertexes[vertexes.Count - 1].Bulge = ParseDouble(pair.Value, 0);
                        }
                        break;
                }
            }
            if (vertexes.Count == 0)
            {
                return null;
            }
            return MakePolyline2D(vertexes, (record.Int(70) & 1) != 0, record.Double(38), record.Normal);
        }

        private EntityObject ReadPolyline(Record record)
        {
            var vertexRecords = new List<Record>();
            while (this.PeekType() == "VERTEX")
            {
                vertexRecords.Add(this.NextRecord());
            }
            if (this.PeekType() == "SEQEND")
            {
                this.NextRecord();
            }

            int flags = record.Int(70);
            bool closed = (flags & 1) != 0;
            // Polyface and polygon meshes give null here, unlike netDxf, which reads polyface
            // meshes as an entity of their own.
            if ((flags & (16 | 64)) != 0)
            {
                // Polygon and polyface meshes are not polylines.
                return null;
            }
            // Spline frame control points (vertex flag 16) are not on the curve.
            List<Record> onCurve = vertexRecords.Where(v => (v.Int(70) & 16) == 0).ToList();
            if (onCurve.Count == 0)
            {
                return null;
            }
            if ((flags & 8) != 0)
            {
                return new Polyline3D(onCurve.Select(v => v.Point(10))) { IsClosed = closed };
            }
            var vertexes = onCurve.Select(v => new Polyline2DVertex(new Vector2(v.Double(10), v.Double(20)), v.Double(42))).ToList();
            return MakePolyline2D(vertexes, closed, record.Double(30), record.Normal);
        }

        private static EntityObject ReadSpline(Record record)
        {
            var points = new List<Vector3>();
            var knots = new List<double>();
            var weights = new List<double>();
            double x = 0, y = 0;
            bool pending = false;
            foreach (DxfPair pair in record.Pairs)
            {
                switch (pair.Code)
                {
                    case 40:
                        knots.Add(ParseDouble(pair.Value, 0));
                        break;
                    case 41:
                        weights.Add(ParseDouble(pair.Value, 1));
                        break;
                    case 10:
                        if (pending)
                        {
                            points.Add(new Vector3(x, y, 0));
                        }
                        x = ParseDouble(pair.Value, 0);
                        y = 0;
                        pending = true;
                        break;
                    case 20:
                        y = ParseDouble(pair.Value, 0);
                        break;
                    case 30:
                        if (pending)
                        {
                            points.Add(new Vector3(x, y, ParseDouble(pair.Value, 0)));
                            pending = false;
                        }
                        break;
                }
            }
            if (pending)
            {
                points.Add(new Vector3(x, y, 0));
            }
            if (points.Count < 2)
            {
                return null;
            }
            Spline spline = Spline.FromFile(points, weights, knots, (short)record.Int(71, 3));
            if (spline == null)
            {
                return null;
            }
            int flags = record.Int(70);
            spline.IsClosedPeriodic = (flags & 2) != 0;
            spline.ClosedFlag = (flags & 1) != 0;
            return spline;
        }

        private static TextAlignment Alignment(int horizontal, int vertical)
        {
            switch (vertical)
            {
                case 1: return horizontal == 1 ? TextAlignment.BottomCenter : horizontal == 2 ? TextAlignment.BottomRight : TextAlignment.BottomLeft;
                case 2: return horizontal == 1 ? TextAlignment.MiddleCenter : horizontal == 2 ? TextAlignment.MiddleRight : TextAlignment.MiddleLeft;
                case 3: return horizontal == 1 ? TextAlignment.TopCenter : horizontal == 2 ? TextAlignment.TopRight : TextAlignment.TopLeft;
            }
            switch (horizontal)
            {
                case 1: return TextAlignment.BaselineCenter;
                case 2: return TextAlignment.BaselineRight;
                case 3: return TextAlignment.Aligned;
                case 4: return TextAlignment.Middle;
                case 5: return TextAlignment.Fit;
                default: return TextAlignment.BaselineLeft;
            }
        }

        private static EntityObject ReadText(Record record)
        {
            Vector3 normal = record.Normal;
            TextAlignment alignment = Alignment(record.Int(72), record.Int(73));
            Vector3 position = record.Point(10);
            Vector3? second = null;
            if (alignment == TextAlignment.Aligned || alignment == TextAlignment.Fit)
            {
                if (record.Has(11))
                {
                    second = Ocs.ToWcs(record.Point(11), normal);
                }
            }
            else if (alignment != TextAlignment.BaselineLeft && record.Has(11))
            {
                position = record.Point(11);
            }
            double height = record.Double(40, 1);
            return new Text(Decode(record.Get(1)), Ocs.ToWcs(position, normal), height > 0 ? height : 1)
            {
                Alignment = alignment,
                SecondPoint = second,
                Rotation = record.Double(50),
                WidthFactor = record.Double(41, 1),
                Normal = normal
            };
        }

        private static EntityObject ReadMText(Record record)
        {
            var text = new StringBuilder();
            foreach (DxfPair pair in record.Pairs)
            {
                if (pair.Code == 3)
                {
                    text.Append(pair.Value);
                }
            }
            text.Append(record.Get(1) ?? string.Empty);
            double height = record.Double(40, 1);
            Vector3 normal = record.Normal;
            var mtext = new MText(Decode(text.ToString()), record.Point(10), height > 0 ? height : 1, record.Double(41))
            {
                Normal = normal
            };
            int attachment = record.Int(71, 1);
            if (attachment >= 1 && attachment <= 9)
            {
                mtext.AttachmentPoint = (MTextAttachmentPoint)attachment;
            }
            if (record.Has(11))
            {
                Vector3 direction = record.Point(11);
                Ocs.Axes(normal, out Vector3 ax, out Vector3 ay);
                mtext.Rotation = Math.Atan2(Vector3.Dot(direction, ay), Vector3.Dot(direction, ax)) * 180.0 / Math.PI;
            }
            else
            {
                mtext.Rotation = record.Double(50);
            }
            return mtext;
        }

        private EntityObject ReadInsert(Record record)
        {
            Vector3 normal = record.Normal;
            Block block = this.GetBlock(Decode(record.Get(2) ?? string.Empty));
            var insert = new Insert(block, Ocs.ToWcs(record.Point(10), normal), false)
            {
                Scale = new Vector3(record.Double(41, 1), record.Double(42, 1), record.Double(43, 1)),
                Rotation = record.Double(50),
                Normal = normal
            };
            bool hasAttributes = false;
            while (this.PeekType() == "ATTRIB")
            {
                hasAttributes = true;
                Record attributeRecord = this.NextRecord();
                insert.Attributes.Add(new netDxf.Entities.Attribute(Decode(attributeRecord.Get(2) ?? string.Empty))
                {
                    Value = Decode(attributeRecord.Get(1)),
                    Position = Ocs.ToWcs(attributeRecord.Point(10), attributeRecord.Normal),
                    Height = attributeRecord.Double(40, 1) > 0 ? attributeRecord.Double(40, 1) : 1,
                    Rotation = attributeRecord.Double(50),
                    Flags = (short)attributeRecord.Int(70),
                    Layer = this.GetLayer(attributeRecord.Get(8)),
                    Color = ReadColor(attributeRecord)
                });
            }
            if ((hasAttributes || record.Int(66) == 1) && this.PeekType() == "SEQEND")
            {
                this.NextRecord();
            }
            return insert;
        }

        private DimensionStyle GetDimensionStyle(string name)
        {
            return (string.IsNullOrEmpty(name) ? null : this.doc.DimensionStyles[Decode(name)]) ?? this.doc.DimensionStyles[DimensionStyle.DefaultName];
        }

        private static Vector2 Point2(Record record, int code)
        {
            return new Vector2(record.Double(code), record.Double(code + 10));
        }

        /// <summary>
        /// A dimension from its defining points (rotated, aligned, angular 3 point, radius and
        /// ordinate kinds; the others are skipped).
        /// </summary>
        private EntityObject ReadDimension(Record record)
        {
            Dimension dimension;
            int flags = record.Int(70);
            Vector2 definition = Point2(record, 10);
            switch (flags & 7)
            {
                case 0:
                {
                    Vector2 p1 = Point2(record, 13);
                    Vector2 p2 = Point2(record, 14);
                    double rotation = record.Double(50);
                    double angle = rotation * Math.PI / 180.0;
                    Vector2 n = new Vector2(-Math.Sin(angle), Math.Cos(angle));
                    double offset = Vector2.Dot(Vector2.Subtract(definition, (p1 + p2) * 0.5), n);
                    dimension = new LinearDimension(p1, p2, offset, rotation);
                    break;
                }
                case 1:
                {
                    Vector2 p1 = Point2(record, 13);
                    Vector2 p2 = Point2(record, 14);
                    Vector2 n = Vector2.Subtract(p2, p1).Normalized().Perpendicular();
                    dimension = new AlignedDimension(p1, p2, Vector2.Dot(Vector2.Subtract(definition, p2), n));
                    break;
                }
                case 4:
                    dimension = new RadialDimension(definition, Point2(record, 15));
                    break;
                case 5:
                {
                    Vector2 center = Point2(record, 15);
                    dimension = new Angular3PointDimension(center, Point2(record, 13), Point2(record, 14), Vector2.Subtract(definition, center).Length);
                    break;
                }
                case 6:
                {
                    Vector2 feature = Point2(record, 13);
                    Vector2 leaderEnd = Point2(record, 14);
                    bool xAxis = (flags & 64) != 0;
                    double length = xAxis ? leaderEnd.Y - feature.Y : leaderEnd.X - feature.X;
                    dimension = new OrdinateDimension(definition, feature, length, xAxis ? OrdinateDimensionAxis.X : OrdinateDimensionAxis.Y);
                    break;
                }
                // Diameter, two line angular and the other kinds give null here, unlike netDxf,
                // which also reads diametric and two line angular dimensions.
                default:
                    return null;
            }
            dimension.Style = this.GetDimensionStyle(record.Get(3));
            return dimension;
        }

        private EntityObject ReadLeader(Record record)
        {
            var vertexes = new List<Vector2>();
            double x = 0;
            foreach (DxfPair pair in record.Pairs)
            {
                if (pair.Code == 10)
                {
                    x = ParseDouble(pair.Value, 0);
                }
                else if (pair.Code == 20)
                {
                    vertexes.Add(new Vector2(x, ParseDouble(pair.Value, 0)));
                }
            }
            if (vertexes.Count < 2)
            {
                return null;
            }
            var leader = new Leader(null, vertexes)
            {
                PathType = record.Int(72) == 1 ? LeaderPathType.Spline : LeaderPathType.StraightLineSegements,
                Style = this.GetDimensionStyle(record.Get(3)),
                Normal = record.Normal
            };
            string annotation = record.Get(340);
            if (!string.IsNullOrEmpty(annotation))
            {
                this.leaderAnnotations.Add(new KeyValuePair<Leader, string>(leader, annotation));
            }
            return leader;
        }

        #endregion
    }
}
