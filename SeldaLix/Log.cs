using System;
using System.IO;

namespace SeldaLix
{
    /// <summary>
    /// Appends timestamped lines to the file 'name'.log in 'directory'. Safe to call from any thread.
    /// </summary>
    public class Log
    {
        readonly string fileName;
        readonly LogLevel minimumLevel;
        bool disposed;

        public Log(string directory, string name, LogLevel minimumLevel, bool nonBrowserMode, bool option, object argument1, object argument2)
        {
            Directory.CreateDirectory(directory);
            this.fileName = Path.Combine(directory, name + ".log");
            this.minimumLevel = minimumLevel;
        }

        public void Write(string category, string id, string format, params object[] args)
        {
            Write(category, id, string.Format(format, args), LogLevel.Utility);
        }

        public void Write(string category, string id, string message, LogLevel level)
        {
            if (level < minimumLevel)
            {
                return;
            }
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] [{3}] {4}{5}", DateTime.Now, level, category, id, message, Environment.NewLine);
            lock (this)
            {
                if (!disposed)
                {
                    // shared, so that the file can be read, or written by another Log, meanwhile
                    using (StreamWriter writer = new StreamWriter(new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                    {
                        writer.Write(line);
                    }
                }
            }
        }

        public void WriteWarning(string category, string id, string format, params object[] args)
        {
            Write(category, id, string.Format(format, args), LogLevel.Warning);
        }

        public void WriteError(string category, string id, string format, params object[] args)
        {
            Write(category, id, string.Format(format, args), LogLevel.Error);
        }

        public void WriteException(string id, Exception exception)
        {
            Write(null, id, exception.ToString(), LogLevel.Exception);
        }

        public void WriteException(string id, Exception exception, string message)
        {
            Write(null, id, message + ": " + exception, LogLevel.Exception);
        }

        public void WriteException(string category, Exception exception, string id, string message, bool option)
        {
            Write(category, id, message + ": " + exception, LogLevel.Exception);
        }

        public void Dispose()
        {
            lock (this)
            {
                disposed = true;
            }
        }
    }
}
