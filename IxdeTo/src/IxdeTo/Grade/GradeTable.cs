/*
 * Holds a grading table: an ordered list of sizes with one marked as the sample by name, grade
 * groups that refer to sizes by name, default upper and sole increases, and per-fitting-code
 * increments. Sizes can be generated as a numeric run, inserted by stepping increments from the
 * sample, renamed or removed with the change carried into every group, and regenerated from the
 * sample outward. Each size's increment is the step from that size to the next one in the list,
 * and the creation, insertion and regeneration code all rely on this. The table is persisted in
 * two forms: to a binary archive, where Read must consume fields in the order Write emits them,
 * and to JSON template files in a user folder.
 */
namespace IxdeTo.Grade
{
    using System.Collections.Generic;
    using Rhino.Geometry;
    using SimpleJSON;
    using System;
    using System.IO;

    public class GradeTable
    {
        /// <summary>
        /// Increments for one fitting code, stored as (x, y) pairs for the upper and the sole.
        /// ToJson and FromJson use the same three keys.
        /// </summary>
        public class Fitting
        {
            public string FittingCode;
            public Point2d UpperInc;
            public Point2d SoleInc;
            private const string CodeKey = "fitting_code";
            private const string UpperIncrementKey = "upper_increment";
            private const string SoleIncrementKey = "sole_increment";

            internal JSONObject ToJson()
            {
                JSONObject res = new JSONObject();
                res.Add(CodeKey, FittingCode);
                JSONArray upperInc = new JSONArray();
                upperInc.Add(UpperInc.X);
                upperInc.Add(UpperInc.Y);
                res.Add(UpperIncrementKey, upperInc);
                JSONArray soleInc = new JSONArray();
                soleInc.Add(SoleInc.X);
                soleInc.Add(SoleInc.Y);
                res.Add(SoleIncrementKey, soleInc);
                return res;
            }

            internal bool FromJson(JSONObject node)
            {
                // The code is assigned before the array checks. A false return can therefore leave
                // a fitting with a code but partly read increments.
                FittingCode = node[CodeKey];
                var ninc = node[UpperIncrementKey];
                if (!ninc.IsArray)
                {
                    return false;
                }
                UpperInc.X = ninc[0];
                UpperInc.Y = ninc[1];
                var sinc = node[SoleIncrementKey];
                if (!sinc.IsArray)
                {
                    return false;
                }
                SoleInc.X = sinc[0];
                SoleInc.Y = sinc[1];
                return true;
            }
        }

        /// <summary>
        /// The sample size is tracked by name, not by reference, so lookups go through GetSizeItem
        /// and renames must update it.
        /// </summary>
        private string m_sampleSize;
        public const string TemplatesFolder = "GradingTableTemplates";
        public const string TemplatesExtension = ".json";
        private const string SampleSizeKey = "sample_size";
        private const string SizesKey = "sizes";
        private const string UpperIncreaseKey = "upper_increase";
        private const string SoleIncreaseKey = "sole_increase";
        private const string FittingsKey = "fittings";

        public List<SizeItem> Sizes { get { return m_sizes; } }
        private List<SizeItem> m_sizes = new List<SizeItem>();
        public List<GradeGroup> Groups { get { return m_groups; } }
        private List<GradeGroup> m_groups = new List<GradeGroup>();

        public Dictionary<string, Fitting> Fittings
        {
            get
            {
                return m_fittings;
            }
            private set
            {
                m_fittings = value;
            }
        }

        public string SampleSizeName { get => m_sampleSize; set => m_sampleSize = value; }
        public Point2d UpperIncrease { get; set; }
        public Point2d SoleIncrease { get; set; }

        private Dictionary<string, Fitting> m_fittings = new Dictionary<string, Fitting>();

        internal GradeTable()
        {
        }

        internal GradeTable(SizeItem sampleSize, Point2d upperInc, Point2d soleInc)
        {
            m_sampleSize = sampleSize.Name;
            m_sizes.Add(sampleSize);
            UpperIncrease = upperInc;
            SoleIncrease = soleInc;
        }

        public void RemoveSize(int index)
        {
            // The item is captured before removal so its name can be dropped from every group. An
            // out-of-range index throws from the list.
            SizeItem size = m_sizes[index];
            m_sizes.RemoveAt(index);
            foreach (var group in Groups)
            {
                group.RemoveSize(size.Name);
            }
        }

        public SizeItem GetSizeItem(string sizename)
        {
            // Any fitting suffix is split off first, so a name carrying a fitting still matches
            // its base size. Returns null when no size has that exact name.
            sizename = GradeProcessor.SplitSizeAndFitting(sizename).Item1;
            return m_sizes.Find(x => x.Name == sizename);
        }

        public SizeItem GetSampleSizeItem()
        {
            return GetSizeItem(m_sampleSize);
        }

        public SizeItem GetLongerSize()
        {
            if (m_sizes.Count == 0)
            {
                return null;
            }
            var currentSize = m_sizes[0];
            foreach (var size in m_sizes)
            {
                // Strict comparison keeps the first of several equal maxima. GetWiderSize does the
                // same on width.
                if (size.UpperLength > currentSize.UpperLength)
                {
                    currentSize = size;
                }
            }
            return currentSize;
        }

        public SizeItem GetWiderSize()
        {
            if (m_sizes.Count == 0)
            {
                return null;
            }
            var currentSize = m_sizes[0];
            foreach (var size in m_sizes)
            {
                if (size.UpperWidth > currentSize.UpperWidth)
                {
                    currentSize = size;
                }
            }
            return currentSize;
        }

        public int GetSizeIndex(string sizename)
        {
            sizename = GradeProcessor.SplitSizeAndFitting(sizename).Item1;
            // Returns -1 when the name is not found. Callers that index Sizes with the result need
            // the name to exist.
            return m_sizes.FindIndex(x => x.Name == sizename);
        }

        public bool CanRenameSize(string oldSizeName, string newSizeName)
        {
            if (GetSizeItem(newSizeName) != null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Steps run in order: the new name must be free, the old size must exist, the item is
        /// renamed, and the sample name follows. Then each group has its mapping moved to the new
        /// key.
        /// </summary>
        public bool RenameSize(string oldSizeName, string newSizeName)
        {
            if (GetSizeItem(newSizeName) != null)
            {
                return false;
            }
            var oldSize = GetSizeItem(oldSizeName);
            if (oldSize == null)
            {
                return false;
            }
            oldSize.Rename(newSizeName);

            if (oldSizeName == SampleSizeName)
            {
                SampleSizeName = newSizeName;
            }

            foreach (var group in m_groups)
            {
                // The mapping is read before RemoveSize so it can be re-added under the new name.
                // ReplaceMappedSize then updates references held as mapped values.
                var sizeAndFitting = group.GetMappedSize(oldSizeName);
                group.RemoveSize(oldSizeName);
                group.AddSize(newSizeName, sizeAndFitting);
                group.ReplaceMappedSize(oldSizeName, newSizeName);
            }
            return true;
        }

        /// <summary>
        /// Parameters for CreateNumberBasedSizeRun. The sizes are numeric, each run step adds
        /// Increase to the size number, and UpperIncrease and SoleIncrease are the (length, width)
        /// change per step.
        /// </summary>
        public struct TableCreationArgs
        {
            public string PresetName;
            public string SizeSuffix;
            public double SampleSize;
            public double Increase;
            public double MinSize;
            public double MaxSize;
            public Point2d UpperIncrease;
            public Point2d SoleIncrease;
            public Point2d SampleUpperSize;
            public Point2d SampleSoleSize;
        }

        internal static GradeTable CreateNumberBasedSizeRun(TableCreationArgs args)
        {
            var table = new GradeTable();
            // Equal bounds return an empty table with no sample name set.
            if (args.MinSize == args.MaxSize)
            {
                return table;
            }
            var sampleSize = new SizeItem(args.SampleSize.ToString() + args.SizeSuffix, args.SampleUpperSize, args.SampleSoleSize, args.UpperIncrease, args.SoleIncrease);
            sampleSize.SetSampleSizeColor();
            table.SampleSizeName = sampleSize.Name;
            table.UpperIncrease = args.UpperIncrease;
            table.SoleIncrease = args.SoleIncrease;
            SizeItem size;
            Point2d up = args.SampleUpperSize;
            Point2d sole = args.SampleSoleSize;
            // The run walks down from the sample one Increase at a time, subtracting the
            // increments at each step. Both loops end only when Increase is positive.
            var i = args.SampleSize - args.Increase;
            while (i >= args.MinSize)
            {
                up.X -= args.UpperIncrease.X;
                up.Y -= args.UpperIncrease.Y;
                sole.X -= args.SoleIncrease.X;
                sole.Y -= args.SoleIncrease.Y;
                size = new SizeItem(i.ToInvariantString() + args.SizeSuffix, up, sole, args.UpperIncrease, args.SoleIncrease);
                table.Sizes.Add(size);
                i -= args.Increase;
            }

            // The downward run was built largest first, so it is reversed to ascending before the
            // sample and the upward run are appended. For example, sample 40, Increase 0.5, range
            // 39 to 41 gives 39, 39.5, 40, 40.5, 41.
            table.Sizes.Reverse();
            table.Sizes.Add(sampleSize);

            up = args.SampleUpperSize;
            sole = args.SampleSoleSize;
            i = args.SampleSize + args.Increase;
            while (i <= args.MaxSize)
            {
                up.X += args.UpperIncrease.X;
                up.Y += args.UpperIncrease.Y;
                sole.X += args.SoleIncrease.X;
                sole.Y += args.SoleIncrease.Y;
                size = new SizeItem(i.ToInvariantString() + args.SizeSuffix, up, sole, args.UpperIncrease, args.SoleIncrease);
                table.Sizes.Add(size);
                i += args.Increase;
            }
            // The final order is by upper length, with ties broken by the size name read as a
            // number.
            table.Sizes.Sort(SizeComparer);
            return table;
        }


        private static int SizeComparer(SizeItem fst, SizeItem snd)
        {
            int comparison = fst.UpperLength.CompareTo(snd.UpperLength);
            if (comparison == 0)
            {
                double fstSize = fst.Name.ToDouble();
                double sndSize = snd.Name.ToDouble();
                comparison = fstSize.CompareTo(sndSize);
            }
            return comparison;
        }

        public SizeItem CreateNewSize(string name, int index)
        {
            // The sample must be found, or indexing with -1 throws. The new size's dimensions are
            // stepped from the sample toward the insertion index using the increments of the sizes
            // in between.
            var sampleIndex = GetSizeIndex(SampleSizeName);
            var sampleSize = Sizes[sampleIndex];
            Point2d sampleUpperSize = new Point2d(sampleSize.UpperLength, sampleSize.UpperWidth);
            Point2d sampleSoleSize = new Point2d(sampleSize.SoleLength, sampleSize.SoleWidth);
            // Inserting at or before the sample subtracts increments from sampleIndex down to
            // index inclusive. For example, with the sample at 2, inserting at 2 subtracts the
            // sample's own increment once, giving a size one step below the sample, which then
            // moves to index 3.
            if (index <= sampleIndex)
            {
                for (int i = sampleIndex; i >= index; --i)
                {
                    var size = Sizes[i];
                    sampleUpperSize.X -= size.UpperIncrement.X;
                    sampleUpperSize.Y -= size.UpperIncrement.Y;
                    sampleSoleSize.X -= size.SoleIncrement.X;
                    sampleSoleSize.Y -= size.SoleIncrement.Y;
                }
            }
            else
            {
                // Inserting after the sample adds the increments of sizes sampleIndex through
                // index - 1. For example, with the sample at 2, inserting at 3 adds Sizes[2]'s
                // increment.
                for (int i = sampleIndex; i < index; ++i)
                {
                    var size = Sizes[i];
                    sampleUpperSize.X += size.UpperIncrement.X;
                    sampleUpperSize.Y += size.UpperIncrement.Y;
                    sampleSoleSize.X += size.SoleIncrement.X;
                    sampleSoleSize.Y += size.SoleIncrement.Y;
                }
            }
            // The new size carries the table's default increments, not those of its neighbours.
            var newSize = new SizeItem(name, sampleUpperSize, sampleSoleSize, UpperIncrease, SoleIncrease);
            m_sizes.Insert(index, newSize);
            return newSize;
        }

        public void ImportSizes(List<SizeItem> sourceSizes)
        {
            // The list is replaced by a new list over the same items. Groups and the sample name
            // are left unchanged.
            m_sizes = new List<SizeItem>(sourceSizes);
        }

        /// <summary>
        /// Derives per-unit increments for archives that predate stored increases. It uses the
        /// first size whose name parses as a number different from the sample's number.
        /// </summary>
        private Tuple<Point2d, Point2d> RecomputeIncrement()
        {
            var sampleSize = m_sampleSize.ToDouble(double.NaN);
            int sizeIndex = -1;
            double maxSize = double.NaN;
            // Sizes whose names do not parse to a number, or parse to the sample's number, are
            // skipped. If none remain, the current increases are returned unchanged.
            while (double.IsNaN(maxSize) || maxSize == sampleSize)
            {
                sizeIndex++;
                if (sizeIndex >= m_sizes.Count)
                {
                    return new Tuple<Point2d, Point2d>(UpperIncrease, SoleIncrease);
                }
                maxSize = m_sizes[sizeIndex].Name.ToDouble(double.NaN);
            }

            // The dimension difference is divided by the size-number difference. For example,
            // sample "40" at upper length 260 and first size "38" at 253.4 give reg = 1 / (38 -
            // 40) = -0.5 and an increment of (253.4 - 260) * -0.5 = 3.3. A non-numeric sample name
            // makes sampleSize NaN, so reg and the increments become NaN.
            double reg = 1.0 / (maxSize - sampleSize);
            var sampleGradeItem = GetSampleSizeItem();
            var maxSizeItem = m_sizes[sizeIndex];
            var upinc_x = (maxSizeItem.UpperLength - sampleGradeItem.UpperLength) * reg;
            var upinc_y = (maxSizeItem.UpperWidth - sampleGradeItem.UpperWidth) * reg;
            Point2d upinc = new Point2d(upinc_x, upinc_y);

            var soleinc_x = (maxSizeItem.SoleLength - sampleGradeItem.SoleLength) * reg;
            var soleinc_y = (maxSizeItem.SoleWidth - sampleGradeItem.SoleWidth) * reg;
            Point2d soleinc = new Point2d(soleinc_x, soleinc_y);

            return new Tuple<Point2d, Point2d>(upinc, soleinc);
        }

        public void Regenerate()
        {
            var sampleGradeItem = GetSampleSizeItem();
            // The sample's current dimensions are the anchor, so the sample keeps its values and
            // every other size is rebuilt around it.
            RegenSizesFromIncrements(sampleGradeItem.UpperSize, sampleGradeItem.SoleSize);
        }

        public void RegenSizesFromIncrements(Point2d sampleUpperSize, Point2d sampleSoleSize)
        {
            int sampleIndex = GetSizeIndex(m_sampleSize);
            // Walks back from the sample to index 0, subtracting the increments of the sizes
            // before it, to find the first size's dimensions.
            for (int i = sampleIndex - 1; i >= 0; --i)
            {
                sampleUpperSize.X -= Sizes[i].UpperIncrement.X;
                sampleUpperSize.Y -= Sizes[i].UpperIncrement.Y;
                sampleSoleSize.X -= Sizes[i].SoleIncrement.X;
                sampleSoleSize.Y -= Sizes[i].SoleIncrement.Y;
            }

            // Sizes[0] is written directly. The list must not be empty.
            Sizes[0].UpperLength = sampleUpperSize.X;
            Sizes[0].UpperWidth = sampleUpperSize.Y;
            Sizes[0].SoleLength = sampleSoleSize.X;
            Sizes[0].SoleWidth = sampleSoleSize.Y;

            // Each size becomes the previous size plus the previous size's increment. The sample
            // item is never written, so sizes after it build on its stored values. For example,
            // with the sample at index 2 and length 260, and increments 4 at Sizes[0] and 5 at
            // Sizes[1], the lengths become 251, 255, 260.
            for (int i = 1; i < Sizes.Count; ++i)
            {
                var gradeItem = Sizes[i];
                if (gradeItem.Name == m_sampleSize)
                {
                    continue;
                }
                gradeItem.UpperLength = Sizes[i - 1].UpperLength + Sizes[i - 1].UpperIncrement.X;
                gradeItem.UpperWidth = Sizes[i - 1].UpperWidth + Sizes[i - 1].UpperIncrement.Y;
                gradeItem.SoleLength = Sizes[i - 1].SoleLength + Sizes[i - 1].SoleIncrement.X;
                gradeItem.SoleWidth = Sizes[i - 1].SoleWidth + Sizes[i - 1].SoleIncrement.Y;
            }
        }

        internal GradeGroup GetGroup(string groupName)
        {
            // Returns the first group with that name, or null.
            var groupIndex = m_groups.FindIndex(x => x.Name == groupName);
            if (groupIndex > -1)
            {
                return m_groups[groupIndex];
            }
            return null;
        }

        /// <summary>
        /// Fields are read in the same order Write emits them, and the data is appended to the
        /// existing lists, so this is meant for a freshly constructed table.
        /// </summary>
        internal void Read(IInputArchive archive, int version)
        {
            m_sampleSize = archive.ReadString();
            var nSizes = archive.ReadInt();
            for (int i = 0; i < nSizes; ++i)
            {
                var size = new SizeItem();
                size.Read(archive, version);
                if (size.Name == m_sampleSize)
                {
                    // The sample size's color is only applied here, because the sample is only
                    // known by the name read first.
                    size.SetSampleSizeColor();
                }
                m_sizes.Add(size);
            }
            var nGroups = archive.ReadInt();
            for (int i = 0; i < nGroups; ++i)
            {
                var group = new GradeGroup();
                group.Read(archive, version);
                m_groups.Add(group);
            }
            // Archives from Version2018R1 on carry the increases and fittings. Older ones have
            // increments derived from the sizes instead.
            if (version >= Persistency.Version2018R1)
            {
                // Point2d is a struct, so reusing p for several assignments stores separate
                // copies.
                var p = new Point2d();
                p.X = archive.ReadDouble();
                p.Y = archive.ReadDouble();
                UpperIncrease = p;

                p.X = archive.ReadDouble();
                p.Y = archive.ReadDouble();
                SoleIncrease = p;

                int nFitting = archive.ReadInt();
                for (int i = 0; i < nFitting; ++i)
                {
                    var fitting = new Fitting();
                    fitting.FittingCode = archive.ReadString();
                    p.X = archive.ReadDouble();
                    p.Y = archive.ReadDouble();
                    fitting.UpperInc = p;
                    p.X = archive.ReadDouble();
                    p.Y = archive.ReadDouble();
                    fitting.SoleInc = p;
                    // A duplicate fitting code in the archive makes Dictionary.Add throw.
                    Fittings.Add(fitting.FittingCode, fitting);
                }
            }
            else
            {
                var increments = RecomputeIncrement();
                UpperIncrease = increments.Item1;
                SoleIncrease = increments.Item2;
            }
        }

        /// <summary>
        /// Always writes the full layout, including increases and fittings, in the order Read
        /// expects for Version2018R1 and later.
        /// </summary>
        internal void Write(IOutputArchive archive)
        {
            archive.WriteString(SampleSizeName);
            archive.WriteInt(m_sizes.Count);
            foreach (var size in m_sizes)
            {
                size.Write(archive);
            }
            archive.WriteInt(m_groups.Count);
            foreach (var group in m_groups)
            {
                group.Write(archive);
            }
            archive.WriteDouble(UpperIncrease.X);
            archive.WriteDouble(UpperIncrease.Y);

            archive.WriteDouble(SoleIncrease.X);
            archive.WriteDouble(SoleIncrease.Y);

            archive.WriteInt(Fittings.Count);
            foreach (var pair in Fittings)
            {
                archive.WriteString(pair.Key);
                archive.WriteDouble(pair.Value.UpperInc.X);
                archive.WriteDouble(pair.Value.UpperInc.Y);
                archive.WriteDouble(pair.Value.SoleInc.X);
                archive.WriteDouble(pair.Value.SoleInc.Y);
            }
        }

        public static List<string> GetTemplateNames()
        {
            List<string> templateNames = new List<string>();
            // Lists the .json files in the templates subfolder of the user folder and returns
            // their names without extension. Those names are what ReadTemplateFile takes.
            var files = Directory.GetFiles(Utility.AcquireDirFromUserFolder(TemplatesFolder, false), "*" + TemplatesExtension);
            foreach (var file in files)
            {
                templateNames.Add(Path.GetFileNameWithoutExtension(file));
            }
            return templateNames;
        }

        /// <summary>
        /// Returns null, with a log entry, when the file is missing, the JSON root is not an
        /// object, the template content is rejected, or reading throws.
        /// </summary>
        public static GradeTable ReadTemplateFile(string name)
        {
            string templatePath = Path.Combine(Utility.AcquireDirFromUserFolder(TemplatesFolder, false), name + TemplatesExtension);
            if (!File.Exists(templatePath))
            {
                Logger.Error("No grade table template with this name");
                return null;
            }
            try
            {
                using (StreamReader reader = File.OpenText(templatePath))
                {
                    string jsonString = reader.ReadToEnd();
                    var jsonNode = JSON.Parse(jsonString);
                    if (!jsonNode.IsObject)
                    {
                        Logger.Error("Invalid json in grade table template");
                        return null;
                    }
                    var table = new GradeTable();
                    if (!table.FromJsonTemplate(jsonNode.AsObject))
                    {
                        Logger.Error("Invalid json in grade table template");
                        return null;
                    }
                    return table;
                }
            }
            catch (System.Exception ex)
            {
                Rhino.RhinoApp.WriteLine("Error while reading table template");
                Logger.Error("Exception reading table template: " + ex.Message + "\n" + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Writes the same keys FromJsonTemplate reads, so a table saved this way loads back as a
        /// template.
        /// </summary>
        public JSONNode ToJSONTemplate()
        {
            JSONObject root = new JSONObject();
            root.Add(SampleSizeKey, SampleSizeName);

            JSONArray sizesArray = new JSONArray();
            foreach (SizeItem size in m_sizes)
            {
                sizesArray.Add(size.ToJson());
            }
            root.Add(SizesKey, sizesArray);

            JSONArray upperIncArray = new JSONArray();
            upperIncArray.Add(UpperIncrease.X);
            upperIncArray.Add(UpperIncrease.Y);
            root.Add(UpperIncreaseKey, upperIncArray);

            JSONArray soleIncArray = new JSONArray();
            soleIncArray.Add(SoleIncrease.X);
            soleIncArray.Add(SoleIncrease.Y);
            root.Add(SoleIncreaseKey, soleIncArray);

            var fittingsNode = new JSONArray();
            foreach (var pair in Fittings)
            {
                fittingsNode.Add(pair.Value.ToJson());
            }
            root.Add(FittingsKey, fittingsNode);

            return root;
        }

        private bool FromJsonTemplate(JSONObject jsonObj)
        {
            // The sample name is taken as given. It is not checked against the sizes that follow.
            SampleSizeName = jsonObj[SampleSizeKey];
            var sizesNode = jsonObj[SizesKey];
            if (!sizesNode.IsArray)
            {
                Logger.Error("Wrong format for sizes");
                return false;
            }
            // Entries that are not objects, or that the size item rejects, are skipped silently
            // rather than failing the template.
            foreach (JSONNode sizeNode in sizesNode.AsArray.Values)
            {
                if (false == sizeNode.IsObject)
                {
                    continue;
                }
                SizeItem size = new SizeItem();
                if (size.FromJson(sizeNode.AsObject))
                {
                    Sizes.Add(size);
                }
            }

            var upperIncNode = jsonObj[UpperIncreaseKey];
            if (!upperIncNode.IsArray)
            {
                Logger.Error("Wrong format for increases");
                return false;
            }
            // Each increase array must exist as an array, or the whole template is rejected. Only
            // its first two entries are used, as x and y.
            UpperIncrease = new Point2d(upperIncNode[0], upperIncNode[1]);

            var soleIncNode = jsonObj[SoleIncreaseKey];
            if (!soleIncNode.IsArray)
            {
                Logger.Error("Wrong format for increases");
                return false;
            }
            SoleIncrease = new Point2d(soleIncNode[0], soleIncNode[1]);

            // The fittings key is required. A template without it returns false.
            var fittingsNode = jsonObj[FittingsKey];
            if (!fittingsNode.IsArray)
            {
                Logger.Error("Wrong format for fittings");
                return false;
            }
            foreach (JSONNode fittingNode in fittingsNode.AsArray.Values)
            {
                if (!fittingNode.IsObject)
                {
                    continue;
                }
                Fitting fitting = new Fitting();
                if (fitting.FromJson(fittingNode.AsObject))
                {
                    // When a fitting code repeats, the first entry wins and later ones are
                    // ignored.
                    if (!Fittings.ContainsKey(fitting.FittingCode))
                    {
                        Fittings.Add(fitting.FittingCode, fitting);
                    }
                }
            }
            return true;
        }
    }
}
