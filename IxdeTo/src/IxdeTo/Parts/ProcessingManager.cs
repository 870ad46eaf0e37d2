/*
 * Keeps the process-wide registry of processings keyed by id. The static constructor loads it from
 * processings.json in the user data folder on first use of the class, and it is saved only when
 * WriteToFile is called. Callers create, look up and update entries through the static methods,
 * and AcquireDefault registers the default processing on demand under its fixed id. In the JSON
 * file, each processing is an object, and its attributes are stored as name, .NET type name and
 * value, so ReadFromFile can recreate each one through its parameterless constructor.
 */
using SimpleJSON;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Color = System.Drawing.Color;
using Font = Eto.Drawing.Font;

namespace IxdeTo.Parts
{
    public static class ProcessingManager
    {
        public static readonly Guid DefaultProcessingId = new Guid("40fcf4d4-9382-4fd2-925b-da92f7fc61ba");
        static readonly string DefaultProcessingName = I18n.Tr("DEFAULT");

        static Dictionary<Guid, Processing> s_processings = new Dictionary<Guid, Processing>();
        public static Dictionary<Guid, Processing> Processings { get { return s_processings; } }

        /// <summary>
        /// A missing, unreadable or malformed file leaves the registry empty, with no error raised
        /// from here.
        /// </summary>
        static ProcessingManager()
        {
            ReadFromFile();
        }

        /// <summary>
        /// The first call registers a black default with semantic Processing. Later calls, and any
        /// default already loaded from file with the same id, return the existing object with its
        /// stored values.
        /// </summary>
        public static Processing AcquireDefault()
        {
            Processing processing = GetProcessing(DefaultProcessingId);
            // AcquireDefault est appelée à plusieurs endroits
            // il faut donc faire une vérification
            if (processing == null)
            {
                processing = new Processing(DefaultProcessingName, Color.Black, DefaultProcessingId);
                processing.Semantic = ProcessingSemantic.Processing;
                Processings.Add(DefaultProcessingId, processing);
            }
            return processing;
        }

        public static Processing CreateProcessing(string name, Color color, ProcessingSemantic semantic)
        {
            Processing processing = new Processing(name, color, null);
            processing.Semantic = semantic;
            Processings.Add(processing.Id, processing);
            return processing;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the id is already registered;
        /// ProcessingApplication.Read calls this only after its lookup by id fails.
        /// </summary>
        public static Processing CreateProcessing(string name, Guid id, Color color, ProcessingSemantic semantic)
        {
            Processing processing = new Processing(name, color, id);
            processing.Semantic = semantic;
            Processings.Add(processing.Id, processing);
            return processing;
        }

        /// <summary>
        /// Names are not kept unique, so with duplicates this returns the first match in dictionary
        /// enumeration order.
        /// </summary>
        public static Processing GetProcessingByName(string name)
        {
            foreach(var kv in Processings)
            {
                if(kv.Value.Name == name)
                    return kv.Value;
            }
            return null;
        }

        public static Processing GetProcessing(Guid id)
        {
            if (Processings.ContainsKey(id))
            {
                return Processings[id];
            }
            return null;
        }

        /// <summary>
        /// Changes are made in memory only and are not written to file. An unknown id returns false
        /// without creating anything.
        /// </summary>
        public static bool UpdateProcessing(Guid id, string name, Color color, float lineWidth)
        {
            if (Processings.ContainsKey(id))
            {
                var processing = Processings[id];
                processing.Name = name;
                processing.Color = color;
                processing.LineWidth = lineWidth;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Recomputed on every access from Utility.AcquireUserDataFolder.
        /// </summary>
        public static string ProcessingsFilePath
        {
            get
            {
                string userDataFolder = Utility.AcquireUserDataFolder();
                return Path.Combine(userDataFolder, "processings.json");
            }
        }

        // ---------------------  Json File RWrite  -----------------------------

        private const string m_idKey = "id";
        private const string m_nameKey = "name";
        private const string m_colorKey = "color";
        private const string m_lineWidthKey = "lineWidth";
        private const string m_semanticKey = "semantic";
        private const string m_textKey = "text";
        private const string m_fontKey = "font";
        private const string m_fontSizeKey = "font-size";

        //                          Attributes

        private const string m_attributesKey = "attributes";
        /// <summary>
        /// The nested attribute objects reuse the text "name", which does not clash with m_nameKey
        /// because they are separate JSON objects.
        /// </summary>
        private const string m_attrNameKey = "name";
        private const string m_attrValueKey = "value";
        private const string m_attrTypeKey = "type";

        /// <summary>
        /// Overwrites the file with every registered processing. Reading TextFont may create its
        /// default Arial font as a side effect, and the stored size comes from FontSize, not from
        /// the font object.
        /// </summary>
        public static void WriteToFile()
        {
            JSONArray procAry = new();
            foreach(Processing proc in s_processings.Values)
            {
                JSONObject obj = new JSONObject();

                obj[m_idKey] = proc.Id.ToString();
                obj[m_nameKey] = proc.Name;
                obj[m_colorKey] = Persistency.ToJson(proc.Color);
                obj[m_lineWidthKey] = new JSONNumber(proc.LineWidth);
                obj[m_semanticKey] = new JSONNumber((int)proc.Semantic);
                obj[m_textKey] = proc.GeometryText;
                obj[m_fontKey] = proc.TextFont.FamilyName;
                obj[m_fontSizeKey] = new JSONNumber(proc.FontSize);

                // ----------  For JSON Serializable  -------------------

                JSONArray jsSubAry = new JSONArray();
                foreach(var kv in proc.Attributes)
                {
                    JSONObject subobj = new JSONObject();
                    subobj[m_attrNameKey] = kv.Key;
                    subobj[m_attrTypeKey] = kv.Value.GetType().FullName;
                    subobj[m_attrValueKey] = kv.Value.ToJson();

                    jsSubAry.Add(subobj);
                }

                obj.Add(m_attributesKey, jsSubAry);

                // ---------------------------------------------------


                procAry.Add(obj);
            }

            var sb = new StringBuilder();
            procAry.WriteToStringBuilder(sb, 4, 2, JSONTextMode.Indent);

            // File.Create truncates an existing file, and I/O exceptions propagate to the caller.
            using (var file = File.Create(ProcessingsFilePath))
            {
                String content = sb.ToString();
                byte[] bytes = Encoding.UTF8.GetBytes(content);
                file.Write(bytes, 0, bytes.Length);
                file.Close();
            }
        }

        /// <summary>
        /// Returns false and leaves the registry untouched when the file is missing, unreadable,
        /// unparsable or not a JSON array. Otherwise it clears the registry and replaces it,
        /// dropping entries created earlier in the session.
        /// </summary>
        public static bool ReadFromFile()
        {
            // read file into content
            string content = "";
            if (!File.Exists(ProcessingsFilePath))
                return false;

            try
            {
                content = File.ReadAllText(ProcessingsFilePath);
            }
            catch (Exception ex)
            {
                return false;
            }

            JSONNode root;
            try
            {
                root = JSON.Parse(content);
            }
            catch (Exception)
            {
                return false;
            }

            if (root != null && root.IsArray)
            {
                JSONArray array = root.AsArray;

                s_processings.Clear();

                // process
                foreach (JSONNode jsreadproc in array.Values)
                {
                    string name = (string)jsreadproc[m_nameKey];
                    Color color = Persistency.FromJson(default(Color), jsreadproc[m_colorKey]);
                    // An id that is not a valid Guid string throws FormatException here, outside
                    // the try blocks, so it propagates to the caller.
                    Processing processing = new Processing(name, color, new Guid((string)jsreadproc[m_idKey]));
                    processing.LineWidth = jsreadproc[m_lineWidthKey].AsFloat;
                    processing.Semantic = (ProcessingSemantic)jsreadproc[m_semanticKey].AsInt;
                    // Missing text, font and font-size keys fall back to an empty string, Arial
                    // and DefaultFontSize, so files written before these keys existed still load.
                    processing.GeometryText = jsreadproc.HasKey(m_textKey) ? (string)jsreadproc[m_textKey] : "";
                    string fontFamily = jsreadproc.HasKey(m_fontKey) ? (string)jsreadproc[m_fontKey] : "Arial";
                    float fontSize = jsreadproc.HasKey(m_fontSizeKey) ? jsreadproc[m_fontSizeKey].AsFloat : Processing.DefaultFontSize;
                    // The font is built from the same size stored in FontSize, so both start out
                    // consistent after loading.
                    processing.TextFont = new Font(fontFamily, fontSize);
                    processing.FontSize = fontSize;

                    // ------------  For JSON Serializable  -------------

                    if(jsreadproc[m_attributesKey] is JSONArray subAry)
                    {
                        foreach (var kv in subAry)
                        {
                            JSONNode name2 = kv.Value["name"];

                            // Attributes are restored only when their type resolves to a concrete
                            // IJSONSerializable; all other attributes are silently dropped.
                            Type t = Type.GetType((string)kv.Value[m_attrTypeKey]);
                            if(t != null && !t.IsAbstract && typeof(IJSONSerializable).IsAssignableFrom(t))
                            {
                                var jsObject = Activator.CreateInstance(t) as IJSONSerializable;
                                if(jsObject != null)
                                {
                                    jsObject.FromJson(kv.Value[m_attrValueKey].AsObject);

                                    // A repeated attribute name within one processing throws
                                    // ArgumentException from Dictionary.Add.
                                    processing.Attributes.Add((string)name2, jsObject);
                                }
                            }
                        }
                    }

                    
                    // ---------------------------------------------------

                    s_processings.Add(processing.Id, processing);
                }
            }
            else
            {
                return false;
            }

            return true;
        }
    }
}
