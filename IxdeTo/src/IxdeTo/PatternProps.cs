/*
 * Stores a name-to-value property map in two places. One is an XML config file in the user folder,
 * with property elements carrying name and value attributes under one root. The other is the
 * document's string table, under one section. Write replaces the whole section and then raises
 * UpdateAnnotations, and Read returns the section's entries with trimmed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;

namespace IxdeTo
{
    public static class PatternProps
    {
        const string SectionName = "jpattern.properties";
        const string RootName = "pattern-props";
        const string PropName = "property";
        const string NameAttrib = "name";
        const string ValueAttrib = "value";

        public static event Action UpdateAnnotations;

        public static string PropConfigFilename
        {
            get 
            {
                return Utility.AcquireFileFromUserFolder("props.cfg", out _, out _);
            }
        }
     
        /// <summary>
        /// True when the document's string table has the properties section, even if it holds no
        /// entries.
        /// </summary>
        public static bool AreContained(RhinoDoc doc)
        {
            var sections = doc.Strings.GetSectionNames();

            if(sections == null)
            {
                return false;
            }

            foreach(var section in sections)
            {
                if (section == SectionName)
                {
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Collects every property element anywhere in the file. A missing value attribute becomes
        /// an empty string, and a repeated name makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<string, string> ParseConfig(string filePath)
        {
            var dict = new Dictionary<string, string>();

            using (var reader = System.Xml.XmlReader.Create(filePath))
            {
                while (reader.Read())
                {
                    if (!reader.IsStartElement())
                    {
                        continue;
                    }

                    if (reader.Name != PropName)
                    {
                        continue;
                    }

                    var key = reader[NameAttrib];
                    var value = reader[ValueAttrib];
                    value ??= "";
                    dict.Add(key, value);
                }
            }

            return dict;
        }
        
        /// <summary>
        /// Builds a fresh document with one root, skips entries with a null or empty key, and saves
        /// over filePath.
        /// </summary>
        public static void WriteConfig(string filePath, Dictionary<string, string> dict)
        {
            var doc = new System.Xml.XmlDocument();
            var root = doc.CreateElement(RootName);
            doc.AppendChild(root);

            foreach (var keyValue in dict)
            {
                if (string.IsNullOrEmpty(keyValue.Key))
                {
                    continue;
                }

                var node = doc.CreateElement(PropName);

                var name = doc.CreateAttribute(NameAttrib);
                var value = doc.CreateAttribute(ValueAttrib);
                name.Value = keyValue.Key;
                value.Value = keyValue.Value;
                node.Attributes.Append(name);
                node.Attributes.Append(value);
                root.AppendChild(node);
            }

            doc.Save(filePath);
        }

        /// <summary>
        /// Loads the defaults from props.cfg in the user folder.
        /// </summary>
        public static Dictionary<string, string> Initialize()
        {
            return ParseConfig(PropConfigFilename);
        }

        public static Dictionary<string, string> Read(RhinoDoc doc)
        {
            var names = doc.Strings.GetEntryNames(SectionName);
            var dict = new Dictionary<string, string>();
            foreach (var name in names)
            {
                var value = doc.Strings.GetValue(SectionName, name);
                // Trimming turns the two-space placeholder Write stores for empty values back into
                // an empty string, and it also strips surrounding spaces from every other value.
                dict.Add(name, value.Trim());
            }

            return dict;
        }

        static void Clear(RhinoDoc doc)
        {
            var names = doc.Strings.GetEntryNames(SectionName);
            foreach (var name in names)
            {
                doc.Strings.Delete(SectionName, name);
            }
        }

        public static void Write(RhinoDoc doc, Dictionary<string, string> properties)
        {
            // Clearing first drops names missing from the new map, so the section ends up holding
            // exactly the given properties.
            Clear(doc);
            foreach (var keyValue in properties)
            {
                var value = keyValue.Value;
                if (string.IsNullOrEmpty(value))
                {
                    // Empty or null values are stored as two spaces rather than as nothing.
                    value = "  ";
                }

                doc.Strings.SetString(SectionName, keyValue.Key, value);
            }
            // Subscribers are notified only after every entry has been written.
            UpdateAnnotations?.Invoke();
        }
    }
}
