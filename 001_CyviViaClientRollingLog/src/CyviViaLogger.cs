namespace CyviVia.ClientRollingLog
{
    using log4net;
    using log4net.Core;

    // CyviViaLogger: the ILog handed out by LogForNet. It wraps the log4net logger it is given,
    // and every call goes on to that logger.
    public class CyviViaLogger : LogImpl
    {
        public CyviViaLogger(ILog log) : base(log.Logger)
        {
        }
    }
}
