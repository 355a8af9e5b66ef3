using System;
using System.IO;
using System.Runtime.ExceptionServices;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Writes exceptions to the file &lt;base dir&gt;/_exceptions.log, one entry per error with the
    /// tenant and user of the token, and rethrows them when asked to bubble.
    /// </summary>
    public class ExceptionLogger
    {
        private static readonly object _fileLock = new object();
        private Token _token;

        /// <summary>
        /// A logger without a token; entries carry no tenant or user.
        /// </summary>
        public ExceptionLogger()
        {
        }

        /// <summary>
        /// A logger for the token's tenant and user.
        /// </summary>
        public ExceptionLogger(Token token)
        {
            _token = token;
        }

        /// <summary>
        /// Logs the exception without rethrowing it.
        /// </summary>
        public void LogError(Exception oError)
        {
            LogError(oError, null, false);
        }

        /// <summary>
        /// Logs the exception; rethrows it when bubble is true.
        /// </summary>
        public void LogError(Exception oError, bool bubble)
        {
            LogError(oError, null, bubble);
        }

        /// <summary>
        /// Logs the exception with extra information (e.g. the SQL statement); rethrows it, stack
        /// trace kept, when bubble is true. A failure to write the log is ignored.
        /// </summary>
        public void LogError(Exception oError, string info, bool bubble)
        {
            try
            {
                string entry = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t"
                    + (_token != null ? _token.DataID : "") + "\t"
                    + (_token != null ? _token.UserID : "") + Environment.NewLine
                    + (string.IsNullOrEmpty(info) ? "" : info + Environment.NewLine)
                    + oError + Environment.NewLine + Environment.NewLine;

                lock (_fileLock)
                {
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_exceptions.log"), entry);
                }
            }
            catch
            {
            }

            if (bubble)
            {
                ExceptionDispatchInfo.Capture(oError).Throw();
            }
        }
    }
}
