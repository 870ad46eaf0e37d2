using System;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Display;

namespace JPatternImport
{
    ///<summary>
    /// A FenreRio for supporting files from other CAD systems.
    ///</summary>
    public class JPatternImportPlugIn : Rhino.PlugIns.FileImportPlugIn
    {
        /// <summary>
        /// Indices stay -1 until AddFileTypes runs, so no index matches before registration.
        /// </summary>
        private int m_xgeomIndex = -1;
        private int m_crispinIndex = -1;
        private int m_pcutIndex = -1;
        private int m_dieIndex = -1;

        public JPatternImportPlugIn()
        {
            Instance = this;
        }

        ///<summary>Gets the only instance of the JPatternImportPlugIn plug-in.</summary>
        public static JPatternImportPlugIn Instance { get; private set; }

        protected override Rhino.PlugIns.FileTypeList AddFileTypes(FileReadOptions options)
        {
            var filelist = new Rhino.PlugIns.FileTypeList();

            m_xgeomIndex = filelist.AddFileType("XGeometry technical package (*.xgeom)", "xgeom");
            m_pcutIndex = filelist.AddFileType("Pcut files (*.pcut)", "pcut");
            m_crispinIndex = filelist.AddFileType("Crispin Shoe files (*.shoe, *.pat)", "shoe", "pat");
            m_dieIndex = filelist.AddFileType("ATOM Die files(*.die)", "die");

            return filelist;
        }

        private void MaximizeView(RhinoDoc doc)
        {
            foreach (RhinoView view in doc.Views)
            {
                // The Top viewport is matched by its English name or the Italian "Superiore", so
                // localized names differ otherwise.
                if (view.MainViewport.Name == "Top" || view.MainViewport.Name == "Superiore")
                {
                    view.Maximized = true;
                    break;
                }
            }
            // Zooms the active view even when no Top view was found.
            doc.Views.ActiveView.ActiveViewport.ZoomExtents();
        }

        protected override bool ReadFile(string filename, int index, RhinoDoc doc, FileReadOptions options)
        {
            string ext = System.IO.Path.GetExtension(filename).ToLower();

            //shoe and pat must using the same index
            if (ext == ".shoe" || ext == ".pat")
            {
                // One index covers both extensions, so the extension decides which Shoe reader
                // runs.
                index = m_crispinIndex;
            }

            // Both the chosen index and the extension must agree, so a renamed file with a
            // mismatched extension is rejected with false.
            if (index == m_xgeomIndex && ext == ".xgeom")  //xgeom
            {
                XGeomtryImporter xgeom = new XGeomtryImporter(filename);
                xgeom.Read(doc);
                // XGeometry and Crispin imports report success whatever they read; Pcut and Die
                // return their readers' result.
                return true;
            }
            else if (index == m_crispinIndex) //shoe
            {
                ShoeImporter shoe = new ShoeImporter(filename);
                // The watermark is added before reading, so it is there even if reading a .shoe or
                // .pat adds nothing.
                IxdeTo.Utility.WatermarkFile(doc, IxdeTo.I18n.Tr("The original file was created in CRISPIN"), 100);
                if (ext == ".shoe")
                    shoe.ReadShoeFormat(doc);
                else if (ext == ".pat")
                    shoe.ReadPatFormat(doc);
                return true;
            }
            else if (index == m_pcutIndex && ext == ".pcut") //pcut
            {
                PcutImporter pcut = new PcutImporter(filename);
                return pcut.Read(doc);
            }
            else if (index == m_dieIndex && ext == ".die") //die
            {
                DieImporter die = new DieImporter(filename);
                return die.Read(doc);
            }
            return false;
        }

        /// <summary>
        /// Loads at startup so the file types are offered in the import dialog before the plug-in
        /// is used.
        /// </summary>
        public override Rhino.PlugIns.PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            return base.OnLoad(ref errorMessage);
        }
    }

    /// <summary>
    /// Values are fixed because they are read and written as numbers; EndExtender and Null are
    /// negative markers outside the regular types.
    /// </summary>
    public enum EEntityType
    {
        /** The EndExtender class doesn't has type. and this type is only the special type useful when
        * read/write.*/
        EndExtender = -2,
        Null = -1, //Null class
        BaseLine = 0, //BaseLine class
        Point = 1, //Point interface
        Boundary = 2, //Boundary class
        Chain = 3, //Chain class
        Feature = 4, //Feature class
        Gimp = 5, //Gimp interface
        GradeCentre = 6, //GradeCentre interface
        Margin = 7, //Margin interface
        Marker = 8, //Marker interface
        Mirror = 9, //Mirror class
        Nest = 10, //Nest class
        Notch = 11, //Notch interface
        StabSet = 12, //StabSet interface
        Transformation = 13,//Transformation interface
        Offset = 14, //Offset class
        Rotation = 15, //Rotation class
        Construction = 16, //Construction class
        ZIP = 17 //Zip class
    }


}
