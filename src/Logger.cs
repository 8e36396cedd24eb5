/*
 * Hands out log4net loggers named after a type, or after the type of the object passed; the static
 * constructor sets up log4net's basic console output before the first logger is returned.
 */
using System;
using log4net;
using log4net.Config;

namespace Logger
{
    /// <summary>
    /// 日志：交给 log4net，输出到使用本库的程序的控制台
    /// </summary>
    public class Logger
    {
        static Logger()
        {
            BasicConfigurator.Configure();
        }

        public static ILog GetLogger(object owner)
        {
            return LogManager.GetLogger(owner as Type ?? owner.GetType());
        }
    }
}
