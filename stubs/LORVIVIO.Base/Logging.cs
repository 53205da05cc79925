// Stand-in for the outside tools framework's logging: a log that raises each message, and a
// log file that writes them.
using System;
using System.IO;

namespace LORVIVIO.Base.Logging
{
    /// <summary>
    /// How a log file writes its messages: Direct flushes each one as it comes.
    /// </summary>
    public enum FlushMode
    {
        Direct,
        Buffered
    }

    /// <summary>
    /// A log that hands every message to its listeners.
    /// </summary>
    public class Log
    {
        #region Events
        public event EventHandler<LogMessageEventArgs> LogMessage;
        #endregion // Events

        #region Static Members
        private static readonly Log m_staticLog = new Log();

        public static Log StaticLog
        {
            get { return m_staticLog; }
        }

        public static void Log__Message(String format, params Object[] args)
        {
            StaticLog.Message(String.Format(format, args));
        }

        public static void Log__Exception(Exception exception, String message)
        {
            StaticLog.Message(String.Format("{0}: {1}", message, exception));
        }
        #endregion // Static Members

        #region Public Methods
        public void Message(String message)
        {
            EventHandler<LogMessageEventArgs> handler = LogMessage;
            if (handler != null)
            {
                handler(this, new LogMessageEventArgs(message));
            }
        }
        #endregion // Public Methods
    } // Log

    /// <summary>
    /// One message of a log.
    /// </summary>
    public class LogMessageEventArgs : EventArgs
    {
        public LogMessageEventArgs(String message)
        {
            Message = message;
        }

        public String Message { get; private set; }
    } // LogMessageEventArgs

    /// <summary>
    /// Creates the standard log file of a log, in the temporary folder.
    /// </summary>
    public static class LogFactory
    {
        public static Universal.UniversalLogFile CreateUniversalLogFile(Log log)
        {
            String filename = Path.Combine(Path.GetTempPath(), "universal_log.ulog");
            return new Universal.UniversalLogFile(filename, FileMode.Create, FlushMode.Direct, log, 1000);
        }
    } // LogFactory
} // LORVIVIO.Base.Logging {Namespace}

namespace LORVIVIO.Base.Logging.Universal
{
    /// <summary>
    /// Writes each message of a log to a file, one line each. A file left by an earlier start is
    /// replaced, even when the mode asks for a new file.
    /// </summary>
    public class UniversalLogFile
    {
        #region Variables
        private readonly StreamWriter m_writer;
        private readonly FlushMode m_flushMode;
        private readonly Object m_lock = new Object();
        #endregion // Variables

        #region Constructor(s)
        public UniversalLogFile(String filename, FileMode mode, FlushMode flushMode, Log log, int bufferSize)
        {
            if (mode == FileMode.CreateNew)
            {
                mode = FileMode.Create;
            }
            m_writer = new StreamWriter(new FileStream(filename, mode, FileAccess.Write, FileShare.ReadWrite, Math.Max(1, bufferSize)));
            m_flushMode = flushMode;
            log.LogMessage += Log_LogMessage;
        }
        #endregion // Constructor(s)

        #region Public Methods
        public void Flush()
        {
            lock (m_lock)
            {
                m_writer.Flush();
            }
        }
        #endregion // Public Methods

        #region Event Handlers
        private void Log_LogMessage(Object sender, LogMessageEventArgs e)
        {
            lock (m_lock)
            {
                m_writer.WriteLine("{0:u} {1}", DateTime.Now, e.Message);
                if (m_flushMode == FlushMode.Direct)
                {
                    m_writer.Flush();
                }
            }
        }
        #endregion // Event Handlers
    } // UniversalLogFile
} // LORVIVIO.Base.Logging.Universal {Namespace}
