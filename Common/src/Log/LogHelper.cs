using System;
using log4net;

namespace Common.Log
{
    /// <summary>
    /// 日志帮助类
    /// 参考类 log4net 。 调用可以 无需传 类参数
    /// </summary>
    public class LogHelper
    {

        /// <summary>
        /// 静态实例
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// DebugLog是否开启
        /// </summary>
        public static Boolean IsDebugLevel()
        {
            // Callers can test this before building a costly message, since DebugInfo receives the
            // message already built and only skips writing it.
            return log.IsDebugEnabled;
        }

        /// <summary>
        /// 记录 Debug 信息
        /// </summary>
        /// <param name="message">信息内容</param>
        public static void DebugInfo(Object message)
        {
            // The logger is named after LogHelper, not the caller, so this level must be switched
            // on for that name or an ancestor such as root.
            if (log.IsDebugEnabled)
            {
                log.Debug(message);
            }
        }

        /// <summary>
        /// 记录一般操作信息
        /// </summary>
        /// <param name="message">信息内容</param>
        public static void LogInfo(Object message)
        {
            if (log.IsInfoEnabled)
            {
                log.Info(message);
            }
        }

        /// <summary>
        /// 记录错误信息[参数为内容和异常]
        /// </summary>
        /// <param name="message">信息</param>
        /// <param name="ex">异常类</param>
        public static void ErrorInfo(Object message, Exception ex)
        {
            if (log.IsErrorEnabled)
            {
                // The exception goes in its own argument so log4net can write its stack trace
                // alongside the message.
                log.Error(message, ex);
            }
        }

        /// <summary>
        /// 记录错误信息[参数为内容]
        /// </summary>
        /// <param name="message">信息</param>
        public static void ErrorInfo(Object message)
        {
            if (log.IsErrorEnabled)
            {
                log.Error(message);
            }
        }

        /// <summary>
        /// 记录致命错误异常信息[参数为内容]
        /// </summary>
        /// <param name="message">信息</param>
        public static void FatalInfo(Object message)
        {
            if (log.IsFatalEnabled)
            {
                log.Fatal(message);
            }
        }

        /// <summary>
        /// 记录警示信息[参数为内容]
        /// </summary>
        /// <param name="message">信息</param>
        public static void WarningInfo(Object message)
        {
            if (log.IsWarnEnabled)
            {
                log.Warn(message);
            }
        }
    }
}
