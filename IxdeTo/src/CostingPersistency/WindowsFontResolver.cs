using PdfSharp.Fonts;
using System;
using System.Linq;
using Rhino;
using System.IO;
using PdfSharp.Drawing;
using IxdeTo;

/// <summary>
/// this font resolver allows PdfSharp to load Arial and Consolas fonst from the standard Windows Fonts folder.
/// This is necessary in the Rhino enviroment since Rhino does not register locally installed fonts when it launches.
/// If we did not provide this wraper, PdfSharp would throw ana exception when trying to access Arial or Consolas
/// </summary>
///

namespace CostingPersistency
{
    /// <summary>
    /// Looks only in the fixed Windows fonts folder, and uses Arial.ttf when the requested face
    /// cannot be loaded.
    /// </summary>
    public class WindowsFontResolver : IFontResolver
    {
        private const string FontFolder = @"C:\Windows\Fonts";
        private const string ArialFontFile = @"C:\Windows\Fonts\Arial.ttf";

        /// <summary>
        /// Any error is translated and written to the Rhino command line. The data, possibly
        /// Arial's, is still returned.
        /// </summary>
        public byte[] GetFont(string faceName)
        {
            string err;
            var data = GetFont(faceName, out err);
            if (!string.IsNullOrEmpty(err)) RhinoApp.WriteLine(I18n.Tr(err));
            return data;
        }


        /// <summary>
        /// The family name is used as the face name, so GetFont gets for example "Arial" and looks
        /// for Arial.ttf. bold and italic are passed as PdfSharp's simulation flags, so one file
        /// serves every style.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            return new FontResolverInfo(familyName, bold, italic);
        }

        public byte[] GetFont(string faceName, out string error)
        {
            error = "";
            string normalizedFontName = Path.Combine(FontFolder, faceName + ".ttf");
            string normalizedFontName2 = Path.Combine(FontFolder, faceName.Replace(" ", "") + ".ttf");

            // normalize the font name and check if it exists in the fonts folder
            bool customLoadException = false;
            // Order of checks: an exact .ttf, then a .ttc with spaces removed from the name, then
            // the Arial fallback. The .ttf lookup keeps spaces in the name. If none of these files
            // exist, the path still points to the missing .ttf and opening it throws.
            if (File.Exists(normalizedFontName))
            {
                normalizedFontName = Path.Combine(FontFolder, faceName + ".ttf");
            }
            else if (File.Exists(Path.Combine(FontFolder, faceName.Replace(" ", "") + ".ttc")))
            {
                normalizedFontName = LoadFromTTC(faceName, out error);
                if (normalizedFontName == null)
                {
                    customLoadException = true;
                }
            }
            else if (File.Exists(ArialFontFile))
            {
                customLoadException = true;
            }
            if (customLoadException)
            {
                normalizedFontName = ArialFontFile;
                // Replaces any error text returned by LoadFromTTC.
                error = @"Could not load '" + faceName + @"' font";
            }

            // try to open the font file and assign it to a byte array
            byte[] data = null;
            XFontSource fontsource = null;
            if (!string.IsNullOrEmpty(normalizedFontName))
            {
                using (Stream stream = new FileStream(normalizedFontName, FileMode.Open, FileAccess.Read))
                {
                    data = new byte[stream.Length];
                    stream.Read(data, 0, (int)stream.Length);
                }
                // The parsed source is used here only to see whether parsing produced a result.
                fontsource = XFontSource.CreateCompiledFont(data);
            }
            // The fallback has already read Arial, so the result is returned with the error set.
            if (customLoadException)
            {
                return data;
            }

            // this should be a last resort, try to load the standard Arial font
            if (data == null || fontsource == null)
            {
                error = @"Could not load '" + faceName + @"' font";
                normalizedFontName = ArialFontFile;
                using (Stream stream = new FileStream(normalizedFontName, FileMode.Open, FileAccess.Read))
                {
                    data = new byte[stream.Length];
                    stream.Read(data, 0, (int)stream.Length);
                }
            }

            return data;
        }

        /// <summary>
        /// Extracts the collection into %UserProfile%\Temp\&lt;faceName&gt;. Returns null when
        /// extraction fails or when no extracted file matches.
        /// </summary>
        private string LoadFromTTC(string faceName, out string error)
        {
            error = "";

            // Step 1) create folder in temporary directory
            string outputPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Temp", faceName);
            // The folder is emptied first because File.Move throws if the target .ttf already
            // exists from an earlier run.
            if (Directory.Exists(outputPath))
            {
                Directory.Delete(outputPath, true);
            }
            Directory.CreateDirectory(outputPath);


            // Step 1) copy the .ttc file into the temp folder
            string normalizedFontName = faceName.Replace(" ", "");
            File.Copy(Path.Combine(FontFolder, normalizedFontName + ".ttc"), Path.Combine(outputPath, normalizedFontName + ".ttc"), true);

            // Step 2) use the third party library ttconvert to split the ttc file into several ttf files
            ushort offset = 0x3;   // Microsoft       Unicode 
            ushort index = 0x409;  // English (United States) on Microsoft Platform

            var convert = new TTC2TTFConvert(Path.Combine(outputPath, normalizedFontName + ".ttc"), outputPath, offset, index);
            // Because of short-circuiting, SimpleSplit runs only after FullDataSplit succeeds.
            // Both must succeed.
            if ((!convert.FullDataSplit()) || (!convert.SimpleSplit()))
            {
                error = "Cannot extract font from TTC file.";
                return null;
            }

            // Step 3) rename the font file in the temp folder so it matches the given font name
            bool fontFound = false;
            // Takes the first "<n>-<faceName>.ttf" with n from 1, using the name with its spaces.
            for (int num = 1; num <= convert.NumFonts; num++)
            {
                if (File.Exists(Path.Combine(outputPath, $"{num}-{faceName}.ttf")))
                {
                    File.Move(Path.Combine(outputPath, $"{num}-{faceName}.ttf"), Path.Combine(outputPath, faceName + ".ttf"));
                    fontFound = true;
                    break;
                }
            }
            if (!fontFound)
            {
                return null;
            }
            return Path.Combine(outputPath, faceName + ".ttf");
        }


    }
}
