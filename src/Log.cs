// Tiny file logger. The log file is deleted once it passes a size cap.

using System;
using System.IO;

namespace WelbeVio
{
    static class Log
    { 
        /// <summary>
        /// Volatile so a change from one thread is seen by others without taking Gate.
        /// </summary>
        public static volatile bool Verbose;

        static readonly object Gate = new object();
        public static string FilePath
        {
            get { return Path.Combine(SnippetStore.LocalDir, "log.txt"); }
        }

        public static void Write(string message)
        {
            try
            {
                // One lock serializes the size check, delete and append, so two threads never
                // interleave lines or delete mid-append.
                lock (Gate)
                {
                    // Recreated on every write so logging still works if the folder was removed
                    // while the app runs.
                    Directory.CreateDirectory(SnippetStore.LocalDir);
                    FileInfo fi = new FileInfo(FilePath);
                    // drop whatever we have kept once it grows past ~200 KB
                    if (fi.Exists && fi.Length > 200000) { fi.Delete(); }
                    File.AppendAllText(FilePath, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + message + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
