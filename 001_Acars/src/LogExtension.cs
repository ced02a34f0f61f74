using NLog;
using Unity.Builder;
using Unity.Extension;
using Unity.Strategies;

namespace Acars
{
    /// <summary>
    /// Adds a strategy at the Creation stage of every Unity build. Its PreBuildUp body is empty, so
    /// it logs nothing.
    /// </summary>
    internal class LogExtension : UnityContainerExtension
    {
        private readonly ILogger _logger;

        public LogExtension(ILogger logger)
        {
            _logger = logger;
        }

        protected override void Initialize()
        {
            Context.Strategies.Add(new LoggingStrategy(_logger), UnityBuildStage.Creation);
        }

        private class LoggingStrategy : BuilderStrategy
        {
            private readonly ILogger _log;

            public LoggingStrategy(ILogger log)
            {
                _log = log;
            }

            public override void PreBuildUp(ref BuilderContext context)
            {
            }
        }
    }
}
