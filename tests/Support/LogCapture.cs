using System;
using System.Linq;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;

namespace zalleria.Tests.Support
{
    /// <summary>
    /// Collects what the program logs to log4net's default repository while it is alive.
    /// </summary>
    public sealed class LogCapture : IDisposable
    {
        private readonly MemoryAppender _appender = new MemoryAppender();
        private readonly Hierarchy _hierarchy = (Hierarchy)LogManager.GetRepository();

        public LogCapture()
        {
            _hierarchy.Root.AddAppender(_appender);
            _hierarchy.Configured = true;
        }

        public string Text => string.Join("\n", _appender.GetEvents().Select(e => e.RenderedMessage));

        /// <summary>
        /// Waits up to the timeout for a line containing the text.
        /// </summary>
        public bool WaitFor(string text, int timeoutMs = 15000)
        {
            return SpinWait.SpinUntil(() => Text.Contains(text), timeoutMs);
        }

        public void Dispose()
        {
            _hierarchy.Root.RemoveAppender(_appender);
        }
    }
}
