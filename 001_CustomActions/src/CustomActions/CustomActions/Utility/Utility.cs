using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using FileAttributes = System.IO.FileAttributes;

namespace CanUpgradeAction
{
    /// <summary>
    /// Helpers for the custom actions. Cached values below are computed on first read and never
    /// refreshed while the process runs.
    /// </summary>
    internal static class Utility
    {
        #region Ignore...

        /// <summary>
        ///     Return the URL with the password masked out, if applicable.
        /// </summary>
        public static string MaskUri(this string value, string mask = "<masked_pwd>")
        {
            return UrlParse.Match(value).Success ? UrlParse.Replace(value, "$1{0}$3").F(mask) : value;
        }

        internal static List<T> ConvertAll<TS, T>(this IEnumerable<TS> source, Converter<TS, T> converter)
        {
            // Copies into a list first so the source is enumerated only once. The result is a new
            // list.
            return new List<TS>(source).ConvertAll(converter);
        }

        public static Uri ToUri(this string value)
        {
            var prefix = value.Contains("://") ? "" : "http://";
            return new UriBuilder(prefix + value).Uri;
        }

        internal static bool EqualsIc(this string source, string target)
        {
            // Two nulls count as equal. A single null never equals a string.
            if (source == null && target == null)
                return true;

            if (source == null)
                return false;

            if (target == null)
                return false;

            return (source.Equals(target, StringComparison.InvariantCultureIgnoreCase));
        }

        public static string F(this string s, params object[] args)
        {
            // With no arguments the text is returned unchanged, so literal braces need no
            // escaping.
            return args.Length < 1 ? s : string.Format(s, args);
        }

        public static int IndexOfIc(this string source, string target)
        {
            // Any null input returns -1, the same result as not found.
            if (source == null && target == null)
                return -1;

            if (source == null)
                return -1;

            if (target == null)
                return -1;

            return (source.IndexOf(target, StringComparison.InvariantCultureIgnoreCase));
        }

        public static string UsernameWithoutDomain(this string value)
        {
            if (value == null)
                return null;

            return !value.Contains("@") ? value : value.Substring(0, value.IndexOfIc("@"));
        }

        /// <summary>
        ///     Overall attempt is to capture the first part being unknown to us, i.e. s3://
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _cloudUrlParse =
            new System.Text.RegularExpressions.Regex(
                "((?:gs|azure|s3)://)((?:.*):)(.*)@(.*)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.Compiled);

        public static string MaskCloudUrl(this string value, string mask = "<masked>")
        {
            return _cloudUrlParse.Match(value).Success
                ? _cloudUrlParse.Replace(value, "$1$2" + mask + "@$4")
                : value;
        }

        /// <summary>
        ///     Indicates whether a specified string is null, empty, or consists only of white-space characters.
        /// </summary>
        /// <param name="s">string to check for null, empty or white-space</param>
        /// <returns>true if the string is null or empty or whitespace</returns>
        public static bool IsEmpty(this string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        /// <summary>
        ///     Return whether or not the specified string is not null, empty or white-space.
        /// </summary>
        /// <param name="s">string to test.</param>
        /// <returns>True if the string is not null, empty or whote-space.</returns>
        public static bool IsNotEmpty(this string s)
        {
            return !s.IsEmpty();
        }

        public static void Empty(this DirectoryInfo directory, IList<string> fileExceptions = null,
            IList<string> directoryExceptions = null,
            StringComparison comparison = StringComparison.CurrentCulture)
        {
            // Exceptions match on name only and apply only at the top level. Names are compared
            // with the given comparison, which is case-sensitive by default. A read-only file
            // makes Delete throw and stops the loop.
            foreach (var file in directory.GetFiles())
                if (fileExceptions == null ||
                    !fileExceptions.Any(f => f.Equals(file.Name, comparison)))
                    file.Delete();

            foreach (var subDirectory in directory.GetDirectories())
                if (directoryExceptions == null ||
                    !directoryExceptions.Any(d => d.Equals(subDirectory.Name, comparison)))
                    subDirectory.Delete(true);
        }


        private static string _hostName;


        private static string _fqdn;

        /// <summary>
        ///     Cached domain name: the fully qualified domain name without the host name.
        /// </summary>
        private static string _domain;

        private static string _entryAssemblyLocation;

        public static string UserDir => Environment.GetEnvironmentVariable("userprofile");

        public static string WinDir => Environment.GetEnvironmentVariable("windir");

        public static string SystemProfile => Path.Combine(WinDir, @"System32\config\systemprofile\");

        public static string AppData => Environment.GetEnvironmentVariable("appdata");

        /// <summary>
        ///     Returns the path of folder where the executable resides
        /// </summary>
        public static string ExecutableDirectory => Directory.GetParent(ExecutableFullPath).FullName;

        /// <summary>
        ///     Returns the filename of the executable in use.
        /// </summary>
        public static string ExecutableFilename => ExecutableFullPath.Replace(ExecutableDirectory + "\\", "");

        public static string DomainName
        {
            get
            {
                // Both names are lower-cased. "pc1.corp.local" with host "pc1" yields
                // "corp.local", and a host with no domain yields "".
                return _domain ??
                       (_domain = Fqdn == HostName
                           ? string.Empty
                           : Fqdn.Replace(HostName + ".", string.Empty));
            }
        }

        /// <summary>
        ///     Returns the full path and filename of the executable in use.
        /// </summary>
        public static string ExecutableFullPath => _entryAssemblyLocation ??
                                                   (_entryAssemblyLocation = Assembly.GetEntryAssembly().Location);

        /// <summary>
        ///     Returns the fully qualified domain name
        /// </summary>
        public static string Fqdn
        {
            get
            {
                // Looks up the local host through DNS on the first read only.
                return _fqdn ?? (_fqdn = Dns.GetHostEntry("").HostName.ToLower().Trim());
            }
        }

        public static string HostName
        {
            get { return _hostName ?? (_hostName = Dns.GetHostName().ToLower().Trim()); }
        }

        /// <summary>
        /// Names the 64-bit Program Files folder even from a 32-bit process. The variable is absent
        /// on 32-bit Windows.
        /// </summary>
        public static string ProgramFiles => Environment.GetEnvironmentVariable("programw6432");

        public static string ProgramFiles86 => Environment.GetEnvironmentVariable("programfiles(x86)");

        public static string SystemRoot => Environment.GetEnvironmentVariable("systemroot");

        /// <summary>
        ///     Returns the first file found in the directories supplied to be searched.
        /// </summary>
        /// <param name="filenamePattern">Pattern to be used to search for the file.</param>
        /// <param name="directoriesToSearch">List of directories to search.</param>
        public static string FindFirst(string filenamePattern, params string[] directoriesToSearch)
        {
            // The search is lazy and stops at the first hit. Files in subfolders are returned
            // before files in the folder itself. Returns null when nothing matches.
            return directoriesToSearch.SelectMany(directory =>
                    SafeEnumerateFiles(directory, filenamePattern, SearchOption.AllDirectories))
                .FirstOrDefault();
        }

        /// <summary>
        ///     Copy a file to a destination if it is marked as READONLY and overwrites them too.
        /// </summary>
        /// <param name="sourceFileName">File to copy.</param>
        /// <param name="destFileName">Destination to copy to.</param>
        /// <param name="overwrite">Overwrite the destination is a file already exists.</param>
        public static void CopyReadOnlyFile(string sourceFileName, string destFileName, bool overwrite = false)
        {
            var fileInfo = new FileInfo(sourceFileName);
            var sourceReadonly = fileInfo.IsReadOnly;

            // File.Copy carries attributes over, so the read-only flag is cleared first and set
            // again on both files afterwards. Setting Normal drops any other attribute, such as
            // Hidden.
            if (sourceReadonly) File.SetAttributes(sourceFileName, FileAttributes.Normal);

            File.Copy(sourceFileName, destFileName, overwrite);

            if (!sourceReadonly) return;

            File.SetAttributes(sourceFileName, FileAttributes.ReadOnly);
            File.SetAttributes(destFileName, FileAttributes.ReadOnly);
        }

        /// <summary>
        ///     Delete a file in the file system if it is a readonly file as well.
        /// </summary>
        /// <param name="path">Path and filename of file to delete.</param>
        public static void DeleteReadOnlyFile(string path)
        {
            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists) return;

            // File.Delete throws on a read-only file, so the flag is cleared first. A missing path
            // does nothing.
            if (fileInfo.IsReadOnly) File.SetAttributes(path, FileAttributes.Normal);

            File.Delete(path);
        }

        private static IEnumerable<string> SafeEnumerateFiles(string path, string searchPattern,
            SearchOption searchOpt)
        {
            try
            {
                var dirFiles = Enumerable.Empty<string>();
                if (searchOpt == SearchOption.AllDirectories)
                    dirFiles = Directory.GetDirectories(path)
                        .AsEnumerable().SelectMany(x => SafeEnumerateFiles(x, searchPattern, searchOpt));
                // This folder's files are listed eagerly here. An access error on this folder
                // therefore also drops everything found in its subfolders.
                return dirFiles.Concat(Directory.GetFiles(path, searchPattern).AsEnumerable());
            }
            catch (UnauthorizedAccessException)
            {
                return Enumerable.Empty<string>();
            }
            catch (DirectoryNotFoundException)
            {
                return Enumerable.Empty<string>();
            }
            catch (PathTooLongException)
            {
                return Enumerable.Empty<string>();
            }
        }

        internal static void StatusMessage(Session session, string status)
        {
            var messageRecord = new Record(3);
            messageRecord[1] = "callAddProgressInfo";
            messageRecord[2] = status;
            messageRecord[3] = "Incrementing tick [1] of [2]";
            session.Message(InstallMessage.ActionStart, messageRecord);
            // Pumps pending window messages so the status text is painted before the work
            // continues.
            Application.DoEvents();
        }

        internal static MessageResult IncrementProgressBar(Session session, int progressPercentage)
        {
            var progressRecord = new Record(3);
            // Progress record type 2 advances the bar by the number of ticks in field 2.
            progressRecord[1] = 2;
            progressRecord[2] = progressPercentage;
            progressRecord[3] = 0;
            return session.Message(InstallMessage.Progress, progressRecord);
        }

        internal static MessageResult ResetProgressBar(Session session, int totalStatements)
        {
            var progressRecord = new Record(3);
            // Type 0 resets the bar to a total of field 2 ticks. Field 3 set to 0 makes it move
            // forward.
            progressRecord[1] = 0;
            progressRecord[2] = totalStatements;
            progressRecord[3] = 0;
            return session.Message(InstallMessage.Progress, progressRecord);
        }

        /// <summary>
        /// The user name may not contain ':', '.' or '|'. The password runs up to the last '@'.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex UrlParse =
            new System.Text.RegularExpressions.Regex("(^(?:.*:)//[^:|.]*:)(.*)(@.*)",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        #endregion
    }
}
