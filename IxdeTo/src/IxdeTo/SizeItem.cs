/*
 * Holds one size's name, code, upper and sole dimensions, optional increment overrides and a
 * display color. It converts this data to and from a binary archive and a JSON object. Increments
 * left at Point2d.Unset fall back to the active document's grade table. Colors are taken from a
 * static CAD color index that all instances share, and the index advances each time a color is
 * assigned. Read needs the archive version because older archives lack trailing fields that Write
 * always emits.
 */
using System;
using System.Linq;
using System.Drawing;
using SimpleJSON;
using Rhino.Geometry;
using IxdeTo.Grade;

namespace IxdeTo
{
    /// <summary>
    /// Represents a size item with name, size information and color.
    /// </summary>
    public class SizeItem
    {
        /// <summary>
        /// Starts as an empty string rather than null, so ToString on a deserialization instance is
        /// safe to call before Read or FromJson.
        /// </summary>
        private string m_name = "";
        private Point2d m_upperSize;
        private Point2d m_soleSize;
        public string Code { get; set; } = string.Empty;
        /// <summary>
        /// Unset means no override is present. FromJson writes X and Y into these fields directly,
        /// without going through the setters.
        /// </summary>
        private Point2d m_uppInc = Point2d.Unset;
        private Point2d m_soleInc = Point2d.Unset;
        /// <summary>
        /// Key names used by ToJson and FromJson. Renaming any of them stops previously saved JSON
        /// from reading back.
        /// </summary>
        private const string NameKey = "size_name";
        private const string UpperSizeKey = "upper_size";
        private const string SoleSizeKey = "sole_size";
        private const string ColorKey = "color";
        private const string CodeKey = "sizecode";
        private const string UpperIncrementKey = "upper_increment";
        private const string SoleIncrementKey = "sole_increment";
        /// <summary>
        /// Gets the name of the size.
        /// </summary>
        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// Gets the upper size coordinates.
        /// </summary>
        internal Point2d UpperSize
        {
            get { return m_upperSize; }
        }

        /// <summary>
        /// Gets the upper length (X dimension).
        /// </summary>
        public double UpperLength
        {
            get { return m_upperSize.X; }
            // The setter writes straight into the stored point's X. This works because m_upperSize
            // is a field, not a copy returned by a property.
            set { m_upperSize.X = value; }
        }

        /// <summary>
        /// Gets the upper width (Y dimension).
        /// </summary>
        public double UpperWidth
        {
            get { return m_upperSize.Y; }
            set { m_upperSize.Y = value; }
        }

        /// <summary>
        /// Gets the sole size coordinates.
        /// </summary>
        internal Point2d SoleSize
        {
            get { return m_soleSize; }
        }

        /// <summary>
        /// Gets the sole length (X dimension).
        /// </summary>
        public double SoleLength
        {
            get { return m_soleSize.X; }
            set { m_soleSize.X = value; }
        }

        /// <summary>
        /// Gets the sole width (Y dimension).
        /// </summary>
        public double SoleWidth
        {
            get { return m_soleSize.Y; }
            set { m_soleSize.Y = value; }
        }

        /// <summary>
        /// Gets the color associated with this size.
        /// </summary>
        public Color Color { get; private set; }

        /// <summary>
        /// Gets the UI upperIncrement.
        /// </summary>
        public Point2d UpperIncrement
        {
            get
            {
                // While no override is set, every read queries the grade table of whichever Rhino
                // document is currently active.
                if (m_uppInc == Point2d.Unset)
                {
                    //calle default from GradeProccesor
                    return GradeProcessor.FromDoc(Rhino.RhinoDoc.ActiveDoc).Table.UpperIncrease;
                }
                return m_uppInc;
            }
            set { m_uppInc = value; }
        }

        /// <summary>
        /// Gets the UI soleIncrement.
        /// </summary>
        public Point2d SoleIncrement
        {
            get
            {
                if (m_soleInc == Point2d.Unset)
                {
                    return GradeProcessor.FromDoc(Rhino.RhinoDoc.ActiveDoc).Table.SoleIncrease;
                }
                return m_soleInc;
            }
            set { m_soleInc = value; }
        }

        /// <summary>
        /// Returns the name of the size as the string representation.
        /// </summary>
        public override string ToString()
        {
            return m_name;
        }

        /// <summary>
        /// Color pick is done using netDxf.AciColor object.
        /// </summary>
        /// <param name="name">The name of the size</param>
        /// <param name="upperSize">The upper size coordinates</param>
        /// <param name="soleSize">The sole size coordinates</param>
        /// <param name="upperInc">The UI upperIncrement</param>
        /// <param name="soleInc">The UI soleIncrement</param>
        public SizeItem(string name, Point2d upperSize, Point2d soleSize, Point2d upperInc, Point2d soleInc)
        {
            m_name = name;
            m_upperSize = upperSize;
            m_soleSize = soleSize;
            // Values go through the setters, so passing Point2d.Unset keeps the table fallback.
            UpperIncrement = upperInc;
            SoleIncrement = soleInc;
            // Each new size takes the current shared index and then moves it on.
            Color = netDxf.AciColor.FromCadIndex(s_nextColor).ToColor();
            // The index steps by 30 and wraps within 1 to 250, e.g. 240 becomes 20.
            s_nextColor = (short)((s_nextColor + 29) % 250 + 1);
        }

        /// <summary>
        /// Seeds the shared index with a random multiple of 10 from 10 to 230, since Next(1, 24)
        /// yields 1 to 23. The value is shared by every instance.
        /// </summary>
        private static short s_nextColor = (short)(new Random().Next(1, 24) * 10);

        // used for deserialize
        internal SizeItem()
        {
        }


        /// <summary>
        /// Applies the fixed sample-size row color without advancing the shared index.
        /// </summary>
        public void SetSampleSizeColor()
        {
            Color = NodeSettings.SampleSizeRowColor;
        }

        /// <summary>
        /// Takes the next color in the same way the constructor does. For example, index 250 gives
        /// color 250 and then moves the index to 30.
        /// </summary>
        public void ResetSizeColor()
        {
            Color = netDxf.AciColor.FromCadIndex(s_nextColor).ToColor();
            s_nextColor = (short)((s_nextColor + 29) % 250 + 1);
        }

        // reads
        internal void Read(IInputArchive archive, int version)
        {
            // The read order must mirror Write: name, upper size, sole size, color, code, then the
            // version-gated double and the two increments.
            m_name = archive.ReadString();
            var upper = archive.ReadVector2d();
            // Sizes are stored as vectors and turned back into points when read.
            m_upperSize = new Point2d(upper);
            var sole = archive.ReadVector2d();
            m_soleSize = new Point2d(sole);
            Color = archive.ReadColor();
            Code = archive.ReadString();
            if (version >= (int)Persistency.Version2018R1)
            {
                // The value is read only to keep the archive position aligned and is then
                // discarded.
                archive.ReadDouble(); // extraU
            }
            // Older archives carry no increments, so a fresh instance keeps Unset and falls back
            // to the grade table.
            if(version >= (int)Persistency.Version2018R2)
            {
                UpperIncrement = archive.ReadPoint2d();
                SoleIncrement = archive.ReadPoint2d();
            }
        }

        /// <summary>
        /// Always writes the newest layout, so its output must be read back with a version of at
        /// least Version2018R2.
        /// </summary>
        internal void Write(IOutputArchive archive)
        {
            archive.WriteString(m_name);
            archive.WriteVector2d(new Vector2d(m_upperSize.X, m_upperSize.Y));
            archive.WriteVector2d(new Vector2d(m_soleSize.X, m_soleSize.Y));
            archive.WriteColor(Color);
            archive.WriteString(Code);
            // Placeholder for the double that Read skips.
            archive.WriteDouble(0.0);
            // Because the increments are written through their getters, an unset override is saved
            // as the table's current value and reloads as an explicit override.
            archive.WritePoint2d(UpperIncrement);
            archive.WritePoint2d(SoleIncrement);
        }

        /// <summary>
        /// Every 2D value becomes a two-element [X, Y] array.
        /// </summary>
        internal JSONObject ToJson()
        {
            JSONObject jObj = new JSONObject();
            jObj.Add(NameKey, m_name);
            JSONArray upperArray = new JSONArray();
            upperArray.Add(m_upperSize.X);
            upperArray.Add(m_upperSize.Y);
            jObj.Add(UpperSizeKey, upperArray);
            JSONArray soleArray = new JSONArray();
            soleArray.Add(m_soleSize.X);
            soleArray.Add(m_soleSize.Y);
            jObj.Add(SoleSizeKey, soleArray);
            var c = Persistency.ToJson(Color);
            jObj.Add(ColorKey, c);
            jObj.Add(CodeKey, Code);
            JSONArray upperInc = new JSONArray();
            upperInc.Add(UpperIncrement.X);
            upperInc.Add(UpperIncrement.Y);
            jObj.Add(UpperIncrementKey, upperInc);
            JSONArray soleInc = new JSONArray();
            soleInc.Add(SoleIncrement.X);
            soleInc.Add(SoleIncrement.Y);
            jObj.Add(SoleIncrementKey, soleInc);
            return jObj;
        }

        /// <summary>
        /// Returns false as soon as a size or increment entry is not an array. Fields assigned
        /// before that point keep their new values, and the name is always taken first.
        /// </summary>
        internal bool FromJson(JSONObject jsonObj)
        {
            m_name = (string)jsonObj[NameKey];
            var jArray = jsonObj[UpperSizeKey];
            if (!jArray.IsArray)
                return false;
            // Only indices 0 and 1 are read, so any extra array entries are ignored.
            m_upperSize.X = jArray[0];
            m_upperSize.Y = jArray[1];

            jArray = jsonObj[SoleSizeKey];
            if (!jArray.IsArray)
                return false;
            m_soleSize.X = jArray[0];
            m_soleSize.Y = jArray[1];

            Color = Persistency.FromJson(Color, jsonObj[ColorKey]);
            // The code is optional: when the key is absent, the existing code is kept.
            if (jsonObj.HasKey(CodeKey))
            {
                Code = jsonObj[CodeKey];
            }
            // Unlike the code, the increments are required, and a non-array entry fails the read.
            var uppInc = jsonObj[UpperIncrementKey];
            if(!uppInc.IsArray)
                return false;
            // Once both coordinates are written the field is no longer Unset, so a successful read
            // stops the fallback to the grade table.
            m_uppInc.X = uppInc[0];
            m_uppInc.Y = uppInc[1];

            var soleInc = jsonObj[SoleIncrementKey];
            if (!soleInc.IsArray)
                return false;
            m_soleInc.X = soleInc[0];
            m_soleInc.Y = soleInc[1];

            return true;
        }

        /// <summary>
        /// Changes only the name; the code, sizes, increments and color stay as they are.
        /// </summary>
        internal void Rename(string nuname)
        {
            m_name = nuname;
        }
    }
}
