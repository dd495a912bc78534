using System;
using System.IO;
using log4net;
using log4net.Config;

namespace Logger
{
    /// <summary>
    /// Holds the library's log4net logger, configured from the log4net section of the program's
    /// config file.
    /// </summary>
    public class Logger
    {
        public ILog Log { get; private set; }

        static Logger()
        {
            // Read once, from the file itself: under Mono a web service proxy swaps the
            // configuration system that ConfigurationManager reads through.
            XmlConfigurator.Configure(new FileInfo(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
        }

        public Logger()
        {
            Log = LogManager.GetLogger(typeof(Logger));
        }
    }
}
