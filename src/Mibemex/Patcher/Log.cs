using System;
using System.IO;

namespace Mibemex.Patcher
{
    /// <summary>
    /// Writes each line with its level to the console and appends it to Patcher_Data/patcher.log,
    /// the log that the error boxes ask users to post.
    /// </summary>
    public static class Log
    {
        public const string FILE = "Patcher_Data/patcher.log";
        private static readonly object fileLock = new object();

        public static void General(string message)
        {
            Write("General", message);
        }

        public static void Debug(string message)
        {
            Write("Debug", message);
        }

        public static void Warning(string message)
        {
            Write("Warning", message);
        }

        public static void Error(string message)
        {
            Write("Error", message);
        }

        private static void Write(string level, string message)
        {
            string line = string.Format("[{0:HH:mm:ss}] [{1}] {2}", DateTime.Now, level, message);
            lock (fileLock)
            {
                Console.WriteLine(line);
                Directory.CreateDirectory(Path.GetDirectoryName(FILE));
                File.AppendAllText(FILE, line + Environment.NewLine);
            }
        }
    }
}
