using System;
using System.IO;

namespace Errors
{
    /// <summary>
    /// Appends each error as a timestamped line to ErrorLog.txt in the folder it was made for.
    /// </summary>
    public class FileErrorHandler : IErrorHandler
    {
        private static readonly object fileLock = new object();
        private readonly string folder;

        private FileErrorHandler(string folder)
        {
            this.folder = folder;
        }

        public static IErrorHandler GetErrorHandler(string folder)
        {
            return new FileErrorHandler(folder);
        }

        public void HandleError(string error)
        {
            // The user count runs on its own thread, so writes from both threads are serialised.
            lock (fileLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(folder + "\\ErrorLog.txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + error + Environment.NewLine);
            }
        }
    }
}
