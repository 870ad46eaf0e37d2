using System;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;
using PdfSharp.Drawing;
using CostingPersistency;
using Rhino;

#nullable enable

namespace IxdeTo
{
    /// <summary>
    /// Maps font requests to macOS system font files for PDF export.
    /// </summary>
    public class MacFontResolver : IFontResolver
    {
        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            if (familyName.StartsWith("Arial"))
            {
                // Arial requests are served by the system SFNS font.
                return new FontResolverInfo("SFNS", bold, italic);
            }
            return new FontResolverInfo(familyName, bold, italic);
        }

        /// <summary>
        /// Searches in order: Fonts .ttf, Fonts .ttc, Supplemental .ttf, Supplemental .ttc, then
        /// SFNS.
        /// </summary>
        public byte[]? GetFont(string faceName)
        {
            string location = "";
            // Assumes mac has some pre-installed fonts that it can switch to as necessary
            if (File.Exists($"/System/Library/Fonts/{faceName}.ttf")) // most fonts are here
            {
                location = Path.GetFullPath($"/System/Library/Fonts/{faceName}.ttf");
            }
            else if (File.Exists($"/System/Library/Fonts/{faceName.Replace(" ","")}.ttc")) // some fonts are here
            {
                location = LoadFromTTC(faceName, false);
            }
            else if (File.Exists($"/System/Library/Fonts/Supplemental/{faceName}.ttf")) // some fonts are here
            {
                location = Path.GetFullPath($"/System/Library/Fonts/Supplemental/{faceName}.ttf");
            }
            else if (File.Exists($"/System/Library/Fonts/Supplemental/{faceName.Replace(" ", "")}.ttc")) // some fonts are here
            {
                location = LoadFromTTC(faceName, true);
            }
            else if (File.Exists("/System/Library/Fonts/SFNS.ttf")) // some fonts are here
            {
                location = "/System/Library/Fonts/SFNS.ttf";
            }

            byte[]? fontBytes = null;
            XFontSource fontSource = null;
            if (!string.IsNullOrEmpty(location))
            {
                // Open the font file and read it into a memory stream
                using (FileStream fs = new FileStream(location, FileMode.Open, FileAccess.Read))
                {
                    // Get the font file as a byte array
                    fontBytes = new byte[fs.Length];
                    fs.Read(fontBytes, 0, (int)fs.Length);
                }
                // Convert the byte array into a font source
                fontSource = XFontSource.CreateCompiledFont(fontBytes);
            }            
            // This is a hack to make the preexisting code work the same as mac
            if (fontBytes == null || string.IsNullOrEmpty(fontSource.FontName))
            {
                RhinoApp.WriteLine($"Could not load '{faceName}' font");
                location = "/System/Library/Fonts/SFNS.ttf";
                // Open the font file and read it into a memory stream
                using (FileStream fs = new FileStream(location, FileMode.Open, FileAccess.Read))
                {
                    // Get the font file as a byte array
                    fontBytes = new byte[fs.Length];
                    fs.Read(fontBytes, 0, (int)fs.Length);
                }
            }
            
            return fontBytes;
        }

        /// <summary>
        /// Copied from CostingPersistency's WordToPdfConverter.MacFontResolver.LoadFromTTC
        /// </summary>
        private string LoadFromTTC(string faceName, bool supplemental)
        {
            // If this function is failing, it's possible Mac's file system blocked read access to the file its trying to reach
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Temp", faceName);
            // The folder is cleared first so files left by an earlier split can't be picked up or
            // block the move.
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
            Directory.CreateDirectory(directory);
            var fontName = faceName.Replace(" ", "");
            File.Copy
            (
                supplemental ? $"/System/Library/Fonts/Supplemental/{fontName}.ttc" : $"/System/Library/Fonts/{fontName}.ttc",
                Path.Combine(directory, $"{fontName}.ttc"), // File name in the new position
                true
            );
            // Open and convert the file into several .ttf files
            ushort platformID = 3;
            ushort encodingID = 0x0409;
            TTC2TTFConvert c = new TTC2TTFConvert(Path.Combine(directory, $"{fontName}.ttc"), directory, platformID, encodingID);
            if (!c.FullDataSplit() || !c.SimpleSplit())
            {
                RhinoApp.WriteLine("Cannot extract font from TTC file.");
                return null;
            }
            bool found = false;
            // Split files are numbered from 1; the first matching the face name is kept.
            for (uint i = 1; i <= c.NumFonts; ++i)
            {
                if (File.Exists(Path.Combine(directory, $"{i}-{faceName}.ttf")))
                {
                    File.Move(Path.Combine(directory, $"{i}-{faceName}.ttf"), Path.Combine(directory, $"{faceName}.ttf"));
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                return null; //font not available, fallback is initialized
            }
            return Path.Combine(directory, $"{faceName}.ttf");
        }
    }
}
