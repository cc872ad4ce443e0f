using System;
using System.IO;
using Integrate.SharedSchemas.ServiceManagement;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// Appends time-stamped lines to one file per service. The folder follows the same OS test as
    /// the settings path. Debug lines are written only while debug is on, which it is not at first.
    /// </summary>
    public class Log
    {
        private static readonly object FileLock = new object();
        private readonly string _logFile;
        private volatile bool _debug;

        public Log(MivabexServices service, string version)
        {
            var logFolder = @"C:\Mivabex\Integrate\Logs";
            if (Environment.OSVersion.ToString().Contains("Unix"))
            {
                logFolder = "/var/log/mivabex/integrate/";
            }

            Directory.CreateDirectory(logFolder);
            _logFile = Path.Combine(logFolder, service + ".log");
            LogMessage("Log", $"{service} version {version}");
        }

        public void SetDebug(bool debug)
        {
            _debug = debug;
        }

        public void LogMessage(params string[] parts)
        {
            Write("INFO", parts);
        }

        public void DebugLogMessage(params string[] parts)
        {
            if (_debug)
            {
                Write("DEBUG", parts);
            }
        }

        public void LogError(params string[] parts)
        {
            Write("ERROR", parts);
        }

        private void Write(string level, string[] parts)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {string.Join(" : ", parts)}{Environment.NewLine}";
            lock (FileLock)
            {
                // Others may read the file while it is written.
                using (var log = new StreamWriter(new FileStream(_logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                {
                    log.Write(line);
                }
            }
        }
    }
}
