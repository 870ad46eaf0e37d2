/*
 * Imports a pattern into a Rhino document from a shoe file or a plain pattern file. A shoe file is
 * a compound file, and LoadFile copies its "pattern/pattern.pat" stream into a temporary file.
 * ReadShoeFormat parses that copy into a PatternModel with XmlPatternReader, builds geometry from
 * it with PatternModelBuilder, then deletes the copy. ReadPatFormat runs the same read-and-build
 * steps directly on the file path.
 */
namespace JPatternImport {

    using System;
    using System.IO;
    using Rhino;
    using OpenMcdf;

    class ShoeImporter {
        /// <summary>
        /// Path given to the constructor, used as the shoe or pattern file depending on which Read
        /// method is called.
        /// </summary>
        string m_FileName;

        public ShoeImporter(string filename) {
            m_FileName = filename;
        }

        public bool ReadShoeFormat(RhinoDoc doc) {
            var rc = true;
            string patFile = LoadFile(m_FileName);
            // An empty path means extraction failed or the storage was absent, so no temporary
            // file exists to read or delete.
            if (String.IsNullOrEmpty(patFile)) {
                return false;
            }

            //Read pattern
            PatternModel model = new PatternModel(doc);
            XmlPatternReader reader = new XmlPatternReader(model);
            if (reader.InputFile(patFile)) {
                //Build geometry
                PatternModelBuilder builder = new PatternModelBuilder(doc, model);
                // Only a failed Build makes the result false; if InputFile returns false, the
                // method still returns true.
                if (!builder.Build()) {
                    rc = false;
                }
                else if (model.FormatVersion != "") {
                    RhinoApp.WriteLine("Shoe Format Version: " + model.FormatVersion);
                }
            }
            // Removes the temporary copy made by LoadFile once reading and building return.
            File.Delete(patFile);
            return rc;
        }

        public bool ReadPatFormat(RhinoDoc doc) {
            var rc = true;
            //Read pattern
            PatternModel model = new PatternModel(doc);
            XmlPatternReader reader = new XmlPatternReader(model);
            if (reader.InputFile(m_FileName)) {
                //Build geometry
                PatternModelBuilder builder = new PatternModelBuilder(doc, model);
                if (!builder.Build()) {
                    rc = false;
                }
            }
            return rc;
        }

        string LoadFile(string fileName) {
            //Open shoe file
            using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
                try {
                    //Extract pattern file from shoe file
                    CFStorage root = new CompoundFile(fileStream).RootStorage;
                    string storageName = "pattern";
                    CFStorage storage = root.GetStorage(storageName);
                    if (storage != null) {
                        byte[] data = storage.GetStream(@"pattern.pat").GetData();
                        // GetTempFileName creates an empty file, which is why FileMode.Open
                        // succeeds on it.
                        string tempFileName = Path.GetTempFileName();
                        FileStream tempStream = new FileStream(tempFileName, FileMode.Open, FileAccess.Write);
                        if (tempStream != null) {
                            tempStream.Write(data, 0, data.Length);
                            tempStream.Flush();
                            tempStream.Close();
                            return tempFileName;
                        }
                    }
                }
                catch (Exception ex) {
                    Eto.Forms.MessageBox.Show("Corrupted shoe file! \nInternal error: " + ex.Message,
                        "Corrupt file error", Eto.Forms.MessageBoxButtons.OK, Eto.Forms.MessageBoxType.Error,
                        Eto.Forms.MessageBoxDefaultButton.Default);
                }
            }
            return "";
        }
    }
}
