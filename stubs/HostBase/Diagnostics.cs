// Stand-in for the host logging: LogManager.GetLogger, ILog and the timed Scope.
using System;
using System.Diagnostics;

namespace Daldarix.Common.Base.Diagnostics
{
    public interface ILog
    {
        void Debug(object message);
        void DebugFormat(string format, params object[] args);
        void Info(object message);
        void Warn(object message);
        void Error(object message);
    }

    public static class LogManager
    {
        // A logger named after the calling class.
        public static ILog GetLogger()
        {
            var type = new StackFrame(1).GetMethod()?.DeclaringType;
            return new TraceLog(type?.FullName ?? "Log");
        }

        public static ILog GetLogger(string name)
        {
            return new TraceLog(name);
        }

        private class TraceLog : ILog
        {
            private readonly string name;

            public TraceLog(string name)
            {
                this.name = name;
            }

            private void Write(string level, object message)
            {
                Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + level + " " + name + ": " + message);
            }

            public void Debug(object message)
            {
                Write("DEBUG", message);
            }

            public void DebugFormat(string format, params object[] args)
            {
                Write("DEBUG", string.Format(format, args));
            }

            public void Info(object message)
            {
                Write("INFO", message);
            }

            public void Warn(object message)
            {
                Write("WARN", message);
            }

            public void Error(object message)
            {
                Write("ERROR", message);
            }
        }
    }

    public static class DebugExtensions
    {
        // Logs entering and leaving (with the elapsed time) when the returned scope is disposed.
        public static IDisposable Scope(this ILog log, string name = null)
        {
            return new LogScope(log, name ?? new StackFrame(1).GetMethod()?.Name);
        }

        private class LogScope : IDisposable
        {
            private readonly ILog log;
            private readonly string name;
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();

            public LogScope(ILog log, string name)
            {
                this.log = log;
                this.name = name;
                log.Debug("Enter " + name);
            }

            public void Dispose()
            {
                log.Debug("Leave " + name + " after " + stopwatch.ElapsedMilliseconds + " ms");
            }
        }
    }
}
