#if !NETFRAMEWORK
namespace Torleren.Platform.Logging
{
    using System;
    using System.Diagnostics;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Sends Microsoft.Extensions.Logging output to the platform log.
    /// </summary>
    public static class PlatformLoggerFactoryExtensions
    {
        /// <summary>
        /// Starts the platform log with the given options (or applies them when it runs already) and
        /// adds it to the factory; a logger's category becomes the platform log category.
        /// </summary>
        public static ILoggerFactory AddPlatform(this ILoggerFactory factory, LogOptions options)
        {
            if (Logger.Started)
            {
                Logger.SetLogOptions(options);
            }
            else
            {
                Logger.Start(options);
            }

            factory.AddProvider(new PlatformLoggerProvider());
            return factory;
        }

        private sealed class PlatformLoggerProvider : ILoggerProvider
        {
            public ILogger CreateLogger(string categoryName)
            {
                return new PlatformLogger(categoryName);
            }

            public void Dispose()
            {
                Logger.Stop();
            }
        }

        private sealed class PlatformLogger : ILogger
        {
            private readonly string category;

            internal PlatformLogger(string category)
            {
                this.category = category;
            }

            public IDisposable BeginScope<TState>(TState state)
            {
                return null;
            }

            public bool IsEnabled(LogLevel logLevel)
            {
                return logLevel != LogLevel.None && Logger.ShouldLog(Priority(logLevel), Severity(logLevel), category);
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel))
                {
                    return;
                }

                string message = formatter(state, exception);
                if (exception != null)
                {
                    message += Environment.NewLine + exception;
                }

                Logger.Write(message, Priority(logLevel), Severity(logLevel), category);
            }

            private static int Priority(LogLevel logLevel)
            {
                return logLevel <= LogLevel.Debug ? 30 : 0;
            }

            private static TraceEventType Severity(LogLevel logLevel)
            {
                switch (logLevel)
                {
                    case LogLevel.Critical:
                        return TraceEventType.Critical;
                    case LogLevel.Error:
                        return TraceEventType.Error;
                    case LogLevel.Warning:
                        return TraceEventType.Warning;
                    case LogLevel.Information:
                        return TraceEventType.Information;
                    default:
                        return TraceEventType.Verbose;
                }
            }
        }
    }
}
#endif
