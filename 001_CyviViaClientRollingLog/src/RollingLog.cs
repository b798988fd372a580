namespace CyviVia.ClientRollingLog
{
    using System;
    using log4net;
    using Microsoft.Win32;

    /// <summary>
    /// RollingLog of data to log files. In old parlance RollingLog was known as "xemmgrlog" which we also implemented
    /// as an append only (could build and grow with no other action other than keep disk around to grow in)
    /// </summary>
    public class RollingLog
    {
        /// <summary>
        /// Nothing in RollingLog reads or writes this field; LogPath goes through
        /// Configuration.LogFolder instead.
        /// </summary>
        protected static string _logPath;

        private static ILog _logger;
        private static bool _initialized;
        private static bool _debugMode;

        public RollingLog()
        {
        }

        /// <summary>
        /// Stored only; nothing in RollingLog reads it.
        /// </summary>
        public static int RollOverSize { get; set; }

        public static string LogPath
        {
            get { return Configuration.LogFolder; }
            // Setting this changes the folder used in file names only if it is done before logging
            // is first configured.
            set { Configuration.LogFolder = value; }
        }

        public static void Log(string fmt, params object[] args)
        {
            Init();
            _logger.InfoFormat(fmt, args);
        }

        public static void LogDebug(string fmt, params object[] args)
        {
            Init();
            // DebugFormat is called only when the registry switch is on, whatever level the
            // log4net configuration allows.
            if (DebugMode)
            {
                _logger.DebugFormat(fmt, args);
            }
        }

        private static void Init()
        {
            // The null check and assignment are not synchronized, so two threads can both fetch a
            // logger; both get equivalent wrappers, and the last one assigned is kept.
            if (_logger == null)
            {
                _logger = LogForNet.GetRollingLogLogger();
            }
        }

        /// <summary>
        /// Set the RollingLog's default log
        /// This function set the logger that this API will use. 
        /// Use GetLogger to get the default logger (can be created from LogForNet.GetLogger API for initialization reasons)
        /// </summary>
        /// <param name="logger">The logger to use</param>
        public static void SetLogger(ILog logger)
        {
            // Passing null makes the next Log or LogDebug call fetch the default RollingLog logger
            // again.
            _logger = logger;
        }

        /// <summary>
        /// Get the default RollingLog logger
        /// This function gets the logger that this API is currently using for logging, or null if none has been set or created yet.
        /// 
        /// The recommended API is then to set the logger instance that we use. In this way a log4net logger can be created by LogForNet
        /// API (avoiding an initialization race condition ... unless two different initializers attempt to set different logger
        /// configurations).
        /// </summary>
        /// <returns>The current logger</returns>
        public static ILog GetLogger()
        {
            return _logger;
        }

        private static bool DebugMode
        {
            get
            {
                // The registry is read at most once per process; a later change to DebugConsole
                // takes effect only after a restart.
                if (!_initialized)
                {
                    RegistryKey key = null;
                    try
                    {
                        key = Registry.LocalMachine.OpenSubKey(@"Software\CyviVia\ManagementSuite");
                        if (key != null)
                        {
                            // Convert.ToBoolean accepts a string such as "true" or a numeric
                            // DWORD, where nonzero means true. A missing value converts null to
                            // false, and text that cannot be parsed throws; that exception is
                            // swallowed, leaving debug mode off.
                            _debugMode = Convert.ToBoolean(key.GetValue("DebugConsole"));
                        }
                    }
                    catch { }
                    finally
                    {
                        if (key != null)
                        {
                            key.Close();
                        }
                        // Set in finally, so a failed read is not retried.
                        _initialized = true;
                    }
                }
                return _debugMode;
            }
        }
    }
}
