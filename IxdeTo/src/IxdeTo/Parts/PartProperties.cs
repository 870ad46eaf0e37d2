using System;
using System.Collections.Generic;
using System.Linq;
using IxdeTo.Exchange;


namespace IxdeTo.Parts
{
    /// <summary>
    /// Holds part properties.
    /// </summary>
    public sealed class PartProperties : IEnumerable<String>
    {
        /// <summary>
        /// Keys are never null: every public entry point maps a null or empty name to the
        /// empty-string key, so one unnamed property can exist.
        /// </summary>
        private Dictionary<String, String> m_partProp = new Dictionary<String, String>();

        /// <summary>
        /// Create empty properties.
        /// </summary>
        internal PartProperties() { }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="source"></param>
        public PartProperties(PartProperties source)
        {
            // Copies through the indexer, not the raw dictionary, so a legacy default material
            // name in the source arrives here as the current default material name.
            foreach(String key in source)
                Add(key, source[key]);
        }

        /// <summary>
        /// Converts null strings to empty strings, if argument is null
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        private static String FilterNullString(String val)
        {
            // Both null and "" come back as "", so callers cannot tell a missing value from an
            // empty one.
            if (String.IsNullOrEmpty(val))
                return "";
            return val;
        }

        /// <summary>
        /// May have empty propertyValue.
        /// </summary>
        public bool Add(String propertyName, String propertyValue)
        {
            // Add never overwrites; a duplicate name leaves the stored value untouched and returns
            // false. Use Set to add or overwrite.
            if (m_partProp.ContainsKey(FilterNullString(propertyName)))
                return false;
            m_partProp.Add(FilterNullString(propertyName), FilterNullString(propertyValue));
            return true;
        }

        /// <summary>
        /// Retrns true if propName is present in the part
        /// </summary>
        public bool HasProperty(string propName)
        {
            return m_partProp.ContainsKey(FilterNullString(propName));
        }

        /// <summary>
        /// propertyName must not be empty.
        /// </summary>
        public bool Remove(String propertyName)
        {
            return m_partProp.Remove(FilterNullString(propertyName));
        }

        /// <summary>
        /// Return value can be empty.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public String GetValue(String propertyName)
        {
            // A missing property and a property with an empty value both read as "".
            if (m_partProp.ContainsKey(FilterNullString(propertyName)))
                return m_partProp[FilterNullString(propertyName)];
            return "";
        }

        /// <summary>
        /// Value may be empty string.
        /// </summary>
        /// <param name="propertyName">Must not be empty.</param>
        /// <param name="newPropertyValue"></param>
        /// <returns>Will return false if propertyName is not present in the part.</returns>
        public bool ChangeValue(String propertyName, String newPropertyValue)
        {
            // Only changes an existing property and never creates one; Set is the variant that
            // adds.
            if (!m_partProp.ContainsKey(FilterNullString(propertyName)))
                return false;

            m_partProp[FilterNullString(propertyName)] = FilterNullString(newPropertyValue);
            return true;
        }

        /// <summary>
        /// Add new property name/value key-value pair.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="newPropertyValue"></param>
        public void Set(String propertyName, String newPropertyValue)
        {
            // Adds the property when missing or overwrites it when present, so it never fails.
            m_partProp[FilterNullString(propertyName)] = FilterNullString(newPropertyValue);
        }

        /// <summary>
        /// Part property indexer.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public String this[String propertyName]
        {
            get {
                // Translates the legacy default material name on read only; the stored value keeps
                // the legacy name until it is written back.
                if (propertyName == PatternPart.MaterialPropName && (GetValue(propertyName) == Material.DefaultMaterialNameLegacy))
                    return Material.DefaultMaterial.Name;
                return GetValue(propertyName);
            }
            // Assigning to a name that is not present does nothing and gives no signal, because
            // ChangeValue's false result is dropped.
            set { ChangeValue(propertyName, value); }
        }

        /// <summary>
        /// Returns name of all stored properties.
        /// </summary>
        /// <returns></returns>
        public List<String> GetAllPropertiesName()
        {
            // Returns a copy of the keys, so callers can add, remove or rename properties while
            // looping over it, unlike the enumerator.
            return new List<String>(m_partProp.Keys);
        }


        /// <summary>
        /// Renames existing property.
        /// </summary>
        /// <param name="oldPropertyName">Name of existing property.</param>
        /// <param name="newPropertyName">New, unique name of property.</param>
        /// <returns>True if old property found and new, yet unused name. False otherwise.</returns>
        public bool RemameProperty(String oldPropertyName, String newPropertyName)
        {
            // Checking the new name first means renaming a property to its own name returns false.
            if (m_partProp.ContainsKey(FilterNullString(newPropertyName)))
                return false;
            if (m_partProp.ContainsKey(FilterNullString(oldPropertyName)))
            {
                // The value is added under the new name before the old entry is removed, so it is
                // never absent from both names.
                m_partProp.Add(FilterNullString(newPropertyName), m_partProp[FilterNullString(oldPropertyName)]);
                m_partProp.Remove(FilterNullString(oldPropertyName));
                return true;
            }
            return false;
        }
        /// <summary>
        /// Writes data to archive.
        /// </summary>
        /// <param name="archive"></param>
        public void Write(IOutputArchive archive)
        {
            // Format is a count followed by that many key/value string pairs, in dictionary order;
            // Read must consume exactly this layout.
            archive.WriteInt(m_partProp.Count);
            foreach(KeyValuePair<string, string> pair in m_partProp)
            {
                archive.WriteString(pair.Key);
                archive.WriteString(pair.Value);
            }
        }
        /// <summary>
        /// Reads data from archive.
        /// </summary>
        /// <param name="archive"></param>
        /// <param name="version"></param>
        public void Read(IInputArchive archive, int version)
        {
            // Existing entries are not cleared: read pairs are merged in, and a name read twice
            // keeps the last value.
            int count = archive.ReadInt();
            for(int i = 0; i < count; i++)
            {
                String key = archive.ReadString();
                String value = archive.ReadString();
                if (!m_partProp.ContainsKey(key))
                    m_partProp.Add(key, value);
                else
                    m_partProp[key] = value;
            }
        }

        public IEnumerator<string> GetEnumerator()
        {
            // Enumerates the live key collection; changing properties during a foreach over this
            // object throws InvalidOperationException.
            return m_partProp.Keys.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

    }
}
