/*
 * Stores the export presets for DxfConfig, DieConfig, PdfConfig, HPGLConfig, RhinoConfig and
 * SvgConfig in one XML file, cutexport.cfg, whose path comes from
 * Utility.AcquireFileFromUserFolder, and caches the parsed list in s_configs. Reads go through
 * AcquireConfigs, which parses the file once and then serves the cache until ReloadConfigs clears
 * it. ParseConfigs walks the XML and hands each known element to a per-type parser, while
 * SaveSingleConf sends each preset to the matching writer. Each save or removal writes a complete
 * file from the cache. The nested classes hold each kind's settings, their defaults and the
 * attribute names that the parser and the writer share.
 */
using netDxf;
using netDxf.Tables;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;

namespace IxdeTo.PostProcess
{
    /// <summary>
    /// All members are static, so the cached list in s_configs is shared by every caller in the
    /// process.
    /// </summary>
    public static class ExportConfManager
    {
        /// <summary>
        /// Cache of parsed presets, in file order; null means not loaded yet. GetConfigByName and
        /// GetConfigs hand out these same objects, and the save methods replace or change this
        /// list.
        /// </summary>
        private static List<ExportConfig> s_configs;

        /// <summary>
        /// Scans the cached list in order and returns the first preset that is a T and whose Name
        /// equals name exactly. The `is` test lets subclasses of T match, and string == compares
        /// ordinally and case-sensitively. Returns null when nothing matches.
        /// </summary>
        public static T GetConfigByName<T>(string name) where T : ExportConfig
        {
            foreach (ExportConfig config in AcquireConfigs())
            {
                if (config is T && config.Name == name) return config as T;
            }
            return null;
        }

        /// <summary>
        /// Collects every cached preset that is a T into a new list, but the elements are the
        /// cached objects themselves, so editing them edits the cache. When none exist, a default T
        /// is built, saved and returned alone, so callers never get an empty list.
        /// </summary>
        public static List<ExportConfig> GetConfigs<T>() where T: ExportConfig, new()
        {
            var result = new List<ExportConfig>();
            foreach (ExportConfig config in AcquireConfigs())
            {
                if(config is T)
                {
                    result.Add(config);
                }
            }
            // Only an empty result seeds a default. SaveConfiguration writes it to the standard
            // file path and appends it to the cache.
            if(result.Count == 0)
            {
                var config = new T();
                // Marking it as defined by the application makes RemoveConfiguration refuse to
                // delete this seeded preset.
                config.DefinedBy = ExportConfig.DefinitionType.Application;
                SaveConfiguration(config);

                result.Add(config);
            }
            return result;
        }

        /// <summary>
        /// Resolves the file path on every call, runs a merge when Utility reports one, and parses
        /// the file only while the cache is empty.
        /// </summary>
        private static List<ExportConfig> AcquireConfigs()
        {
            string result = Utility.AcquireFileFromUserFolder("cutexport.cfg", out bool hasMerged, out string oldDestinationFile);
            // The merge runs whenever hasMerged is set, even when the cache is already filled.
            // MergeConfigs ends in SaveConfigurations, which leaves s_configs holding the merged
            // list, so the parse step below is then skipped.
            if (hasMerged)
            {
                MergeConfigs(result, oldDestinationFile);
            }

            if (s_configs == null)
                s_configs = ParseConfigs(result);

            return s_configs;
        }

        /// <summary>
        /// Drops the cache so that the next read parses the file again. Preset objects handed out
        /// earlier are not part of the new list.
        /// </summary>
        public static List<ExportConfig> ReloadConfigs()
        {
            s_configs = null;
            return AcquireConfigs();
        }

        /// <summary>
        /// Returns the presets in file order and keeps duplicates. Each start element whose name
        /// equals one of the six XmlElementName constants becomes a preset. Any other element,
        /// including the cut-export-configs root, is passed over.
        /// </summary>
        private static List<ExportConfig> ParseConfigs(string filename)
        {
            var result = new List<ExportConfig>();
            // XmlReader.Create opens the path directly. A missing file or malformed XML throws out
            // of this method, and nothing in this class catches it.
            using (var reader = XmlReader.Create(filename))
            {
                while (reader.Read())
                {
                    // Each parser reads attributes while the reader sits on the start tag, then
                    // calls Read once to reach the name text, so this loop resumes after that text
                    // node.
                    if (reader.IsStartElement())
                    {
                        if(reader.Name == DxfConfig.XmlElementName)
                        {
                            result.Add(ParseDxfConfig(reader));
                        }
                        else if(reader.Name == DieConfig.XmlElementName)
                        {
                            result.Add(ParseDieConfig(reader));
                        }
                        else if(reader.Name == PdfConfig.XmlElementName)
                        {
                            result.Add(ParsePdfConfig(reader));
                        }
                        else if (reader.Name == HPGLConfig.XmlElementName)
                        {
                            result.Add(ParseHPGLConfig(reader));
                        }
                        else if (reader.Name == RhinoConfig.XmlElementName)
                        {
                            result.Add(ParseRhinoConfig(reader));
                        }
                        else if (reader.Name == SvgConfig.XmlElementName)
                        {
                            result.Add(ParseSvgConfig(reader));
                        }
                    }
                        
                }
            }

            return result;
        }

        /// <summary>
        /// Missing attributes are handled by two patterns. An unguarded bool.TryParse sets its
        /// field to false when the attribute is absent, so UseOnlyPolylines, whose default is true,
        /// becomes false. Fields wrapped in IsNullOrEmpty keep their class default when the
        /// attribute is absent, but a present, unparseable value still sets them to false.
        /// </summary>
        private static DxfConfig ParseDxfConfig(XmlReader reader)
        {
            var result = new DxfConfig();
            // Shared by the three color reads. A color field is replaced only when its attribute
            // parses as a short; otherwise the default color index 0 stays.
            short index = -1;

            string value = reader[DxfConfig.UsePolylineKey];
            bool.TryParse(value, out result.UseOnlyPolylines);

            value = reader[DxfConfig.MarkerLineKey];
            bool.TryParse(value, out result.MarkerAsLine);

            value = reader[DxfConfig.BaseColorKey];
            if (short.TryParse(value, out index))
            {
                // The attribute holds the index that WriteDxfConfig stored from AciColor.Index, so
                // the color round-trips by index.
                result.BaseColor = netDxf.AciColor.FromCadIndex(index);
            }

            value = reader[DxfConfig.StabColorKey];
            if (short.TryParse(value, out index))
            {
                result.StabColor = netDxf.AciColor.FromCadIndex(index);
            }

            value = reader[DxfConfig.MarkerColorKey];
            if (short.TryParse(value, out index))
            {
                result.MarkerColor = netDxf.AciColor.FromCadIndex(index);
            }

            value = reader[DxfConfig.UseLayersKey];
            bool.TryParse(value, out result.UseLayers);

            value = reader[DxfConfig.OneFilePerSizeKey];
            bool.TryParse(value, out result.OneSizePerFile);

            value = reader[DxfConfig.OneFilePerCategoryKey];
            bool.TryParse(value, out result.OneCategoryPerFile);

            value = reader[DxfConfig.ExportLinesKey];
            bool.TryParse(value, out result.ExportLines);

            // From here on every field is guarded, so an element lacking the attribute keeps the
            // class default shown in DxfConfig.
            value = reader[DxfConfig.AnnotatePropsKey];
            if(!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.AnnotateProps);
            }

            value = reader[DxfConfig.CenterTextOnMiddleKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.CenterTextOnMiddle);
            }

            value = reader[DxfConfig.UseEntityColorKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.UseEntityColors);
            }

            value = reader[DxfConfig.AamaKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.AAMA);
            }

            value = reader[DxfConfig.ExportMarkerKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.ExportMarker);
            }

            value = reader[DxfConfig.ExportGrainLineKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.ExportGrainLine);
            }

            value = reader[DxfConfig.AddUnderscoreKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.AddUnderscore);
            }

            value = reader[DxfConfig.OneColorPerSizeKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.OneColorPerSize);
            }

            value = reader[DxfConfig.FreeTextsAsLinesKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.FreeTextsAsLines);
            }

            value = reader[DxfConfig.WriteAttributesKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.WriteAttributes);
            }

            // author carries DefinedBy by enum member name, as the writers store it with ToString.
            // Enum.TryParse also accepts a numeric string. A present but unknown value sets
            // DefinedBy to the enum's zero value.
            value = reader["author"];
            if (!string.IsNullOrEmpty(value))
            {
                Enum.TryParse(value, out result.DefinedBy);
            }

            // Advances past the start tag. For <dxf-config ...>Name</dxf-config> this lands on the
            // text node holding the preset name. Blank or whitespace text leaves the name the
            // constructor set.
            if (reader.Read())
            {
                value = reader.Value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    result.Name = value;
                }
            }
            return result;
        }

        private static DieConfig ParseDieConfig(XmlReader reader)
        {
            var result = new DieConfig();

            string value = reader[DieConfig.Tool5RadiusKey];
            result.Tool5Radius = value.ToDouble(double.NaN);

            value = reader[DieConfig.Tool6RadiusKey];
            result.Tool6Radius = value.ToDouble(double.NaN);

            value = reader[DieConfig.Tool8RadiusKey];
            result.Tool8Radius = value.ToDouble(double.NaN);

            value = reader[DieConfig.OneFolderPerPartKey];
            bool.TryParse(value, out result.OneFolderPerPart);

            value = reader[DieConfig.OneFolderPerMaterialKey];
            bool.TryParse(value, out result.OneFolderPerMaterial);

            value = reader[DieConfig.OneFolderPerCategoryKey];
            bool.TryParse(value, out result.OneFolderPerCategory);

            // marker-as-cuts and export-marker are read only into locals. They matter solely when
            // marker-style is absent, and WriteDieConfig never writes them.
            value = reader[DieConfig.MarkerAsCutsKey];
            bool.TryParse(value, out bool markerAsCuts);

            // Unlike the other booleans, a missing or unparseable export-marker counts as true, so
            // such an element ends up with a style that shows markers.
            value = reader[DieConfig.ExportMarkersKey];
            if (!bool.TryParse(value, out bool exportMarkers))
                exportMarkers = true;

            value = reader[DieConfig.ExportBaseLineKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.ExportBaseLine);
            }

            value = reader[DieConfig.UseLegacyFullNameKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.UseLegacyFullName);
            }

            value = reader["author"];
            if (!string.IsNullOrEmpty(value))
            {
                Enum.TryParse(value, out result.DefinedBy);
            }

            // marker-style, written by name, wins when present. Otherwise the style is derived
            // from the locals. export-marker="False" gives NoMarkers whatever marker-as-cuts says.
            // An absent export-marker with marker-as-cuts="True" gives MarkersAsCuts. Both absent
            // give MarkersAsSigns. MarkersAsBoth is reachable only through marker-style.
            value = reader[DieConfig.MarkersStyleKey];
            if(!string.IsNullOrEmpty(value))
            {
                Enum.TryParse(value, out result.MarkersExportStyle);
            }
            else
            {
                if (!exportMarkers)
                    result.MarkersExportStyle = DieConfig.MarkerExportStyle.NoMarkers;
                else if (markerAsCuts)
                    result.MarkersExportStyle = DieConfig.MarkerExportStyle.MarkersAsCuts;
                else
                    result.MarkersExportStyle = DieConfig.MarkerExportStyle.MarkersAsSigns;
            }

            if (reader.Read())
            {
                value = reader.Value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    result.Name = value;
                }
            }

            return result;
        }

        private static PdfConfig ParsePdfConfig(XmlReader reader)
        {
            var result = new PdfConfig();

            // paging is stored as the integer value of PagingOptions. A missing or non-numeric
            // attribute leaves optionValue at 0, which is OnePage. The cast does not validate the
            // number, so a value outside 0 to 3 is kept as an unnamed PagingOptions value.
            string value = reader[PdfConfig.PagingKey];
            int optionValue = 0;
            int.TryParse(value, out optionValue);
            result.Paging = (PdfConfig.PagingOptions)optionValue;

            // These three reads are unguarded. A missing attribute sets PageMargin, TableFontSize
            // and PartNameSize to 0 rather than to their defaults of 10, 20 and 30.
            value = reader[PdfConfig.PageMarginKey];
            int.TryParse(value, out result.PageMargin);

            value = reader[PdfConfig.TableFontSizeKey];
            int.TryParse(value, out result.TableFontSize);

            value = reader[PdfConfig.PartNameSizeKey];
            int.TryParse(value, out result.PartNameSize);

            value = reader[PdfConfig.ScaleFactorKey];
            result.ScaleFactor = value.ToDouble(double.NaN);

            // The font is rebuilt on every load, replacing the Arial 15 default. The size is
            // parsed as a double and rounded to a whole number: page-font-size="12.4" gives 12,
            // and "14.5" gives 14 because Math.Round rounds halves to even.
            var fontName = reader[PdfConfig.PageFontNameKey];
            var fontSize = reader[PdfConfig.PageFontSizeKey];
            double size = 0;
            double.TryParse(fontSize, out size);
            result.PageFont = new Font(fontName, (float)Math.Round(size));

            value = reader[PdfConfig.UseEntityColorKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.UseEntityColors);
            }

            // This read is unguarded, so a missing line-width sets CutLineWidth to 0 instead of 1.
            // DrawLineWidth below behaves the same way.
            value = reader[PdfConfig.CutLineWidthKey];
            float.TryParse(value, out result.CutLineWidth);

            int localValue = 0;
            value = reader[PdfConfig.CutLineColorKey];
            // Colors are stored as the signed 32-bit value from Color.ToArgb. The default opaque
            // red is written as -65536, and FromArgb turns it back into the same alpha, red, green
            // and blue channels.
            if (int.TryParse(value, out localValue))
            {
                result.CutLineColor = Color.FromArgb(localValue);
            }

            value = reader[PdfConfig.DrawLineWidthKey];
            float.TryParse(value, out result.DrawLineWidth);

            value = reader[PdfConfig.FreeTextWidthKey];
            if(!string.IsNullOrEmpty(value))
            {
                float.TryParse(value, out result.FreeTextWidth);
            }

            localValue = 0;
            value = reader[PdfConfig.DrawLineColorKey];
            if (int.TryParse(value, out localValue))
            {
                result.DrawLineColor = Color.FromArgb(localValue);
            }

            value = reader["author"];
            if (!string.IsNullOrEmpty(value))
            {
                Enum.TryParse(value, out result.DefinedBy);
            }

            value = reader[PdfConfig.FreeTextsAsLinesKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.FreeTextsAsLines);
            }

            if (reader.Read())
            {
                value = reader.Value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    result.Name = value;
                }
            }
            return result;
        }

        /// <summary>
        /// Follows the same pattern as the other parsers. LineWidth is unguarded and falls to 0
        /// when missing. The three colors share localValue, and each is set only when its own
        /// attribute parses. The guarded booleans keep their defaults when absent.
        /// </summary>
        private static SvgConfig ParseSvgConfig(XmlReader reader)
        {
            var result = new SvgConfig();

            string value = reader[SvgConfig.LineWidthKey];
            float.TryParse(value, out result.LineWidth);

            // The attribute named by FreeTextsWidthKey holds FreeTextLineWidth as a float. It is
            // guarded, so the 0.1 default survives when the attribute is absent.
            value = reader[SvgConfig.FreeTextsWidthKey];
            if (!string.IsNullOrEmpty(value))
            {
                float.TryParse(value, out result.FreeTextLineWidth);
            }

            int localValue = 0;
            value = reader[SvgConfig.LineColorKey];
            if (int.TryParse(value, out localValue))
            {
                result.LineColor = Color.FromArgb(localValue);
            }

            value = reader[SvgConfig.MarkerColorKey];
            if (int.TryParse(value, out localValue))
            {
                result.MarkerColor = Color.FromArgb(localValue);
            }

            value = reader[SvgConfig.StabColorKey];
            if (int.TryParse(value, out localValue))
            {
                result.StabColor = Color.FromArgb(localValue);
            }

            value = reader[SvgConfig.ExportLinesKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.ExportLines);
            }

            value = reader[SvgConfig.ExportMarkersKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.ExportMarkers);
            }

            value = reader[SvgConfig.UseEntityColorKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.UseEntityColors);
            }

            value = reader[SvgConfig.FreeTextsAsLinesKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.FreeTextsAsLines);
            }

            value = reader["author"];
            if (!string.IsNullOrEmpty(value))
            {
                Enum.TryParse(value, out result.DefinedBy);
            }

            if (reader.Read())
            {
                value = reader.Value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    result.Name = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Follows the same pattern as ParseSvgConfig, with UseOneFilePerSize in place of the
        /// free-text settings. LineWidth again drops to 0 when its attribute is missing.
        /// </summary>
        private static HPGLConfig ParseHPGLConfig(XmlReader reader)
        {
            var result = new HPGLConfig();

            string value = reader[HPGLConfig.LineWidthKey];
            float.TryParse(value, out result.LineWidth);


            int localValue = 0;
            value = reader[HPGLConfig.LineColorKey];
            if (int.TryParse(value, out localValue))
            {
                result.LineColor = Color.FromArgb(localValue);
            }

            value = reader[HPGLConfig.MarkerColorKey];
            if (int.TryParse(value, out localValue))
            {
                result.MarkerColor = Color.FromArgb(localValue);
            }

            value = reader[HPGLConfig.StabColorKey];
            if (int.TryParse(value, out localValue))
            {
                result.StabColor = Color.FromArgb(localValue);
            }

            value = reader[HPGLConfig.ExportLinesKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.ExportLines);
            }

            value = reader[HPGLConfig.ExportMarkersKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.ExportMarkers);
            }

            value = reader[HPGLConfig.UseEntityColorKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.UseEntityColors);
            }

            value = reader[HPGLConfig.UseOneFilePerSizeKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.UseOneFilePerSize);
            }

            value = reader["author"];
            if (!string.IsNullOrEmpty(value))
            {
                Enum.TryParse(value, out result.DefinedBy);
            }

            if (reader.Read())
            {
                value = reader.Value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    result.Name = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Every field here is guarded, so any missing attribute keeps its class default; for
        /// example, ExportNotches stays true.
        /// </summary>
        private static RhinoConfig ParseRhinoConfig(XmlReader reader)
        {
            var result = new RhinoConfig();

            string value = reader[RhinoConfig.ExportGeneratingLinesKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.ExportGeneratingLines);
            }

            value = reader[RhinoConfig.DividePerPartsKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.DividePerParts);
            }

            value = reader[RhinoConfig.ExportNotchesKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.ExportNotches);
            }

            value = reader[RhinoConfig.ExportAllEntitiesKey];
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out result.ExportAllEntities);
            }

            value = reader["author"];
            if (!string.IsNullOrEmpty(value))
            {
                Enum.TryParse(value, out result.DefinedBy);
            }

            if (reader.Read())
            {
                value = reader.Value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    result.Name = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes a user preset and rewrites the file from the cache. Returns false without
        /// touching the file when no preset of type T has that name, or when the match is defined
        /// by the application, such as the one GetConfigs seeds. Otherwise the instance that
        /// GetConfigByName returned is taken out of the cache and every remaining preset is
        /// written.
        /// </summary>
        public static bool RemoveConfiguration<T>(string configName) where T : ExportConfig
        {
            var toRemove = GetConfigByName<T>(configName);
            if (toRemove == null || toRemove.DefinedBy == ExportConfig.DefinitionType.Application)
                return false;

            // Only the path is used; the merge outputs are discarded on this path.
            string result = Utility.AcquireFileFromUserFolder("cutexport.cfg", out bool _, out string __);

            if (s_configs == null)
                s_configs = AcquireConfigs();

            // When the instance is not found in the list, the method returns false before the
            // writer is created, so the file keeps its contents.
            if (!s_configs.Remove(toRemove))
                return false;

            var settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineOnAttributes = true;

            // XmlWriter.Create replaces the file's contents. The cache must already hold every
            // preset, because the file is not read again before it is overwritten.
            using (var writer = XmlWriter.Create(result, settings))
            {
                writer.WriteStartDocument();
                // ParseConfigs does not check this root name; it looks only at the child element
                // names.
                writer.WriteStartElement("cut-export-configs");
                foreach (var configuration in s_configs)
                {
                    SaveSingleConf(writer, configuration);
                }
                writer.WriteEndElement();
            }
            return true;
        }

        /// <summary>
        /// Writes to the standard cutexport.cfg path. The merge outputs from Utility are ignored.
        /// </summary>
        public static void SaveConfigurations(List<ExportConfig> newConfigs, bool overwrite = true)
        {
            string fileDescription = Utility.AcquireFileFromUserFolder("cutexport.cfg", out bool _, out string __);
            SaveConfigurations(fileDescription, newConfigs, overwrite);
        }

        /// <summary>
        /// Merges newConfigs into the cache and writes the result to nameFile. Each new preset, in
        /// the order given, is matched against the cache by Name and by exact runtime type; GetType
        /// equality means a subclass does not match, unlike in GetConfigByName. Cached presets that
        /// nothing matched follow in cache order, and the cache becomes the list exactly as
        /// written.
        /// </summary>
        public static void SaveConfigurations(string nameFile, List<ExportConfig> newConfigs, bool overwrite = true)
        {
            var settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineOnAttributes = true;

            // The cache is loaded before XmlWriter.Create below truncates the file. This matters
            // when nameFile is the same file the cache is read from.
            if (s_configs == null)
                s_configs = AcquireConfigs();

            using (var writer = XmlWriter.Create(nameFile, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("cut-export-configs");

                // savedConfigs mirrors the file order and becomes the cache. wrote records which
                // cached entries a new preset has already matched, so the tail loop skips them.
                List<ExportConfig> savedConfigs = new List<ExportConfig>();
                List<ExportConfig> wrote = new List<ExportConfig>();

                // Example: cache [A dxf, B pdf] and newConfigs [B' pdf, C svg]. With
                // overwrite=true the file holds B', C, then A; with overwrite=false it holds B, C,
                // A. The break means only the first matching cache entry is used.
                foreach (var newConfig in newConfigs)
                {
                    bool hasBeenFound = false;
                    for (int i = 0; i < s_configs.Count; i++)
                    {
                        var config = s_configs[i];
                        bool changedType = config.GetType() != newConfig.GetType();
                        if (config.Name == newConfig.Name && !changedType)
                        {
                            hasBeenFound = true;
                            if (overwrite)
                            {
                                savedConfigs.Add(newConfig);
                                SaveSingleConf(writer, newConfig);
                            }
                            else
                            {
                                savedConfigs.Add(config);
                                SaveSingleConf(writer, config);
                            }

                            // The cached entry, not newConfig, is recorded, because the tail loop
                            // below checks cached entries.
                            wrote.Add(config);
                            break;
                        }
                    }

                    // Duplicates in newConfigs are not collapsed. Two entries with the same name
                    // and type both match the same cached preset and both are written; with
                    // overwrite=false that cached preset is written twice.
                    if (!hasBeenFound)
                    {
                        savedConfigs.Add(newConfig);
                        SaveSingleConf(writer, newConfig);
                    }
                }

                // Leftover cached presets keep their relative order and come after all the new
                // ones.
                foreach (var config in s_configs)
                {
                    if (!wrote.Contains(config))
                    {
                        savedConfigs.Add(config);
                        SaveSingleConf(writer, config);
                    }
                }
                s_configs = savedConfigs;
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Single-preset form that writes to the standard cutexport.cfg path. The merge outputs
        /// from Utility are ignored.
        /// </summary>
        public static void SaveConfiguration(ExportConfig newConfig, bool overwrite = true)
        {
            string fileDescription = Utility.AcquireFileFromUserFolder("cutexport.cfg", out bool _, out string __);
            SaveConfiguration(fileDescription, newConfig, overwrite);
        }

        /// <summary>
        /// Unlike SaveConfigurations, this keeps the cache order: the cache is written front to
        /// back. The first entry matching newConfig by Name and exact runtime type is replaced in
        /// place when overwrite is true, or kept when it is false. The cache list is changed in
        /// place, so a list returned earlier by ReloadConfigs sees the change.
        /// </summary>
        public static void SaveConfiguration(string nameFile, ExportConfig newConfig, bool overwrite = true)
        {
            var settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineOnAttributes = true;

            if (s_configs == null)
                s_configs = AcquireConfigs();

            using (var writer = XmlWriter.Create(nameFile, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("cut-export-configs");
                // hasAlready limits replacement to the first match. Later entries with the same
                // name and type are written unchanged.
                bool hasAlready = false;
                for (int i = 0; i < s_configs.Count; i++)
                {
                    var config = s_configs[i];

                    bool changedType = config.GetType() != newConfig.GetType();
                    if (!hasAlready && config.Name == newConfig.Name && !changedType)
                    {
                        hasAlready = true;
                        if (overwrite)
                        {
                            // Remove followed by Insert at i puts newConfig at the same index, so
                            // the loop index stays valid and the file order matches the cache.
                            s_configs.Remove(config);
                            s_configs.Insert(i, newConfig);
                            SaveSingleConf(writer, newConfig);
                        }
                        else
                        {
                            SaveSingleConf(writer, config);
                        }
                    }
                    else
                    {
                        SaveSingleConf(writer, config);
                    }
                }

                // Example: with cache [A, B], a newConfig C with a new name makes both the file
                // and the cache [A, B, C]. A B' with B's name and type under overwrite=true gives
                // [A, B'].
                if (!hasAlready)
                {
                    s_configs.Add(newConfig);
                    SaveSingleConf(writer, newConfig);
                }

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Dispatches on runtime type in the order shown, so a subclass of DxfConfig is written as
        /// a dxf-config. A preset of any other type, such as NullConfig, writes nothing, so it is
        /// missing from the file after a save even though it stays in the cache.
        /// </summary>
        internal static void SaveSingleConf(XmlWriter writer, ExportConfig configuration)
        {
            if(configuration is DxfConfig)
            {
                WriteDxfConfig(writer, configuration as DxfConfig);
            }
            else if (configuration is DieConfig)
            {
                WriteDieConfig(writer, configuration as DieConfig);
            }
            else if (configuration is PdfConfig)
            {
                WritePdfConfig(writer, configuration as PdfConfig);
            }
            else if (configuration is HPGLConfig)
            {
                WriteHPGLConfig(writer, configuration as HPGLConfig);
            }
            else if (configuration is RhinoConfig)
            {
                WriteRhinoConfig(writer, configuration as RhinoConfig);
            }
            else if (configuration is SvgConfig)
            {
                WriteSvgConfig(writer, configuration as SvgConfig);
            }
        }

        /// <summary>
        /// Uses the same Key constants that ParseDxfConfig reads. Booleans go out as "True" or
        /// "False", which bool.TryParse accepts. DocVersion is not written, so it returns to
        /// AutoCad2000 on every load.
        /// </summary>
        private static void WriteDxfConfig(XmlWriter writer, DxfConfig configuration)
        {
            writer.WriteStartElement(DxfConfig.XmlElementName);
            writer.WriteAttributeString(DxfConfig.UsePolylineKey, configuration.UseOnlyPolylines.ToString());
            writer.WriteAttributeString(DxfConfig.MarkerLineKey, configuration.MarkerAsLine.ToString());
            writer.WriteAttributeString(DxfConfig.ExportMarkerKey, configuration.ExportMarker.ToString());
            // Colors are stored by their index and read back with AciColor.FromCadIndex.
            writer.WriteAttributeString(DxfConfig.BaseColorKey, configuration.BaseColor.Index.ToString());
            writer.WriteAttributeString(DxfConfig.StabColorKey, configuration.StabColor.Index.ToString());
            writer.WriteAttributeString(DxfConfig.MarkerColorKey, configuration.MarkerColor.Index.ToString());
            writer.WriteAttributeString(DxfConfig.UseLayersKey, configuration.UseLayers.ToString());
            writer.WriteAttributeString(DxfConfig.OneFilePerSizeKey, configuration.OneSizePerFile.ToString());
            writer.WriteAttributeString(DxfConfig.OneFilePerCategoryKey, configuration.OneCategoryPerFile.ToString());
            writer.WriteAttributeString(DxfConfig.ExportLinesKey, configuration.ExportLines.ToString());
            writer.WriteAttributeString(DxfConfig.AnnotatePropsKey, configuration.AnnotateProps.ToString());
            writer.WriteAttributeString(DxfConfig.CenterTextOnMiddleKey, configuration.CenterTextOnMiddle.ToString());
            writer.WriteAttributeString(DxfConfig.AamaKey, configuration.AAMA.ToString());
            writer.WriteAttributeString(DxfConfig.ExportGrainLineKey, configuration.ExportGrainLine.ToString());
            writer.WriteAttributeString(DxfConfig.OneColorPerSizeKey, configuration.OneColorPerSize.ToString());
            writer.WriteAttributeString(DxfConfig.AddUnderscoreKey, configuration.AddUnderscore.ToString());
            writer.WriteAttributeString(DxfConfig.UseEntityColorKey, configuration.UseEntityColors.ToString());
            writer.WriteAttributeString(DxfConfig.FreeTextsAsLinesKey, configuration.FreeTextsAsLines.ToString());
            writer.WriteAttributeString(DxfConfig.WriteAttributesKey, configuration.WriteAttributes.ToString());
            writer.WriteAttributeString("author", configuration.DefinedBy.ToString());

            // The name must come after all attributes, since writing text closes the start tag. It
            // becomes the element text that the parser's single Read reaches.
            writer.WriteValue(configuration.Name);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes only the combined marker-style attribute, by enum name. The export-marker and
        /// marker-as-cuts attributes are not written, so after one save ParseDieConfig always takes
        /// the marker-style branch.
        /// </summary>
        private static void WriteDieConfig(XmlWriter writer, DieConfig configuration)
        {
            writer.WriteStartElement(DieConfig.XmlElementName);
            writer.WriteAttributeString(DieConfig.Tool5RadiusKey, configuration.Tool5Radius.ToInvariantString());
            writer.WriteAttributeString(DieConfig.Tool6RadiusKey, configuration.Tool6Radius.ToInvariantString());
            writer.WriteAttributeString(DieConfig.Tool8RadiusKey, configuration.Tool8Radius.ToInvariantString());
            writer.WriteAttributeString(DieConfig.OneFolderPerPartKey, configuration.OneFolderPerPart.ToString());
            writer.WriteAttributeString(DieConfig.OneFolderPerMaterialKey, configuration.OneFolderPerMaterial.ToString());
            writer.WriteAttributeString(DieConfig.OneFolderPerCategoryKey, configuration.OneFolderPerCategory.ToString());
            writer.WriteAttributeString(DieConfig.MarkersStyleKey, configuration.MarkersExportStyle.ToString());
            writer.WriteAttributeString(DieConfig.ExportBaseLineKey, configuration.ExportBaseLine.ToString());
            writer.WriteAttributeString(DieConfig.UseLegacyFullNameKey, configuration.UseLegacyFullName.ToString());
            writer.WriteAttributeString("author", configuration.DefinedBy.ToString());

            writer.WriteValue(configuration.Name);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Paging goes out as its integer value, to match the int parse and cast on load. The
        /// widths and the font size use the current culture's ToString, matching the
        /// culture-dependent parses.
        /// </summary>
        private static void WritePdfConfig(XmlWriter writer, PdfConfig configuration)
        {
            writer.WriteStartElement(PdfConfig.XmlElementName);
            writer.WriteAttributeString(PdfConfig.PagingKey, ((int)configuration.Paging).ToString());
            writer.WriteAttributeString(PdfConfig.PageMarginKey, configuration.PageMargin.ToString());
            writer.WriteAttributeString(PdfConfig.TableFontSizeKey, configuration.TableFontSize.ToString());
            writer.WriteAttributeString(PdfConfig.PartNameSizeKey, configuration.PartNameSize.ToString());
            writer.WriteAttributeString(PdfConfig.ScaleFactorKey, configuration.ScaleFactor.ToInvariantString());
            writer.WriteAttributeString(PdfConfig.PageFontNameKey, configuration.PageFont.Name);
            // Font.Size is a float and may carry a fraction; ParsePdfConfig rounds it to a whole
            // number on the way back.
            writer.WriteAttributeString(PdfConfig.PageFontSizeKey, configuration.PageFont.Size.ToString());
            writer.WriteAttributeString(PdfConfig.UseEntityColorKey, configuration.UseEntityColors.ToString());
            writer.WriteAttributeString(PdfConfig.CutLineWidthKey, configuration.CutLineWidth.ToString());
            writer.WriteAttributeString(PdfConfig.CutLineColorKey, configuration.CutLineColor.ToArgb().ToString());
            writer.WriteAttributeString(PdfConfig.DrawLineWidthKey, configuration.DrawLineWidth.ToString());
            writer.WriteAttributeString(PdfConfig.DrawLineColorKey, configuration.DrawLineColor.ToArgb().ToString());
            writer.WriteAttributeString(PdfConfig.FreeTextsAsLinesKey, configuration.FreeTextsAsLines.ToString());
            writer.WriteAttributeString(PdfConfig.FreeTextWidthKey, configuration.FreeTextWidth.ToString());
            writer.WriteAttributeString("author", configuration.DefinedBy.ToString());

            writer.WriteValue(configuration.Name);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes each SvgConfig field that ParseSvgConfig reads, under the same keys, with the
        /// colors as ToArgb integers.
        /// </summary>
        private static void WriteSvgConfig(XmlWriter writer, SvgConfig configuration)
        {
            writer.WriteStartElement(SvgConfig.XmlElementName);
            writer.WriteAttributeString(SvgConfig.LineWidthKey, configuration.LineWidth.ToString());
            writer.WriteAttributeString(SvgConfig.LineColorKey, configuration.LineColor.ToArgb().ToString());
            writer.WriteAttributeString(SvgConfig.StabColorKey, configuration.StabColor.ToArgb().ToString());
            writer.WriteAttributeString(SvgConfig.MarkerColorKey, configuration.MarkerColor.ToArgb().ToString());
            writer.WriteAttributeString(SvgConfig.FreeTextsWidthKey, configuration.FreeTextLineWidth.ToString());
            writer.WriteAttributeString(SvgConfig.ExportLinesKey, configuration.ExportLines.ToString());
            writer.WriteAttributeString(SvgConfig.ExportMarkersKey, configuration.ExportMarkers.ToString());
            writer.WriteAttributeString(SvgConfig.UseEntityColorKey, configuration.UseEntityColors.ToString());
            writer.WriteAttributeString(SvgConfig.FreeTextsAsLinesKey, configuration.FreeTextsAsLines.ToString());
            writer.WriteAttributeString("author", configuration.DefinedBy.ToString());

            writer.WriteValue(configuration.Name);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Mirrors ParseHPGLConfig attribute for attribute, including UseOneFilePerSize.
        /// </summary>
        private static void WriteHPGLConfig(XmlWriter writer, HPGLConfig configuration)
        {
            writer.WriteStartElement(HPGLConfig.XmlElementName);
            writer.WriteAttributeString(HPGLConfig.LineWidthKey, configuration.LineWidth.ToString());
            writer.WriteAttributeString(HPGLConfig.LineColorKey, configuration.LineColor.ToArgb().ToString());
            writer.WriteAttributeString(HPGLConfig.MarkerColorKey, configuration.MarkerColor.ToArgb().ToString());
            writer.WriteAttributeString(HPGLConfig.StabColorKey, configuration.StabColor.ToArgb().ToString());
            writer.WriteAttributeString(HPGLConfig.ExportLinesKey, configuration.ExportLines.ToString());
            writer.WriteAttributeString(HPGLConfig.ExportMarkersKey, configuration.ExportMarkers.ToString());
            writer.WriteAttributeString(HPGLConfig.UseEntityColorKey, configuration.UseEntityColors.ToString());
            writer.WriteAttributeString(HPGLConfig.UseOneFilePerSizeKey, configuration.UseOneFilePerSize.ToString());
            writer.WriteAttributeString("author", configuration.DefinedBy.ToString());

            writer.WriteValue(configuration.Name);
            writer.WriteEndElement();
        }

        private static void WriteRhinoConfig(XmlWriter writer, RhinoConfig configuration)
        {
            writer.WriteStartElement(RhinoConfig.XmlElementName);
            // ExportGeneratingLines is stored under the export-lines name held by
            // ExportGeneratingLinesKey.
            writer.WriteAttributeString(RhinoConfig.ExportGeneratingLinesKey, configuration.ExportGeneratingLines.ToString());
            writer.WriteAttributeString(RhinoConfig.DividePerPartsKey, configuration.DividePerParts.ToString());
            writer.WriteAttributeString(RhinoConfig.ExportNotchesKey, configuration.ExportNotches.ToString());
            writer.WriteAttributeString(RhinoConfig.ExportAllEntitiesKey, configuration.ExportAllEntities.ToString());
            writer.WriteAttributeString("author", configuration.DefinedBy.ToString());

            writer.WriteValue(configuration.Name);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Merges the presets parsed from the second file into the first. The first file is then
        /// rewritten through SaveConfigurations with overwrite=true, so presets from the second
        /// file replace cached ones of the same name and type, and unmatched cached presets follow
        /// them. AcquireConfigs passes the user-folder path first and Utility's other path second.
        /// </summary>
        public static void MergeConfigs(string olderConfigFileName, string newerConfigFileName)
        {
            List<ExportConfig> configurations = ParseConfigs(newerConfigFileName);

            var gotBackup = olderConfigFileName + ".bak";
            // The backup goes to the same path plus .bak; passing true lets it replace an earlier
            // backup. File.Copy throws when the first file does not exist, and the save is then
            // not reached.
            File.Copy(olderConfigFileName, gotBackup, true);

            SaveConfigurations(olderConfigFileName, configurations);
        }

        /// <summary>
        /// DXF preset with its defaults. The const keys are the attribute names shared by
        /// ParseDxfConfig and WriteDxfConfig, so changing a key string makes existing files lose
        /// that setting on load.
        /// </summary>
        public class DxfConfig : ExportConfig
        {
            public netDxf.Header.DxfVersion DocVersion = DefaultVersion;
            /// <summary>
            /// All three colors start at index 0 until the file supplies others.
            /// </summary>
            public netDxf.AciColor BaseColor = AciColor.FromCadIndex(0);
            public netDxf.AciColor StabColor = AciColor.FromCadIndex(0);
            public netDxf.AciColor MarkerColor = AciColor.FromCadIndex(0);
            public bool OneSizePerFile = true;
            public bool OneCategoryPerFile = false;
            public bool UseLayers = true;
            public bool OneColorPerSize = false;
            public bool UseOnlyPolylines = true;
            public bool MarkerAsLine = false;
            public bool ExportLines = false;
            public bool AnnotateProps = false;
            public bool CenterTextOnMiddle = false;
            public bool UseEntityColors = false;
            public bool AAMA = false;
            public bool ExportMarker = true;
            public bool ExportGrainLine = false;
            public bool AddUnderscore = true;
            public bool FreeTextsAsLines = true;
            public bool WriteAttributes = false;

            public DxfConfig()
            {
                // Each preset type starts with ExportConfig.DefaultNewName, which its parser
                // replaces only when the element has non-blank text.
                Name = ExportConfig.DefaultNewName;
            }

            public override string GetConfigType()
            {
                return "DXF.dxf";
            }

            /// <summary>
            /// The cast checks at run time that ExportConfig.Clone produced a DxfConfig, while the
            /// declared return type stays ExportConfig; the other preset types follow the same
            /// pattern.
            /// </summary>
            public override ExportConfig Clone()
            {
                return (DxfConfig)base.Clone();
            }

            /// <summary>
            /// Being static, it is set before any instance exists, even though it sits below the
            /// DocVersion initializer that reads it.
            /// </summary>
            private static readonly netDxf.Header.DxfVersion DefaultVersion = netDxf.Header.DxfVersion.AutoCad2000;
            internal const string XmlElementName = "dxf-config";
            internal const string UsePolylineKey = "use-polyline";
            internal const string MarkerLineKey = "marker-line";
            internal const string ExportMarkerKey = "export-marker";
            internal const string UseLayersKey = "use-layers";
            internal const string OneColorPerSizeKey = "one-color-per-size";
            internal const string OneFilePerSizeKey = "one-file-per-size";
            internal const string OneFilePerCategoryKey = "one-file-per-category";
            internal const string ExportLinesKey = "export-lines";
            internal const string AnnotatePropsKey = "annotate-props";
            internal const string CenterTextOnMiddleKey = "center-text-on-middle";
            internal const string UseEntityColorKey = "use-entity-color";
            internal const string AamaKey = "export-aama";
            internal const string ExportGrainLineKey = "export-grain-line";
            internal const string AddUnderscoreKey = "add-underscore";
            internal const string FreeTextsAsLinesKey = "freetexts-as-lines";
            internal const string WriteAttributesKey = "write-attributes";
            internal const string BaseColorKey = "base-color";
            internal const string StabColorKey = "stab-color";
            internal const string MarkerColorKey = "marker-color";
        }

        /// <summary>
        /// Die preset holding the Tool5, Tool6 and Tool8 radii, the folder-splitting switches and
        /// the marker export style.
        /// </summary>
        public class DieConfig : ExportConfig
        {
            /// <summary>
            /// Stored by member name through ToString and Enum.TryParse, so renaming a member makes
            /// stored files fall back to the zero value, NoMarkers.
            /// </summary>
            public enum MarkerExportStyle
            {
                NoMarkers,
                MarkersAsCuts,
                MarkersAsSigns,
                MarkersAsBoth
            }
            public double Tool5Radius = 0.5;
            public double Tool6Radius = 1.0;
            public double Tool8Radius = 0.6;
            public bool OneFolderPerPart = true;
            public bool OneFolderPerMaterial = false;
            public bool OneFolderPerCategory = false;
            public MarkerExportStyle MarkersExportStyle = MarkerExportStyle.MarkersAsSigns;
            public bool ExportBaseLine = false;
            public bool UseLegacyFullName = false;

            public DieConfig()
            {
                Name = ExportConfig.DefaultNewName;
            }

            public override string GetConfigType()
            {
                return "ATOM.die";
            }
            public override ExportConfig Clone()
            {
                return (DieConfig)base.Clone();
            }

            internal const string XmlElementName = "die-config";
            internal const string Tool5RadiusKey = "tool-5-radius";
            internal const string Tool6RadiusKey = "tool-6-radius";
            internal const string Tool8RadiusKey = "tool-8-radius";
            internal const string OneFolderPerPartKey = "one-folder-per-part";
            internal const string OneFolderPerMaterialKey = "one-folder-per-material";
            internal const string OneFolderPerCategoryKey = "one-folder-per-category";
            /// <summary>
            /// Same attribute text as DxfConfig.ExportMarkerKey, but it is read only from
            /// die-config elements.
            /// </summary>
            internal const string ExportMarkersKey = "export-marker";
            internal const string MarkerAsCutsKey = "marker-as-cuts";
            internal const string MarkersStyleKey = "marker-style";
            internal const string UseLegacyFullNameKey = "use-legacy-full-name";
            internal const string ExportBaseLineKey = "export-basecurve";
        }

        /// <summary>
        /// PDF preset. Paging has no initializer, so a new PdfConfig starts at OnePage.
        /// </summary>
        public class PdfConfig : ExportConfig
        {
            /// <summary>
            /// Stored as integers, so reordering or inserting members changes how existing files
            /// load.
            /// </summary>
            public enum PagingOptions
            {
                OnePage,
                OnePerPart,
                OnePerSize,
                OnePerMaterial
            }

            public PagingOptions Paging;
            public int PageMargin = 10;
            public int TableFontSize = 20;
            public int PartNameSize = 30;
            public double ScaleFactor = 1.0;
            /// <summary>
            /// ParsePdfConfig replaces this on every load with a font built from page-font-name and
            /// page-font-size.
            /// </summary>
            public Font PageFont = new Font("Arial", 15);
            public bool UseEntityColors = false;
            public bool FreeTextsAsLines = true;
            public float CutLineWidth = 1;
            public Color CutLineColor = Color.Red;
            public float DrawLineWidth = 1;
            public Color DrawLineColor = Color.Blue;
            public float FreeTextWidth = 0.1f;
            /// <summary>
            /// HatchLineWidth and HatchScale are neither read nor written by the manager, so they
            /// keep these defaults after every load.
            /// </summary>
            public float HatchLineWidth = 0.2f;
            public float HatchScale = 0.2f;

            public PdfConfig()
            {
                Name = ExportConfig.DefaultNewName;
            }

            public override string GetConfigType()
            {
                return "PDF.pdf";
            }

            public override ExportConfig Clone()
            {
                return (PdfConfig)base.Clone();
            }

            internal const string XmlElementName = "pdf-config";
            internal const string PagingKey = "paging";
            internal const string PageMarginKey = "page-margin";
            internal const string TableFontSizeKey = "table-font-size";
            internal const string PartNameSizeKey = "part-name-size-key";
            internal const string ScaleFactorKey = "scale-factor";
            internal const string PageFontNameKey = "page-font-name";
            internal const string PageFontSizeKey = "page-font-size";
            internal const string FreeTextsAsLinesKey = "freetext-as-line";
            internal const string UseEntityColorKey = "use-entity-color";
            /// <summary>
            /// The CutLine fields use the plain line-width and line-color attribute names inside
            /// pdf-config.
            /// </summary>
            internal const string CutLineWidthKey = "line-width";
            internal const string CutLineColorKey = "line-color";
            internal const string DrawLineWidthKey = "draw-line-width";
            internal const string DrawLineColorKey = "draw-line-color";
            internal const string FreeTextWidthKey = "free-text.width";
        }

        /// <summary>
        /// SVG preset: line widths, three colors and switches for lines, markers, entity colors and
        /// free texts.
        /// </summary>
        public class SvgConfig : ExportConfig
        {
            public float LineWidth = 1f;
            /// <summary>
            /// HatchLineWidth and HatchRatioScale are not stored in the file and keep these
            /// defaults after a reload.
            /// </summary>
            public float HatchLineWidth = 0.2f;
            public float HatchRatioScale = 0.2f;
            public float FreeTextLineWidth = 0.1f;
            public Color LineColor = Color.Black;
            public Color MarkerColor = Color.Black;
            public Color StabColor = Color.Black;
            public bool ExportLines = false;
            public bool ExportMarkers = true;
            public bool UseEntityColors = false;
            public bool FreeTextsAsLines = true;

            public SvgConfig()
            {
                Name = ExportConfig.DefaultNewName;
            }

            public override string GetConfigType()
            {
                return "SVG.svg";
            }
            public override ExportConfig Clone()
            {
                return (SvgConfig)base.Clone();
            }

            internal const string XmlElementName = "svg-config";
            internal const string LineWidthKey = "line-width";
            internal const string LineColorKey = "line-color";
            internal const string MarkerColorKey = "marker-color";
            internal const string StabColorKey = "stab-color";
            internal const string FreeTextsWidthKey = "freetexts-as-lines-colors";
            internal const string ExportMarkersKey = "export-markers";
            internal const string ExportLinesKey = "export-lines";
            internal const string UseEntityColorKey = "use-entity-colors";
            internal const string FreeTextsAsLinesKey = "freetexts-as-lines";
        }

        /// <summary>
        /// HPGL preset; the same layout as SvgConfig without hatch or free-text settings, plus
        /// UseOneFilePerSize.
        /// </summary>
        public class HPGLConfig : ExportConfig
        {
            public float LineWidth = 1f;
            public Color LineColor = Color.Black;
            public Color MarkerColor = Color.Black;
            public Color StabColor = Color.Black;
            public bool ExportMarkers = true;
            public bool ExportLines = false;
            public bool UseEntityColors = false;
            public bool UseOneFilePerSize = false;

            public HPGLConfig()
            {
                Name = ExportConfig.DefaultNewName;
            }

            public override string GetConfigType()
            {
                return "HPGL.plt";
            }
            public override ExportConfig Clone()
            {
                return (HPGLConfig)base.Clone();
            }

            internal const string XmlElementName = "hpgl-config";
            internal const string LineWidthKey = "line-width";
            internal const string LineColorKey = "line-color";
            internal const string MarkerColorKey = "marker-color";
            internal const string StabColorKey = "stab-color";
            internal const string ExportMarkersKey = "export-markers";
            internal const string ExportLinesKey = "export-lines";
            internal const string UseEntityColorKey = "use-entity-colors";
            internal const string UseOneFilePerSizeKey = "one-file-per-size";
        }

        /// <summary>
        /// Rhino preset; every field is guarded in ParseRhinoConfig, so these defaults survive
        /// absent attributes.
        /// </summary>
        public class RhinoConfig : ExportConfig
        {
            public bool ExportGeneratingLines = false;
            public bool DividePerParts = false;
            public bool ExportNotches = true;
            public bool ExportAllEntities = false;

            public RhinoConfig()
            {
                Name = ExportConfig.DefaultNewName;
            }

            public override string GetConfigType()
            {
                return "RHINO.3dm";
            }
            public override ExportConfig Clone()
            {
                return (RhinoConfig)base.Clone();
            }

            internal const string XmlElementName = "rhino-config";
            internal const string ExportGeneratingLinesKey = "export-lines";
            internal const string DividePerPartsKey = "divide-per-parts";
            internal const string ExportNotchesKey = "export-notches";
            internal const string ExportAllEntitiesKey = "export-all-entities";
        }

        /// <summary>
        /// Preset with the fixed name Null. Neither ParseConfigs nor SaveSingleConf handles this
        /// type, so it is never stored in the file or loaded from it.
        /// </summary>
        public class NullConfig : ExportConfig
        {
            public NullConfig()
            {
                Name = "Null";
            }

            public override string GetConfigType()
            {
                return "NULL";
            }
        }
    }
}
