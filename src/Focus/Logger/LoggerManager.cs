/*
 * Lazily creates three separate log4net repositories, each configured from its own XML file, and
 * hands out loggers bound to one of them. Each Get*Logger method takes the shared lock and reads
 * the matching property, which creates and configures its repository on first access. It then asks
 * LogManager for a logger named after the type argument within that repository.
 */
using log4net;
using log4net.Config;
using log4net.Repository;
using System.IO;

namespace Focus.Logger
{
   public class LoggerManager
    {
        static ILoggerRepository _repository = null;
        /// <summary>
        /// One lock object is shared by all three getter methods, so repository creation through
        /// them happens one call at a time.
        /// </summary>
        static object _lock = new object();

        public static ILoggerRepository repository
        {
            get
            {
                if (_repository == null)
                {
                    _repository = LogManager.CreateRepository("NETCoreRepository1");
                    // The bare file name is resolved against the current working directory.
                    XmlConfigurator.Configure(_repository, new FileInfo("log4net.config"));
                }
                return _repository;
            }
        }
        public static ILog GetLogger<T>()
        {
            lock (_lock)
            {
                // Repeated calls with the same T within a repository return loggers with the same
                // name.
                return LogManager.GetLogger(repository.Name, typeof(T));
            }
        }


        static ILoggerRepository _sqlrepository = null;

        public static ILoggerRepository sqlrepository
        {
            get
            {
                if (_sqlrepository == null)
                {
                    _sqlrepository = LogManager.CreateRepository("SQLCoreRepository");
                    // Gives SQL logging its own repository, appenders and levels, apart from the
                    // general log4net.config settings.
                    XmlConfigurator.Configure(_sqlrepository, new FileInfo("log4sql.config"));
                }
                return _sqlrepository;
            }
        }
        public static ILog GetSqlLogger<T>()
        {
            lock (_lock)
            {
                return LogManager.GetLogger(sqlrepository.Name, typeof(T));
            }
        }

        static ILoggerRepository _flowrepository = null;

        public static ILoggerRepository flowrepository
        {
            get
            {
                if (_flowrepository == null)
                {
                    _flowrepository = LogManager.CreateRepository("FlowCoreRepository");
                    XmlConfigurator.Configure(_flowrepository, new FileInfo("log4flow.config"));
                }
                return _flowrepository;
            }
        }

        public static ILog GetFlowLogger<T>()
        {
            lock (_lock)
            {
                return LogManager.GetLogger(flowrepository.Name, typeof(T));
            }
        }

        }
}
