using log4net;

namespace OutlookAddIn1.Misc
{
    /// <summary>
    /// Every instance shares one static log4net logger named after FastLogger.
    /// </summary>
    public class FastLogger
    {
        public ILog Log => _log;
        private static readonly ILog _log = LogManager.GetLogger(typeof(FastLogger));
    }
}
