// Stand-in for torneTec.SessionManager.Logging, the log of the torneTec session manager (not part of this
// repository). It appends to a log file in the temporary folder.
using System;
using System.IO;

namespace torneTec.SessionManager.Logging
{
    /// <summary>
    /// A log.
    /// </summary>
    public interface ILogging
    {
        string LogFilePath { get; }
        void LogInfo(string message);
        void LogError(string message);
        void LogException(bool error, string message, Exception exception);
        void LogUserResponse(string message, bool error, string response);
    }

    /// <summary>
    /// The log of the session: one file, appended to.
    /// </summary>
    public class LogItemServer : ILogging
    {
        private static LogItemServer instance;
        private readonly object fileLock = new object();

        private LogItemServer()
        {
            LogFilePath = Path.Combine(Path.GetTempPath(), "torneTecInstallationManager.log");
        }

        public static ILogging GetInstance()
        {
            if (instance == null)
            {
                instance = new LogItemServer();
            }
            return instance;
        }

        public string LogFilePath { get; private set; }

        public void LogInfo(string message)
        {
            Write("INFO", message);
        }

        public void LogError(string message)
        {
            Write("ERROR", message);
        }

        public void LogException(bool error, string message, Exception exception)
        {
            Write(error ? "ERROR" : "INFO", message + Environment.NewLine + exception);
        }

        public void LogUserResponse(string message, bool error, string response)
        {
            Write(error ? "ERROR" : "INFO", message + " => user response: " + response);
        }

        private void Write(string level, string message)
        {
            lock (fileLock)
            {
                File.AppendAllText(LogFilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}: {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }
    }
}
