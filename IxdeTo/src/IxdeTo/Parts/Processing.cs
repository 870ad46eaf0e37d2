/*
 * Defines a named processing style with change notification: color, line width, semantic, geometry
 * text, font and JSON-serializable attributes. ProcessingApplication binds a geometry to such a
 * style by id only, and looks the processing up through ProcessingManager on every property read.
 * When the id is unknown it falls back to black, width 1 and ProcessingSemantic.None. Write stores
 * a snapshot of the processing beside the geometry. Read uses that snapshot to register the
 * processing in ProcessingManager only when no processing with the stored id exists yet.
 */
using Eto.Forms;
using Eto.IO;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using SimpleJSON;
using System;
using System.Collections.Generic;

using Eto.Drawing;
using System.ComponentModel;
using Color = System.Drawing.Color;
using Font = Eto.Drawing.Font;

namespace IxdeTo.Parts
{
    /// <summary>
    /// Each setter raises PropertyChanged only when the value actually changes, except TextFont,
    /// which raises it on every assignment.
    /// </summary>
    public class Processing : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public static readonly float DefaultFontSize = 6f;

        [Browsable(false)]
        public Guid Id { get; }

        private Color m_color = Color.Black;
        public Color Color
        {
            get { return m_color; }
            set { if (m_color != value) { m_color = value; PropertyChanged?.Invoke(this, new(nameof(Color))); } }
        }

        private float m_lineWidth = 1.0f;
        public float LineWidth
        {
            get { return m_lineWidth; }
            set { if (m_lineWidth != value) { m_lineWidth = value; PropertyChanged?.Invoke(this, new(nameof(LineWidth))); } }
        }

        //                          Attributes

        public Dictionary<string, IJSONSerializable> Attributes = new();

        // ---------------------  m_semantic  ------------------------

        private ProcessingSemantic m_semantic;
        [Browsable(false)]
        public ProcessingSemantic Semantic
        {
            get { return m_semantic; }
            set { if (m_semantic != value) { m_semantic = value; PropertyChanged?.Invoke(this, new(nameof(Semantic))); } }
        }


        private string m_name;
        public string Name
        {
            get { return m_name; }
            set { if(m_name != value) { m_name = value; PropertyChanged?.Invoke(this, new(nameof(Name))); } }
        }

        private string m_geometryText = "";
        public string GeometryText
        {
            get { return m_geometryText; }
            set { if (m_geometryText != value) { m_geometryText = value; PropertyChanged?.Invoke(this, new(nameof(GeometryText))); } }
        }

        private Font m_textFont;
        public Font TextFont
        {
            get
            { 
                // Created on first read as Arial at the current m_fontSize. Later FontSize changes
                // do not rebuild it, so the two can drift apart.
                if(m_textFont == null)
                {
                    m_textFont = new Font("Arial", m_fontSize); 
                }
                return m_textFont; 
            }
            set { m_textFont = value; PropertyChanged?.Invoke(this, new(nameof(TextFont))); }
        }

        private float m_fontSize = DefaultFontSize;
        public float FontSize
        {
            get { return m_fontSize; }
            set
            { if (m_fontSize != value)
                {
                    m_fontSize = value;
                    PropertyChanged?.Invoke(this, new(nameof(FontSize)));
                }
            }
        }

        /// <summary>
        /// Assigning through the setters also raises PropertyChanged, but no handler can be
        /// attached yet. A fresh Guid is made when no id is given.
        /// </summary>
        public Processing(string name, Color color, Guid? id = null)
        {
            Name = name;
            Color = color;

            if(id.HasValue)
            {
                Id = id.Value;
            }
            else
            {
                Id = Guid.NewGuid();
            }
        }
    }

    public class ProcessingApplication
    {
        public Guid Id { get; private set; }
        public Guid ProcessingId { get; private set; }
        /// <summary>
        /// Resolved on each access, so DrawColor, LineWidth and Semantic each query
        /// ProcessingManager twice.
        /// </summary>
        public Processing Processing
        {
            get { return ProcessingManager.GetProcessing(ProcessingId); }
        }

        public Color DrawColor
        {
            get
            {
                if(Processing == null)
                    return Color.Black;
                return Processing.Color;
            }
        }

        public float LineWidth
        {
            get
            {
                if (Processing == null)
                    return 1;
                return Processing.LineWidth;
            }
        }

        public ProcessingSemantic Semantic
        {
            get
            {
                if (Processing == null)
                    return ProcessingSemantic.None;
                return Processing.Semantic;
            }
        }

        public GeometryBase Geometry { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// A null processing leaves ProcessingId as Guid.Empty, so every derived property returns
        /// its fallback unless a processing is registered under that id.
        /// </summary>
        public ProcessingApplication(Processing proc, GeometryBase geo)
        {
            if(proc == null)
            {
                ProcessingId = Guid.Empty;
            }
            else
            {
                ProcessingId = proc.Id;
            }
            
            Geometry = geo;
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// The field order must match Read exactly: id, name, color, width, semantic, attribute
        /// count with key, type name and JSON per attribute, notes and geometry. LineWidth is
        /// widened to a double here.
        /// </summary>
        public void Write(IOutputArchive archive)
        {
            var proc = Processing;
            archive.WriteGuid(ProcessingId);
            archive.WriteString(proc == null ? "" : proc.Name);
            archive.WriteColor(DrawColor);
            archive.WriteDouble(LineWidth);
            archive.WriteInt((int)Semantic);
            // Write Attributes
            var attributes = proc == null ? new Dictionary<string, IJSONSerializable>() : proc.Attributes;
            archive.WriteInt(attributes.Count);
            foreach (var attr in attributes)
            {
                archive.WriteString(attr.Key);
                archive.WriteString(attr.Value.GetType().FullName);
                archive.WriteString(attr.Value.ToJson().ToString());
            }
            archive.WriteString(Notes == null ? "" : Notes);
            archive.WriteGeometryBase(Geometry);
        }

        public void Read(IInputArchive archive)
        {
            var id = archive.ReadGuid();
            // The lookup comes first so that a processing already in the manager wins; the
            // archived name, color, width, semantic and attributes are then read and discarded.
            var proc = ProcessingManager.GetProcessing(id);
            var name = archive.ReadString();
            var color = archive.ReadColor();
            var lw = archive.ReadDouble();
            var semantic = (ProcessingSemantic)archive.ReadInt();
            int attrCount = archive.ReadInt();
            Dictionary<string, IJSONSerializable> attrs = new();
            for (int i = 0; i < attrCount; ++i)
            {
                var attrName = archive.ReadString();
                // Type.GetType with a full name but no assembly name resolves only types in the
                // calling assembly or the core library. Unresolved or abstract types are skipped,
                // but their strings have already been read, so the stream stays aligned.
                var attrType = Type.GetType(archive.ReadString());
                var attrJson = archive.ReadString();
                if(attrType != null && !attrType.IsAbstract && typeof(IJSONSerializable).IsAssignableFrom(attrType))
                {
                    // Activator.CreateInstance needs a public parameterless constructor, and
                    // throws MissingMethodException without one.
                    var attrObj = (IJSONSerializable)Activator.CreateInstance(attrType);
                    var attrValue = SimpleJSON.JSONNode.Parse(attrJson);
                    // The as cast yields null when the stored JSON is not an object, and FromJson
                    // then receives null.
                    attrObj.FromJson(attrValue as JSONObject);
                    // A repeated attribute name throws ArgumentException from Dictionary.Add.
                    attrs.Add(attrName, attrObj);
                }
            }
            if(proc == null)
            {
                // The processing is registered under the archived id, so later applications
                // reading the same id find it instead of recreating it. GeometryText and font are
                // not archived and keep their defaults.
                proc = ProcessingManager.CreateProcessing(name, id, color, semantic);
                proc.LineWidth = (float)lw;
                proc.Attributes = attrs;
            }
            ProcessingId = id;
            Notes = archive.ReadString();
            Geometry = archive.ReadGeometryBase();
        }
    }
}
