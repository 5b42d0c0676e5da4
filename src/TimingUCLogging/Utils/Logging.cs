/*
 * Wraps NLog in static methods so callers can log at each level, with or without a Type. Every
 * level method goes through Instance, which maps a Type to a logger named after that type's full
 * name and caches it. The NoType marker, used by the overloads without a Type, selects one shared
 * logger named "Logging". The cache is shared static state guarded by a lock.
 * InstallLoggingConfiguration and FlushBufferedLogMessages handle setup and teardown of the active
 * configuration, reporting or discarding failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using NLog;
using NLog.Config;

namespace Daldemex.TimingUC.Utils
{
    public class Logging
    {
        /// <summary>
        /// Marker compared by reference in Instance; it is returned early there and so never enters
        /// the cache.
        /// </summary>
        private static Type _noType = typeof(NoType);

        /// <summary>
        /// Per-type logger cache, filled lazily; Dictionary is not thread-safe for concurrent
        /// writes, so all access goes through the lock in Instance.
        /// </summary>
        private static Dictionary<Type, Logger> _classToLoggerMap = new Dictionary<Type, Logger>();
        private static NLog.Logger _instance = LogManager.GetLogger("Logging");
       
        public static NLog.Logger Instance(Type cls)
        {
            // The NoType check runs before the lock, so calls without a Type skip locking
            // entirely.
            if (cls == _noType)
            {
                return _instance;
            }
            lock (_classToLoggerMap)
            {
                Logger logger;
                // The first request for a type creates a logger and stores it, and later requests
                // for the same type return that stored instance; a null cls throws
                // ArgumentNullException here.
                if (!_classToLoggerMap.TryGetValue(cls, out logger))
                {
                    logger = LogManager.GetLogger(cls.FullName);
                    _classToLoggerMap[cls] = logger;
                }
                return logger;
            }
        }
        public static bool InstallLoggingConfiguration()
        {
            try
            {
                // Runs the install step of the current configuration, writing its output to the
                // console; any exception becomes a false result.
                LogManager.Configuration.Install(new InstallationContext(Console.Out));
                return true;
            }catch(Exception)
            {
                return false;
            }
            
        }
        public static void FlushBufferedLogMessages()
        {
            try
            {
                // Flush runs first so buffered messages are written before Shutdown closes the
                // targets.
                NLog.LogManager.Flush();
                NLog.LogManager.Shutdown();
            }
            catch ( Exception )
            {
                
            }
        }
       

        public static void Trace(string message)
        {
            Trace(_noType, message);
        }
        public static void Trace(Type type, string message)
        {
            Instance(type).Trace(message);
        }
     

        public static void Debug(string message)
        {
            Debug(_noType, message);
        }
        public static void Debug(Type type, string message)
        {
            Instance(type).Debug(message);
        }

        public static void Info(string message)
        {
            Info(_noType, message);
        }

        public static void Info(Type type, string message)
        {
            Instance(type).Info(message);
        }

        public static void Warn(string message)
        {
            Warn(_noType, message);
        }
        /// <summary>
        /// Exception overloads pass the exception to NLog together with the message, which defaults
        /// to empty.
        /// </summary>
        public static void Warn(Exception ex, string message = "")
        {
            Warn(_noType, ex, message);
        }
        public static void Warn(Type type, Exception ex, string message = "")
        {
            Instance(type).Warn(ex, message);
        }
        public static void Warn(Type type, string message)
        {
            Instance(type).Warn(message);
        }

        public static void Error(string message)
        {
            Error(_noType, message);
        }
        public static void Error(Exception ex, string message = "")
        {
            Error(_noType, ex, message);
        }
        public static void Error(Type type, Exception ex, string message = "")
        {
            Instance(type).Error(ex, message);
        }
        public static void Error(Type type, string message)
        {

            Instance(type).Error(message);
        }

        public static void Fatal(string message)
        {
            Fatal(_noType, message);
        }
        public static void Fatal(Exception ex, string message = "")
        {
            Fatal(_noType, ex, message);
        }
        public static void Fatal(Type type, Exception ex, string message = "")
        {
            Instance(type).Fatal(ex, message);
        }
        public static void Fatal(Type type, string message)
        {
            Instance(type).Fatal(message);
        }
    }
}
