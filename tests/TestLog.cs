/*
 * Serves as service provider, logger factory and logger at once. A worker built with it logs
 * through this object, and the tests read its warnings back as formatted text.
 */
using System;
using System.Collections.Generic;

using Microsoft.Extensions.Logging;

namespace GallaTor.Data.PostgreSql.Tests {
    /// <summary>
    /// The caller's service provider: its logger factory keeps the warnings that workers log.
    /// </summary>
    internal sealed class TestLog : IServiceProvider, ILoggerFactory, ILogger {
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Any other service type gives null, and every category gets this same logger, so all
        /// workers in one test fill one list.
        /// </summary>
        public object GetService(Type serviceType) => serviceType == typeof(ILoggerFactory) ? this : null;

        public ILogger CreateLogger(string categoryName) => this;

        public void AddProvider(ILoggerProvider provider) { }

        public void Dispose() { }

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) {
            // Only warnings are kept; every other level is accepted and dropped.
            if(logLevel == LogLevel.Warning) {
                Warnings.Add(formatter(state, exception));
            }
        }
    }
}
