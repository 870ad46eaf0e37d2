/*
 * Keeps the plugin's display colors, numeric options and per-character size-code dimensions in
 * static dictionaries that last for the session, and saves or loads them through one of two
 * backends: the Rhino plugin settings store or a standalone XML file. Restore fills every
 * dictionary, taking each stored value or its hard-coded default, and Store writes the same keys
 * back through the same ISettingsPersistency interface. The public properties index the
 * dictionaries directly, so Restore must run before any property, Store or Set call is used. The
 * Set methods only replace keys Restore has already created.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Rhino;
using Rhino.DocObjects;
using System.Drawing;

namespace IxdeTo
{
    // Use as a startup method to set color values throughout the current session
    public static class NodeSettings
    {
        // Node Colors
        public static readonly string NotchKey = "NotchColor";
        /// <summary>
        /// Each key string serves twice: it is the dictionary key here and the name under which the
        /// value is saved, so renaming one makes earlier saved values unreadable and they fall back
        /// to their defaults.
        /// </summary>
        public static readonly string PreviewKey = "PreviewColor";
        public static readonly string BoundaryKey = "BoundaryColor";
        public static readonly string MirrorKey = "MirrorColor";
        public static readonly string ChainKey = "ChainColor";
        public static readonly string ChainBuildArrowKey = "ChainArrowColor";
        public static readonly string MarginKey = "MarginColor";
        public static readonly string GimpKey = "GimpColor";
        public static readonly string StabKey = "StabColor";
        public static readonly string DecorationKey = "DecorationColor";
        public static readonly string ConstrainedKey = "ConstrainedColor";
        public static readonly string MarkerKey = "MarkerColor";
        public static readonly string TransformKey = "TransformColor";
        public static readonly string SpringKey = "SpringColor";
        public static readonly string SmoothKey = "SmoothColor";
        public static readonly string AverageCurveColorKey = "AverageCurveColor";
        public static readonly string PrintBoxColorKey = "PrintBoxColor";
        public static readonly string ConstructionLineKey = "ConstructionLineColor";
        public static readonly string GradedBaseLineColorKey = "GradedBaseLineColor";
        public static readonly string SizeCodeColorKey = "SizeNodeColor";
        public static readonly string GradingCenterColorKey = "GradeCenterColor";
        public static readonly string LayeringBackColorKey = "LayeringBackColor";
        public static readonly string SampleSizeRowColorKey = "SampleSizeColor";
        public static readonly string AllowanceColorKey = "AllowanceColor";
        /// <summary>
        /// Integer options, including on/off flags that are kept as 0 or 1 and read back as bools
        /// through a greater-than-zero test.
        /// </summary>
        private static Dictionary<string, int> s_nodeIntegers = new Dictionary<string, int>();
        /// <summary>
        /// Colors keyed by the Key strings above; every entry is created by RestoreColor.
        /// </summary>
        private static Dictionary<string, Color> s_nodeColors = new Dictionary<string, Color>();
        /// <summary>
        /// Options stored as doubles; AutoBackupMaxStorage is the only one Restore puts here.
        /// </summary>
        private static Dictionary<string, double> s_nodeDoubles = new Dictionary<string, double>();
        /// <summary>
        /// These getters use the dictionary indexer, so reading one before Restore has run throws
        /// KeyNotFoundException instead of returning a default.
        /// </summary>
        public static Color NotchColor => s_nodeColors[NotchKey];
        public static Color PreviewColor => s_nodeColors[PreviewKey];
        public static Color BoundaryColor => s_nodeColors[BoundaryKey];
        public static Color MirrorColor => s_nodeColors[MirrorKey];
        public static Color ChainColor => s_nodeColors[ChainKey];
        public static Color ChainBuildArrowColor => s_nodeColors[ChainBuildArrowKey];
        public static Color MarginColor => s_nodeColors[MarginKey];
        public static Color GimpColor => s_nodeColors[GimpKey];
        public static Color StabColor => s_nodeColors[StabKey];
        public static Color DecorationColor => s_nodeColors[DecorationKey];
        public static Color ConstrainedColor => s_nodeColors[ConstrainedKey];
        public static Color MarkerColor => s_nodeColors[MarkerKey];
        public static Color TransformColor => s_nodeColors[TransformKey];
        public static Color SpringColor => s_nodeColors[SpringKey];
        public static Color SmoothColor => s_nodeColors[SmoothKey];
        public static Color AverageCurveColor => s_nodeColors[AverageCurveColorKey];
        public static Color PrintBoxColor => s_nodeColors[PrintBoxColorKey];
        public static Color ConstructionLineColor => s_nodeColors[ConstructionLineKey];
        public static Color GradedBaseLineColor => s_nodeColors[GradedBaseLineColorKey];
        public static Color SizeCodeColor => s_nodeColors[SizeCodeColorKey];
        public static Color GradingCenterColor => s_nodeColors[GradingCenterColorKey];
        public static Color LayeringBackColor => s_nodeColors[LayeringBackColorKey];
        public static Color SampleSizeRowColor => s_nodeColors[SampleSizeRowColorKey];
        public static Color AllowanceColor => s_nodeColors[AllowanceColorKey];
        /// <summary>
        /// Size-code entries use the key prefix plus one character, such as "SizeCode_A". The Rhino
        /// backend adds the suffixes below to that key to form one setting per dimension.
        /// </summary>
        private static readonly string SizeCodePrefixKey = "SizeCode_";
        private static readonly string SizeCodeHeightKey = "_Height";
        private static readonly string SizeCodeWidthKey = "_Width";
        private static readonly string SizeCodeGapKey = "_Gap";
        private static readonly string SizeCodeSmoothKey = "_SmoothRadius";
        /// <summary>
        /// Size-code dimensions keyed by prefix plus character. Restore fills it for each character
        /// that SizeCodeNode.GetSizeCodeChar yields.
        /// </summary>
        private static Dictionary<string, SizeCodeNode.SizeCodeCharData> s_sizeCode = new Dictionary<string, SizeCodeNode.SizeCodeCharData>();

        /// <summary>
        /// Takes the bare character, not the prefixed key, and adds the prefix itself before the
        /// lookup.
        /// </summary>
        public static SizeCodeNode.SizeCodeCharData GetSizeCodeData(string sizeCodeChar)
        {
            var key = SizeCodePrefixKey + sizeCodeChar;
            if (s_sizeCode.ContainsKey(key))
            {
                return s_sizeCode[key];
            }

            // An unknown character, or a call made before Restore, returns
            // default(SizeCodeCharData) rather than throwing.
            return default(SizeCodeNode.SizeCodeCharData);
        }

        public static readonly string ChainThicknessKey = "ChainThickness";
        public static readonly string ToggleDefaultToolbarKey = "ToggleToolbar";
        public static readonly string TogglePluginToolbarKey = "TogglePluginToolbar";
        public static readonly string MarkerTypeKey = "MarkerType";
        public static readonly string PartIconSizeKey = "PartIconSize";
        public static readonly string EditCurveStyleKey = "EditCurveStyle";
        public static readonly string GhostCurveStyleKey = "ShowGhostLine";
        /// <summary>
        /// Lower limits that only SetNumber enforces. With the entry here,
        /// SetNumber(PartIconSizeKey, 10) stores 25, but Restore puts a stored 10 into the
        /// dictionary unchanged.
        /// </summary>
        private static Dictionary<string, int> s_integerMins = new Dictionary<string, int>()
        {
            { PartIconSizeKey, 25 }
        };

        /// <summary>
        /// Same precondition as the color getters: these throw until Restore has added the key.
        /// </summary>
        public static int ChainThickness => s_nodeIntegers[ChainThicknessKey];
        public static int ToggleDefaultToolbar => s_nodeIntegers[ToggleDefaultToolbarKey];
        public static int TogglePluginToolbar => s_nodeIntegers[TogglePluginToolbarKey];
        public static int MarkerType => s_nodeIntegers[MarkerTypeKey];
        public static int PartIconSize => s_nodeIntegers[PartIconSizeKey];
        /// <summary>
        /// The stored integer is cast to the enum without a range check, so any stored number
        /// becomes an enum value, even one that has no named member.
        /// </summary>
        public static BaseCurveNode.EditStyle EditCurveStyle => (BaseCurveNode.EditStyle)s_nodeIntegers[EditCurveStyleKey];
        public static BaseCurveNode.GhostStyle GhostCurveStyle => (BaseCurveNode.GhostStyle)s_nodeIntegers[GhostCurveStyleKey];
        public static readonly string MinAssesmentEfficencyKey = "MinAssesmentEfficency";
        public static readonly string HighlightLineMarkersKey = "HighlightLineMarkers";
        public static readonly string ZoomOnMasterKey = "ZoomOnMaster";
        public static readonly string ConfirmPartDeletionKey = "ConfirmPartDeletion";
        public static readonly string ConfirmObjectInPartDeletionKey = "ConfirmObjectInPartDeletion";
        public static readonly string UsePartialViewsKey = "UsePartialViews";
        public static readonly string NotifyBrokenChainsKey = "NotifyBrokenChains";
        public static readonly string AutoBackupIntervalKey = "AutoBackupInterval";
        public static readonly string AutoBackupMaxSavedKey = "AutoBackupMaxSaved";
        public static readonly string AutoBackupMaxStorageKey = "AutoBackupMaxStorage";
        public static readonly string UnusedLinesFlagsStorageKey = "UnusedLinesFlags";
        public static readonly string PerformAssessmentKey = "PerformAssessement";
        public static readonly string PrintBoxVisibleKey = "PrintboxVisible";
        public static readonly string ShowGradeGroupRangeInPrintBoxKey = "ShowGradeGroupRangeInPrintBox";
        public static int MinAssesmentEfficency => s_nodeIntegers[MinAssesmentEfficencyKey];
        public static int HighlightLineMarkers => s_nodeIntegers[HighlightLineMarkersKey];
        public static int ZoomOnMaster => s_nodeIntegers[ZoomOnMasterKey];
        /// <summary>
        /// Any positive stored value reads as true; zero and negative values read as false.
        /// </summary>
        public static bool ConfirmPartDeletion => s_nodeIntegers[ConfirmPartDeletionKey] > 0;
        public static bool ConfirmObjectInPartDeletion => s_nodeIntegers[ConfirmObjectInPartDeletionKey] > 0;
        public static bool UsePartialViews => s_nodeIntegers[UsePartialViewsKey] > 0;
        public static bool NotifyBrokenChains => s_nodeIntegers[NotifyBrokenChainsKey] > 0;
        public static int AutoBackupInterval => s_nodeIntegers[AutoBackupIntervalKey];
        public static int AutoBackupMaxSaved => s_nodeIntegers[AutoBackupMaxSavedKey];
        /// <summary>
        /// This getter reads the double dictionary, matching the double overload of RestoreNumber
        /// that Restore calls for this key.
        /// </summary>
        public static double AutoBackupMaxStorage => s_nodeDoubles[AutoBackupMaxStorageKey];
        public static int UnusedLinesFlags => s_nodeIntegers[UnusedLinesFlagsStorageKey];
        public static bool PerfomAssessment => s_nodeIntegers[PerformAssessmentKey] > 0;
        /// <summary>
        /// Unlike the other flags, this one can be set directly. The setter writes 1 or 0 through
        /// the indexer, which adds the key if Restore has not run yet.
        /// </summary>
        public static bool PrintBoxVisible
        {
            get => s_nodeIntegers[PrintBoxVisibleKey] > 0;
            set => s_nodeIntegers[PrintBoxVisibleKey] = value ? 1 : 0;
        }
        public static bool ShowGradeGroupRangeInPrintBox
        {
            get => s_nodeIntegers[ShowGradeGroupRangeInPrintBoxKey] > 0;
            set => s_nodeIntegers[ShowGradeGroupRangeInPrintBoxKey] = value ? 1 : 0;
        }

        // Loads settings from disk
        public static void Restore(PersistentSettings settings, bool resetting = false)
        {
            // Reads from Rhino's PersistentSettings by wrapping them in the Rhino backend. When
            // resetting is true, every stored value is ignored and each key gets its default.
            Restore(new RhinoSettingsPersistency(settings), resetting);
        }

        public static void RestoreFromFile(string path, bool resetting = false)
        {
            // The XML backend in read mode parses the whole file in its constructor, so by the
            // time Restore runs all lookups go to in-memory dictionaries. The reader object is not
            // disposed here; in read mode it holds no writer, so its Dispose would do nothing.
            Restore(new XmlSettingsPersistency(path, true), resetting);
        }

        /// <summary>
        /// Every key that a property or Store reads must get a Restore call here, or that property
        /// and Store throw KeyNotFoundException. New settings need a line in this method and a
        /// matching line in Store.
        /// </summary>
        private static void Restore(ISettingsPersistency settings, bool resetting)
        {
            // Read the color values from disk or assign default values
            // Node colors
            RestoreColor(settings, NotchKey, Color.DarkRed, resetting);
            RestoreColor(settings, PreviewKey, Color.Yellow, resetting);
            RestoreColor(settings, BoundaryKey, Color.White, resetting);
            RestoreColor(settings, MirrorKey, Color.DarkGreen, resetting);
            RestoreColor(settings, ChainKey, Color.DarkOrange, resetting);
            RestoreColor(settings, ChainBuildArrowKey, Color.FromArgb(255, 255, 0, 128), resetting);
            RestoreColor(settings, MarginKey, Color.DarkRed, resetting);
            RestoreColor(settings, StabKey, Color.Azure, resetting);
            RestoreColor(settings, DecorationKey, Color.LightGreen, resetting);
            RestoreColor(settings, GimpKey, Color.OrangeRed, resetting);
            RestoreColor(settings, ConstrainedKey, Color.IndianRed, resetting);
            RestoreColor(settings, MarkerKey, Color.Purple, resetting);
            RestoreColor(settings, TransformKey, Color.DeepPink, resetting);
            RestoreColor(settings, SpringKey, Color.DarkBlue, resetting);
            RestoreColor(settings, SmoothKey, Color.Navy, resetting);
            RestoreColor(settings, ConstructionLineKey, Color.LightGray, resetting);
            RestoreColor(settings, GradedBaseLineColorKey, Color.YellowGreen, resetting);
            RestoreColor(settings, SizeCodeColorKey, Color.HotPink, resetting);
            RestoreColor(settings, GradingCenterColorKey, Color.DarkMagenta, resetting);
            RestoreColor(settings, AverageCurveColorKey, Color.LightSeaGreen, resetting);
            RestoreColor(settings, PrintBoxColorKey, Color.LawnGreen, resetting);
            RestoreColor(settings, LayeringBackColorKey, Color.DarkGray, resetting);
            RestoreColor(settings, SampleSizeRowColorKey, Color.DeepSkyBlue, resetting);
            RestoreColor(settings, AllowanceColorKey, Color.OrangeRed, resetting);
            // The type of each default literal picks the RestoreNumber overload, and with it the
            // dictionary. Integer literals go to s_nodeIntegers, and changing one to something
            // like 10.0 would move the key to s_nodeDoubles and break its int getter.
            RestoreNumber(settings, ChainThicknessKey, 0, resetting);
            RestoreNumber(settings, ToggleDefaultToolbarKey, 0, resetting);
            RestoreNumber(settings, TogglePluginToolbarKey, 1, resetting);
            RestoreNumber(settings, MarkerTypeKey, 1, resetting);
            // The default for this key comes from Utility.ScalePixels, not a fixed literal like
            // the other numbers here.
            RestoreNumber(settings, PartIconSizeKey, Utility.ScalePixels(64), resetting);
            RestoreNumber(settings, EditCurveStyleKey, 1, resetting);
            RestoreNumber(settings, GhostCurveStyleKey, 1, resetting);
            RestoreNumber(settings, ZoomOnMasterKey, 1, resetting);
            RestoreNumber(settings, HighlightLineMarkersKey, 0, resetting);
            RestoreNumber(settings, ConfirmPartDeletionKey, 0, resetting);
            RestoreNumber(settings, ConfirmObjectInPartDeletionKey, 0, resetting);
            RestoreNumber(settings, UsePartialViewsKey, 1, resetting);
            RestoreNumber(settings, NotifyBrokenChainsKey, 1, resetting);
            RestoreNumber(settings, MinAssesmentEfficencyKey, 75, resetting);
            RestoreNumber(settings, AutoBackupIntervalKey, 10, resetting);
            RestoreNumber(settings, AutoBackupMaxSavedKey, 10, resetting);
            // The literal 0.5 is a double, so this call uses the double overload and fills
            // s_nodeDoubles, where AutoBackupMaxStorage reads it.
            RestoreNumber(settings, AutoBackupMaxStorageKey, 0.5, resetting);
            RestoreNumber(settings, UnusedLinesFlagsStorageKey, 1, resetting);
            RestoreNumber(settings, PerformAssessmentKey, 0, resetting);
            RestoreNumber(settings, PrintBoxVisibleKey, 1, resetting);
            RestoreNumber(settings, ShowGradeGroupRangeInPrintBoxKey, 1, resetting);
            // The two default records are passed by variable to each RestoreSizeCode call. Each
            // call then stores either that default or a record read from storage.
            var normalSizeCodeChar = new SizeCodeNode.SizeCodeCharData { Height = 1.0, Width = 1.0, Gap = 0.2, SmoothRadius = 0.0 };
            var miniSizeCodeChar = new SizeCodeNode.SizeCodeCharData { Height = 0.5, Width = 0.5, Gap = 0.1, SmoothRadius = 0.0 };
            foreach (var ch in SizeCodeNode.GetSizeCodeChar())
            {
                // Plain ordinal comparison on chars. Every character whose code is at most that of
                // 'Z' (90), such as '7' (55) or 'M' (77), gets the normal default, and anything
                // above it, such as 'a' (97), gets the mini default with half the height and
                // width.
                if (ch <= 'Z')
                {
                  RestoreSizeCode(settings, SizeCodePrefixKey + ch, normalSizeCodeChar, resetting);
                }
                else
                {
                    RestoreSizeCode(settings, SizeCodePrefixKey + ch, miniSizeCodeChar, resetting);
                }
            }
        }

        /// <summary>
        /// Writes all current values into Rhino's PersistentSettings. Restore must have run first,
        /// because every key is read through the dictionary indexer.
        /// </summary>
        public static void Store(PersistentSettings settings)
        {
            Store(new RhinoSettingsPersistency(settings));
        }

        public static void StoreToFile(string path)
        {
            // The using block matters: disposing the writer writes the closing root element and
            // closes the file. Without it the XML would be left unfinished.
            using (var settings = new XmlSettingsPersistency(path, false))
            {
                Store(settings);
            }
        }

        /// <summary>
        /// Covers the same keys as Restore, though in a different order. Order has no effect on
        /// reading, since both backends look values up by key.
        /// </summary>
        private static void Store(ISettingsPersistency settings)
        {
            StoreColor(settings, NotchKey);
            StoreColor(settings, PreviewKey);
            StoreColor(settings, BoundaryKey);
            StoreColor(settings, MirrorKey);
            StoreColor(settings, ChainKey);
            StoreColor(settings, ChainBuildArrowKey);
            StoreColor(settings, MarginKey);
            StoreColor(settings, StabKey);
            StoreColor(settings, DecorationKey);
            StoreColor(settings, GimpKey);
            StoreColor(settings, ConstrainedKey);
            StoreColor(settings, MarkerKey);
            StoreColor(settings, TransformKey);
            StoreColor(settings, SpringKey);
            StoreColor(settings, SmoothKey);
            StoreColor(settings, ConstructionLineKey);
            StoreColor(settings, GradedBaseLineColorKey);
            StoreColor(settings, SizeCodeColorKey);
            StoreColor(settings, GradingCenterColorKey);
            StoreColor(settings, AverageCurveColorKey);
            StoreColor(settings, PrintBoxColorKey);
            StoreColor(settings, LayeringBackColorKey);
            StoreColor(settings, SampleSizeRowColorKey);
            StoreColor(settings, AllowanceColorKey);
            StoreIntegerNumber(settings, ChainThicknessKey);
            StoreIntegerNumber(settings, ToggleDefaultToolbarKey);
            StoreIntegerNumber(settings, TogglePluginToolbarKey);
            StoreIntegerNumber(settings, MinAssesmentEfficencyKey);
            StoreIntegerNumber(settings, PartIconSizeKey);
            StoreIntegerNumber(settings, MarkerTypeKey);
            StoreIntegerNumber(settings, EditCurveStyleKey);
            StoreIntegerNumber(settings, GhostCurveStyleKey);
            StoreIntegerNumber(settings, ZoomOnMasterKey);
            StoreIntegerNumber(settings, HighlightLineMarkersKey);
            StoreIntegerNumber(settings, ConfirmPartDeletionKey);
            StoreIntegerNumber(settings, ConfirmObjectInPartDeletionKey);
            StoreIntegerNumber(settings, UsePartialViewsKey);
            StoreIntegerNumber(settings, NotifyBrokenChainsKey);
            StoreIntegerNumber(settings, AutoBackupIntervalKey);
            StoreIntegerNumber(settings, AutoBackupMaxSavedKey);
            StoreDoubleNumber(settings, AutoBackupMaxStorageKey);
            StoreIntegerNumber(settings, UnusedLinesFlagsStorageKey);
            StoreIntegerNumber(settings, PerformAssessmentKey);
            StoreIntegerNumber(settings, PrintBoxVisibleKey);
            StoreIntegerNumber(settings, ShowGradeGroupRangeInPrintBoxKey);
            // Each character is passed bare; StoreSizeCodeData adds the prefix, giving the same
            // key that Restore used.
            foreach (var item in SizeCodeNode.GetSizeCodeChar())
            {
                var alphaChar = item.ToString();
                StoreSizeCodeData(settings, alphaChar);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException if the key was never restored.
        /// </summary>
        private static void StoreColor(ISettingsPersistency settings, string key)
        {
            settings.StoreColor(key, s_nodeColors[key]);
        }

        private static void StoreIntegerNumber(ISettingsPersistency settings, string key)
        {
            settings.StoreInteger(key, s_nodeIntegers[key]);
        }

        /// <summary>
        /// The prefixed key goes to the backend, which either expands it into four suffixed
        /// settings or writes it as the key attribute of one XML element.
        /// </summary>
        private static void StoreSizeCodeData(ISettingsPersistency settings, string sizeCodeChar)
        {
            var key = SizeCodePrefixKey + sizeCodeChar;
            settings.StoreSizeCodeInfo(key, s_sizeCode[key]);
        }

        private static void StoreDoubleNumber(ISettingsPersistency settings, string key)
        {
            settings.StoreDouble(key, s_nodeDoubles[key]);
        }

        /// <summary>
        /// Every Restore helper follows the same pattern: start from the default, replace it with
        /// the stored value unless resetting, then insert or overwrite the dictionary entry so a
        /// second Restore call updates it instead of throwing on a duplicate Add.
        /// </summary>
        private static void RestoreColor(ISettingsPersistency settings, string key, Color color,  bool resetting)
        {
            if (!resetting)
            {
                // The backend returns the passed default when the key is absent, so a missing
                // setting and a reset both end with the default.
                color = settings.ReadColor(key, color);
            }
            if (s_nodeColors.ContainsKey(key))
            {
                s_nodeColors[key] = color;
            }
            else
            {
                s_nodeColors.Add(key, color);
            }
        }

        /// <summary>
        /// Integer overload, chosen for int literals. It fills the dictionary that the int and bool
        /// properties read.
        /// </summary>
        private static void RestoreNumber(ISettingsPersistency settings, string key, int v, bool resetting)
        {
            if (!resetting)
            {
                v = settings.ReadInteger(key, v);
            }

            if (s_nodeIntegers.ContainsKey(key))
            {
                s_nodeIntegers[key] = v;
            }
            else
            {
                s_nodeIntegers.Add(key, v);
            }
        }

        /// <summary>
        /// Double overload, chosen for double literals. It fills s_nodeDoubles, so a key read here
        /// must also be stored with StoreDoubleNumber.
        /// </summary>
        private static void RestoreNumber(ISettingsPersistency settings, string key, double v, bool resetting)
        {
            if (!resetting)
            {
                v = settings.ReadDouble(key, v);
            }

            if (s_nodeDoubles.ContainsKey(key))
            {
                s_nodeDoubles[key] = v;
            }
            else
            {
                s_nodeDoubles.Add(key, v);
            }
        }

        /// <summary>
        /// Both backends receive the full prefixed key; the Rhino backend then adds the
        /// per-dimension suffixes itself.
        /// </summary>
        private static void RestoreSizeCode(ISettingsPersistency settings, string key, SizeCodeNode.SizeCodeCharData v, bool resetting)
        {
            if (!resetting)
            {
                // The persistency reads the size-code values stored under the prefixed key, such
                // as "SizeCode_A". Values that are not found keep their defaults.
                v = settings.ReadSizeCode(key, v);
            }

            if (s_sizeCode.ContainsKey(key))
            {
                s_sizeCode[key] = v;
            }
            else
            {
                s_sizeCode.Add(key, v);
            }
        }

        /// <summary>
        /// Unknown keys are ignored without error, so a misspelled key or a call before Restore
        /// leaves everything unchanged.
        /// </summary>
        public static void SetColor(string key, Color color)
        {
            if (!s_nodeColors.ContainsKey(key))
            {
                return;
            }
            s_nodeColors[key] = color;
        }

        /// <summary>
        /// The key must already exist in the integer dictionary; passing a key of a double setting
        /// with an int value is ignored here instead of going to the double overload.
        /// </summary>
        public static void SetNumber(string key, int number)
        {
            if (!s_nodeIntegers.ContainsKey(key))
            {
                return;
            }

            // Clamping happens before the store. For PartIconSizeKey a request of 10 becomes 25,
            // while 40 is kept as it is.
            if (s_integerMins.TryGetValue(key, out var min))
            {
                if (number < min)
                {
                    number = min;
                }
            }
            
            s_nodeIntegers[key] = number;
        }

        /// <summary>
        /// No minimums apply to doubles. Unknown keys are ignored just as in the int overload.
        /// </summary>
        public static void SetNumber(string key, double number)
        {
            if (!s_nodeDoubles.ContainsKey(key))
            {
                return;
            }
            s_nodeDoubles[key] = number;
        }

        /// <summary>
        /// Takes the bare character, like GetSizeCodeData, and only replaces characters that
        /// Restore has already registered.
        /// </summary>
        public static void SetSizeCode(string singleChar, SizeCodeNode.SizeCodeCharData values)
        {
            var key = NodeSettings.SizeCodePrefixKey + singleChar;
            if (!s_sizeCode.ContainsKey(key))
            {
                return;
            }

            s_sizeCode[key] = values;
        }

        #region Nested types

        /// <summary>
        /// Backend over Rhino's PersistentSettings; each call forwards to the matching Get or Set
        /// method, passing the default through for reads.
        /// </summary>
        private class RhinoSettingsPersistency : ISettingsPersistency
        {
            private PersistentSettings m_settings;

            internal RhinoSettingsPersistency(PersistentSettings settings)
            {
                m_settings = settings;
            }

            public Color ReadColor(string key, Color defValue)
            {
                return m_settings.GetColor(key, defValue);
            }

            public int ReadInteger(string key, int defValue)
            {
                return m_settings.GetInteger(key, defValue);
            }

            public double ReadDouble(string key, double defValue)
            {
                return m_settings.GetDouble(key, defValue);
            }

            public SizeCodeNode.SizeCodeCharData ReadSizeCode(string sizeCodeChar, SizeCodeNode.SizeCodeCharData defValue)
            {
                // This method expects the full prefixed key, the same one StoreSizeCodeInfo uses.
                var key = sizeCodeChar;
                // Each dimension is read separately, so a stored height can sit next to a default
                // width if only some of the four settings exist.
                return new SizeCodeNode.SizeCodeCharData
                {
                    Height = m_settings.GetDouble(key + NodeSettings.SizeCodeHeightKey, defValue.Height),
                    Width = m_settings.GetDouble(key + NodeSettings.SizeCodeWidthKey, defValue.Width),
                    Gap = m_settings.GetDouble(key + NodeSettings.SizeCodeGapKey, defValue.Gap),
                    SmoothRadius = m_settings.GetDouble(key + NodeSettings.SizeCodeSmoothKey, defValue.SmoothRadius)
                };
            }

            public void StoreColor(string key, Color value)
            {
                m_settings.SetColor(key, value);
            }

            public void StoreInteger(string key, int value)
            {
                m_settings.SetInteger(key, value);
            }

            public void StoreDouble(string key, double value)
            {
                m_settings.SetDouble(key, value);
            }

            /// <summary>
            /// Spreads one record over four settings. For the key "SizeCode_A" they are named
            /// "SizeCode_A_Height", "SizeCode_A_Width", "SizeCode_A_Gap" and
            /// "SizeCode_A_SmoothRadius", the names ReadSizeCode builds.
            /// </summary>
            public void StoreSizeCodeInfo(string key, SizeCodeNode.SizeCodeCharData value)
            {
                m_settings.SetDouble(key + NodeSettings.SizeCodeHeightKey, value.Height);
                m_settings.SetDouble(key + NodeSettings.SizeCodeWidthKey, value.Width);
                m_settings.SetDouble(key + NodeSettings.SizeCodeGapKey, value.Gap);
                m_settings.SetDouble(key + NodeSettings.SizeCodeSmoothKey, value.SmoothRadius);
            }
        }

        /// <summary>
        /// File backend that works in one mode per instance. In read mode the constructor loads
        /// every entry into its dictionaries; in write mode it opens an XmlWriter that each Store
        /// call appends one element to, and Dispose finishes the document.
        /// </summary>
        private class XmlSettingsPersistency : ISettingsPersistency, IDisposable
        {
            /// <summary>
            /// Null in read mode, so the Store methods may only be called on an instance built with
            /// read set to false.
            /// </summary>
            private XmlWriter m_writer;

            /// <summary>
            /// Name of the root element. The reader never checks it; it matches entries by element
            /// name alone.
            /// </summary>
            private const string RootKey = "jpattern-settings";

            private const string KeyName = "item";
            private const string ValueName = "value";

            private const string ColorKey = "color";

            private const string IntKey = "int";

            private const string DoubleKey = "double";

            private const string SizeCodeKey = "sizecode";
            private const string SizeCodeHeightKey = "height";
            private const string SizeCodeWidthKey = "width";
            private const string SizeCodeGapKey = "gap";
            private const string SizeCodeSmoothKey = "smoothRadius";

            /// <summary>
            /// Values parsed from the file in read mode, looked up by the Read methods and then
            /// discarded with the instance.
            /// </summary>
            private Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
            private Dictionary<string, int> m_ints = new Dictionary<string, int>();
            private Dictionary<string, double> m_doubles = new Dictionary<string, double>();
            private Dictionary<string, SizeCodeNode.SizeCodeCharData> m_sizecode = new Dictionary<string, SizeCodeNode.SizeCodeCharData>();

            /// <summary>
            /// Read mode parses the file at once and returns before any writer is made, which is
            /// why Dispose checks m_writer for null.
            /// </summary>
            public XmlSettingsPersistency(string path, bool read)
            {
                if (read)
                {
                    ReadThrough(path);
                    return;
                }
                // XmlWriter.Create replaces an existing file at this path. The root start element
                // is written now and closed by WriteEndDocument in Dispose.
                m_writer = XmlWriter.Create(path);
                m_writer.WriteStartDocument();
                m_writer.WriteStartElement(RootKey);
            }

            /// <summary>
            /// Scans all nodes and handles only start elements named color, int, double or
            /// sizecode, at any depth. Entries with a missing key attribute or a value that does
            /// not parse are skipped, so their settings fall back to defaults.
            /// </summary>
            public void ReadThrough(string path)
            {
                using (var reader = XmlReader.Create(path))
                {
                    // Any malformed XML makes the reader throw here, which ends the whole restore
                    // from file.
                    while (reader.Read())
                    {
                        if (reader.IsStartElement())
                        {
                            string key;
                            string value;
                            switch (reader.Name)
                            {
                                case ColorKey:
                                    key = reader[KeyName];
                                    value = reader[ValueName];
                                    var intValue = 0;
                                    // The indexer returns null for a missing attribute, and
                                    // int.TryParse fails on null, so a missing value is skipped
                                    // the same way as a missing key.
                                    if (key != null && int.TryParse(value, out intValue))
                                    {
                                        // The integer is the packed ARGB value that StoreColor
                                        // wrote. Dictionary.Add throws ArgumentException if the
                                        // file repeats a key in the same section.
                                        m_colors.Add(key, Color.FromArgb(intValue));
                                    }
                                    break;
                                case IntKey:
                                    key = reader[KeyName];
                                    value = reader[ValueName];
                                    var intValue2 = 0;
                                    if (key != null && int.TryParse(value, out intValue2))
                                    {
                                        // Duplicate keys within the int entries throw here too;
                                        // the same key in another section is allowed because each
                                        // type has its own dictionary.
                                        m_ints.Add(key, intValue2);
                                    }
                                    break;
                                case DoubleKey:
                                    key = reader[KeyName];
                                    value = reader[ValueName];
                                    var doubleValue = 0.0;
                                    // The text is parsed with double.TryParse, and StoreDouble
                                    // writes it with ToString; both use the current culture's
                                    // number format.
                                    if (key != null && double.TryParse(value, out doubleValue))
                                    {
                                        m_doubles.Add(key, doubleValue);
                                    }
                                    break;
                                case SizeCodeKey:
                                    key = reader[KeyName];
                                    var height = reader[SizeCodeHeightKey];
                                    var width = reader[SizeCodeWidthKey];
                                    var gap = reader[SizeCodeGapKey];
                                    var smooth = reader[SizeCodeSmoothKey];
                                    double heightValue;
                                    double widthValue;
                                    double gapValue;
                                    double smoothValue;
                                    // All four dimensions must parse; if any one attribute is
                                    // missing or invalid, the whole entry is dropped and the
                                    // size-code default is used.
                                    if (key != null && double.TryParse(height, out heightValue)
                                                    && double.TryParse(width, out widthValue)
                                                    && double.TryParse(gap, out gapValue)
                                                    && double.TryParse(smooth, out smoothValue))
                                    {
                                        var data = new SizeCodeNode.SizeCodeCharData
                                        {
                                            Height = heightValue,
                                            Width = widthValue,
                                            Gap = gapValue,
                                            SmoothRadius = smoothValue
                                        };
                                        m_sizecode.Add(key, data);
                                    }
                                    break;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Each Read method returns the parsed value when the key was in the file and otherwise
            /// the caller's default, which Restore then stores.
            /// </summary>
            public Color ReadColor(string key, Color defValue)
            {
                return m_colors.TryGetValue(key, out var color) ?  color : defValue;
            }

            public int ReadInteger(string key, int defValue)
            {
                return m_ints.TryGetValue(key, out var intValue) ? intValue : defValue;
            }

            public double ReadDouble(string key, double defValue)
            {
                return m_doubles.TryGetValue(key, out var doubleValue) ? doubleValue : defValue;
            }

            public SizeCodeNode.SizeCodeCharData ReadSizeCode(string key, SizeCodeNode.SizeCodeCharData defValue)
            {
                return m_sizecode.TryGetValue(key, out var data) ? data : defValue;
            }

            public void StoreColor(string key, Color value)
            {
                m_writer.WriteStartElement(ColorKey);
                m_writer.WriteAttributeString(KeyName, key);
                // The color is written as a signed 32-bit ARGB integer; for example, opaque yellow
                // (A=255, R=255, G=255, B=0) is 0xFFFFFF00, written as -256, and ReadThrough turns
                // it back with Color.FromArgb.
                m_writer.WriteAttributeString(ValueName, value.ToArgb().ToString());
                m_writer.WriteEndElement();
            }

            public void StoreInteger(string key, int value)
            {
                m_writer.WriteStartElement(IntKey);
                m_writer.WriteAttributeString(KeyName, key);
                m_writer.WriteAttributeString(ValueName, value.ToString());
                m_writer.WriteEndElement();
            }

            public void StoreDouble(string key, double value)
            {
                m_writer.WriteStartElement(DoubleKey);
                m_writer.WriteAttributeString(KeyName, key);
                // Uses the current culture's number format, the same format the double.TryParse in
                // ReadThrough expects.
                m_writer.WriteAttributeString(ValueName, value.ToString());
                m_writer.WriteEndElement();
            }

            /// <summary>
            /// Unlike the Rhino backend, one element holds all four dimensions as attributes under
            /// the prefixed key, which ReadThrough reads back as one unit.
            /// </summary>
            public void StoreSizeCodeInfo(string key, SizeCodeNode.SizeCodeCharData value)
            {
                m_writer.WriteStartElement(SizeCodeKey);
                m_writer.WriteAttributeString(KeyName, key);
                m_writer.WriteAttributeString(SizeCodeHeightKey, value.Height.ToString());
                m_writer.WriteAttributeString(SizeCodeWidthKey, value.Width.ToString());
                m_writer.WriteAttributeString(SizeCodeGapKey, value.Gap.ToString());
                m_writer.WriteAttributeString(SizeCodeSmoothKey, value.SmoothRadius.ToString());
                m_writer.WriteEndElement();
            }

            /// <summary>
            /// Only write mode has work to do: WriteEndDocument closes the open root element before
            /// the file is closed.
            /// </summary>
            public void Dispose()
            {
                if (m_writer != null)
                {
                    m_writer.WriteEndDocument();
                    m_writer.Close();
                }
            }
        }

        /// <summary>
        /// The contract both backends share: every Read method takes a default that is returned
        /// when the key is absent, and each Store call writes one value, or one size-code record,
        /// under its key.
        /// </summary>
        private interface ISettingsPersistency
        {
            void StoreColor(string key, Color value);
            Color ReadColor(string key, Color defValue);
            void StoreInteger(string key, int value);
            int ReadInteger(string key, int defValue);
            void StoreDouble(string key, double value);
            double ReadDouble(string key, double defValue);
            void StoreSizeCodeInfo(string key, SizeCodeNode.SizeCodeCharData value);
            SizeCodeNode.SizeCodeCharData ReadSizeCode(string key, SizeCodeNode.SizeCodeCharData defValue);
        }
        #endregion
    }
}
