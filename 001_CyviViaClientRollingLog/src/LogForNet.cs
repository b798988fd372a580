namespace CyviVia.ClientRollingLog
{
    using System;
    using System.IO;
    using System.Diagnostics;
    using System.Linq;

    using log4net;
    using log4net.Core;
    using log4net.Config;
    using log4net.Repository;
    using log4net.Appender;

    // LogForNet: Our API for accessing log functionality. 
    public class LogForNet
    {
        /// <summary>
        /// Get a logger by name; the location path is not used
        /// </summary>
        /// <param name="loggerName">Name of logger to retrieve</param>
        /// <param name="locationPath">Not used</param>
        /// <returns>ILog - logger for access</returns>
        public static ILog GetLogger(string loggerName, string locationPath)
        {
            return GetLogger(loggerName);
        }

        /// <summary>
        /// Interface to log4net for a common configuration environment
        /// and for accessing a logger from CyviVia
        /// </summary>
        /// <param name="loggerName">Name of logger to retrieve</param>
        /// <returns>ILog - logger for access</returns>
        public static ILog GetLogger(string loggerName)
        {
            // Init is idempotent once the log4net repository reports Configured, so calling it on
            // every lookup costs one check after the first success.
            _logForNet.Init();

            // Each call wraps a fresh CyviViaLogger around log4net's logger for that name.
            return new CyviViaLogger(log4net.LogManager.GetLogger(loggerName));
        }

        /// <summary>
        /// Interface to log4net for a common configuration environment and for accessing a logger from CyviVia
        /// </summary>
        public static void Initialize()
        {
            _logForNet.Init();
        }

        // Local constructor
        private LogForNet(){}
        
        // Local object for access from other modules
        private static LogForNet _logForNet = new LogForNet();

        // Initialize logging if need be
        public void Init()
        {
            try
            {
                // ATTN: Logging configuration is a process-global. Once configured it cannot be re-configured.
                if (!log4net.LogManager.GetRepository().Configured)
                {
                    string fileLocation = Configuration.GetLogForNetConfigurationPath();

                    if (fileLocation == null)
                    {
                        Trace.WriteLine("Couldn't locate a configuration file to initialize logging");
                        return;
                    }

                    // Seed named contexts for backward compatibility of config files
                    GlobalContext.Properties["ModuleName"] = Configuration.GetModuleName();

                    // Seed our log folder property where configurations can find it.
                    GlobalContext.Properties["LogFolder"] = Configuration.LogFolder;

                    //Ensure that threads can get process ID context
                    GlobalContext.Properties["ProcessId"] = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();

                    Trace.WriteLine(string.Format("LOGGING: %property{{ModuleName}} = {0}", GlobalContext.Properties["ModuleName"]));
                    Trace.WriteLine(string.Format("LOGGING: %property{{LogFolder}} = {0}", GlobalContext.Properties["LogFolder"]));
                    Trace.WriteLine(string.Format("LOGGING: %property{{ProcessId}} = {0}", GlobalContext.Properties["ProcessId"]));
                    
                    LoadConfiguration(fileLocation);
                }
            }
            catch (Exception exInit)
            {
                // Any failure is only traced, so logging calls never throw because of
                // configuration errors.
                Trace.WriteLine(string.Format("LOGGING: Exception while configuring logging : {0}", exInit.ToString()));
            }
        }

        /// <summary>
        /// Return an active log for the RollingLog API
        /// </summary>
        /// <returns>The logger used by the RollingLog API</returns>
        internal static ILog GetRollingLogLogger()
        {
            _logForNet.Init();
            return GetLogger("RollingLog");
        }
        

        // Attempt to load log4net configuration file
        private bool LoadConfiguration(string configurationPath)
        {
            try
            {
                // Returns true whenever Configure does not throw, including for a file log4net
                // cannot use.
                XmlConfigurator.Configure(new FileInfo(configurationPath));
                return true;
            }
            catch (Exception exLoad)
            {
                Trace.WriteLine(string.Format("LOGGING: Exception while loading {0} : {1}", configurationPath, exLoad.ToString()));
                return false;
            }
        }
    }
}
