/*
 * A process-wide singleton that appends timestamped lines to text files in Config\Logs under the
 * executing assembly's folder. WriteLog takes a named mutex, formats the line, picks a file name
 * on its first call, and moves to a new file once the current one grows past the size limit. Every
 * error while writing is swallowed, so a failure drops that entry and never reaches the caller.
 * File names join a yyyyMMdd_HHmmss stamp and ".txt" with the "Pprt"+process id string as the
 * separator, giving names like "<stamp>Pprt4321.txt".
 */
namespace PstMergeApp.Logger
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Threading;

    public class CLogger
    {
        /// <summary>
        /// Named mutex "SPMA"+m_FileName. The process id in the name keeps it separate for each
        /// process, so it orders writes only within this process.
        /// </summary>
        private Mutex m_objMutex;

        private string m_FilePath = "";
        private string m_FileName = "";
        private string CurrentFilePath = "";
        /// <summary>
        /// 1 * 1024 * 1024 * 10 = 10,485,760 bytes.
        /// </summary>
        private int m_MaxFileSize = 1 * 1024 * 1024 * 10; //10 MB
        private string m_JobId = "";

        private CLogger()
        {
            m_FileName = "Pprt" + Process.GetCurrentProcess().Id;
            this.m_objMutex = new Mutex(false, "SPMA" + this.m_FileName);
        }

        private static CLogger m_object;
        /// <summary>
        /// Creates the instance on the first call and returns that same instance afterwards.
        /// </summary>
        public static CLogger GetObject()
        {
            if (m_object == null)
            {
                m_object = new CLogger();
            }
            return m_object;

        }

        /// <summary>
        /// lineNumber and FunName are filled in at the call site. An entry reads "dd MM yy HH:mm:ss
        /// : Member : line : text".
        /// </summary>
        public void WriteLog(string text, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string FunName = "")
        {
            try
            {
                m_objMutex.WaitOne();

                string delimiter = " : ";
                string[] parts =
                {
                // Date
                DateTime.Now.ToString("dd MM yy HH:mm:ss"),
                FunName,
                lineNumber.ToString(),
                text
            };
                string strLogBuilder = string.Join(delimiter, parts);



                // The file name is fixed once per run, on the first write, and replaced only at
                // rollover.
                if (string.IsNullOrEmpty(CurrentFilePath))
                {
                    string[] fileNameParts =
                    {
                        // Date
                        DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                        ".txt"
                    };
                    string fileName = string.Join(m_FileName, fileNameParts);
                    CurrentFilePath = GetLogFilePath(fileName);
                }

                FileInfo fileInfo = new FileInfo(CurrentFilePath);

                if (!File.Exists(CurrentFilePath))
                {
                    File.Create(CurrentFilePath).Close();
                }
                // Size is checked before appending, so the write that pushes a file past 10 MB
                // still goes to it, and the following write starts a new file named for the
                // current second.
                if (fileInfo.Length > m_MaxFileSize)
                {
                    string[] fileNameParts =
                    {
                        // Date
                        DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                        ".txt"
                    };
                    string fileName = string.Join(m_FileName, fileNameParts);

                    CurrentFilePath = GetLogFilePath(fileName);
                }
                // The newline goes before each entry, so every file starts with an empty line.
                File.AppendAllText(CurrentFilePath, Environment.NewLine + strLogBuilder);
            }
            catch (Exception)
            {
                
            }
            finally
            {
                try
                {
                    m_objMutex.ReleaseMutex();
                }
                catch (Exception) {
                    // Ignore if mutex was never acquired or already released
                }
            }
        }

        /// <summary>
        /// Builds the path under Config\Logs beside the assembly and creates that directory if
        /// needed. On any failure it returns "", and WriteLog then fails and drops the entry.
        /// </summary>
        public static string GetLogFilePath(string FileNameWithExtAndWithoutDir)
        {
            string fullFilePath = "";
            try
            {
                string baseDir = Path.GetDirectoryName(
        Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location));
                string logDirectory = Path.Combine(baseDir, "Config", "Logs");
                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }
                fullFilePath = Path.Combine(logDirectory, FileNameWithExtAndWithoutDir);

                // Support long paths
                fullFilePath = EnsureLongPath(fullFilePath);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return fullFilePath;
        }
        /// <summary>
        /// Blank and relative paths come back unchanged. Rooted paths are normalised and, at 260
        /// characters or more, get the \\?\ prefix so Windows file calls accept them.
        /// </summary>
        public static string EnsureLongPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            // Check if already a full path
            if (!Path.IsPathRooted(path))
                return path;

            // Normalize and get the full path
            var fullPath = Path.GetFullPath(path);

            // Prepend \\?\ if path is too long and not already prefixed
            if (fullPath.Length >= 260 && !fullPath.StartsWith(@"\\?\"))
            {
                return @"\\?\" + fullPath;
            }

            return fullPath;
        }
    }
}
