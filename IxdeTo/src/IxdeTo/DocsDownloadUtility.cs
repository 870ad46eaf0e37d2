/*
 * Keeps a local copy of the documentation current by comparing a remote version file with the one
 * stored beside the application. DownloadDocs downloads the remote version text to temp.txt and
 * parses both versions with Version. When the remote one is newer, or no valid local version
 * exists, it downloads the archive, extracts it to docs_new, replaces the docs folder, and moves
 * temp.txt into place as the new local version record. Errors go to the Rhino command line, and a
 * finally block deletes whatever temp version file and archive remain.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using Rhino;

namespace IxdeTo
{
    public static class DocsDownloadUtility
    {
        // Docs root folder
        private const string DocsHostUrl = "http://docs.vendor.example/files";
        /// <summary>
        /// These names are used both for the remote file and for the local copy in the
        /// application's parent folder.
        /// </summary>
        private const string DocsZip = "zalmedex.docs.zip";
        private const string DocsVersionTxt = "zalmedex.docs.version.txt";

        /// <summary>
        /// Streams the body of a GET request into localPath and overwrites any existing file;
        /// network and I/O exceptions are passed to the caller.
        /// </summary>
        private static async Task DownloadFileAsync(string remotePath, string localPath)
        {
            var request = (HttpWebRequest)WebRequest.Create(remotePath);
            request.Method = "GET";
            request.KeepAlive = false;

            using var response = (HttpWebResponse)await request.GetResponseAsync();
            using (Stream responseStream = response.GetResponseStream())
            using (var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await responseStream.CopyToAsync(fileStream);
            }
        }

        public static async Task DownloadDocs()
        {
            var remoteVersionFileUrl = $"{DocsHostUrl}/{DocsVersionTxt}";
            var remoteDocsArchiveUrl = $"{DocsHostUrl}/{DocsZip}";

            // Null when AppPath has no parent, in which case nothing is downloaded.
            var executableParentFolder = Directory.GetParent(Utility.AppPath)?.FullName;
            if (executableParentFolder == null)
            {
                Logger.Error("Download docs: could not find executable directory");
                return;
            }
            var localDocsVersionPath = Path.Combine(executableParentFolder, DocsVersionTxt);
            var localDocsArchivePath = Path.Combine(executableParentFolder, DocsZip);

            var remoteVersionTempPath = Path.Combine(executableParentFolder, "temp.txt");
            try
            {

                RhinoApp.WriteLine("Checking for Zalmedex Docs updates... ");
                await DownloadFileAsync(remoteVersionFileUrl, remoteVersionTempPath);
                var remoteVersion = Version.FromVersionString(File.ReadAllText(remoteVersionTempPath));

                // The -1.-1.-1 sentinel is invalid, so a missing local version file forces a
                // download.
                var localVersion = Version.FromVersionString($"{-1}.{-1}.{-1}");
                if (File.Exists(localDocsVersionPath))
                {
                    localVersion = Version.FromVersionString(File.ReadAllText(localDocsVersionPath));
                }

                if (!remoteVersion.IsValid())
                {
                    Logger.Error("Docs version file on the server is corrupted.");
                    RhinoApp.WriteLine("Docs version file on the server is corrupted.");
                }
                else
                {
                    // Example: remote 1.2.0 against local 1.1.9 differ in Minor by 1, so CompareTo
                    // is positive and the docs are refreshed.
                    if (!localVersion.IsValid() || remoteVersion.CompareTo(localVersion) > 0)
                    {
                        var tempFileName = "docs_new";

                        try
                        {
                            RhinoApp.WriteLine("Downloading docs...");
                            await DownloadFileAsync(remoteDocsArchiveUrl, localDocsArchivePath);
                        }
                        catch (Exception e)
                        {
                            RhinoApp.WriteLine(e.Message);
                        }

                        var newDocsPath = Path.Combine(executableParentFolder, tempFileName);
                        var oldDocsPath = Path.Combine(executableParentFolder, "docs");
                        // Extracting to a separate folder first means the old docs folder is
                        // deleted only after extraction has returned.
                        ZipFile.ExtractToDirectory(localDocsArchivePath, newDocsPath);

                        if (Directory.Exists(oldDocsPath)) { Directory.Delete(oldDocsPath, true); }
                        Directory.Move(newDocsPath, Path.Combine(executableParentFolder, "docs"));

                        if (File.Exists(localDocsVersionPath)) { File.Delete(localDocsVersionPath); }
                        // Moving the downloaded version text records the new version only after
                        // the docs folder is replaced, and leaves no temp file for the finally
                        // block.
                        File.Move(remoteVersionTempPath, localDocsVersionPath);
                    }
                }
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine(e.Message);
            }
            finally
            {
                // Runs after success, failure or no update, so temp.txt and the archive are never
                // left behind by a completed call.
                if (File.Exists(remoteVersionTempPath))
                {
                    File.Delete(remoteVersionTempPath);
                }
                if (File.Exists(localDocsArchivePath))
                {
                    File.Delete(localDocsArchivePath);
                }
            }
        }

        /// <summary>
        /// A three-part numeric version; a value of -1 in any part marks it invalid.
        /// </summary>
        internal class Version : IComparable<Version>
        {
            public const string UNKNOWN = "Unknown version";
            public int Major { get; private set; } = -1;
            public int Minor { get; private set; } = -1;
            public int Patch { get; private set; } = -1;

            /// <summary>
            /// The parts are assigned only if all three parse; "1.2.x" leaves all three at -1.
            /// </summary>
            public Version(string major, string minor, string patch)
            {
                if (int.TryParse(major, out var majorVersion) && int.TryParse(minor, out var minorVersion) &&
                    int.TryParse(patch, out var patchVersion))
                {
                    Major = majorVersion;
                    Minor = minorVersion;
                    Patch = patchVersion;
                }
            }

            public static Version FromVersionString(string versionStr)
            {
                // Exactly three dot-separated parts are required; "1.2" returns null. int.TryParse
                // accepts trailing whitespace, so a trailing newline in "1.2.3" still parses.
                var split = versionStr.Split('.');
                if (split.Length != 3)
                {
                    RhinoApp.WriteLine("Zalmedex Docs version file format unknown");
                    return null;
                }

                return new Version(split[0], split[1], split[2]);
            }

            /// <summary>
            /// Compares Major, then Minor, then Patch and returns the first difference, so 2.0.0
            /// against 1.9.9 gives 1.
            /// </summary>
            public int CompareTo(Version other)
            {
                if (Major != other.Major) return Major - other.Major;
                if (Minor != other.Minor) return Minor - other.Minor;
                if (Patch != other.Patch) return Patch - other.Patch;
                return 0;
            }

            public override string ToString()
            {
                return IsValid() ? $"{Major}.{Minor}.{Patch}" : UNKNOWN;
            }

            public bool IsValid()
            {
                // Invalid when any part is negative, which covers both the -1 default and parsed
                // negative numbers.
                return Major >= 0 && Minor >= 0 && Patch >= 0;
            }
        }
    }
}
