/*
 * Collects log text in memory until a caller reads it with ToString.
 */
using System.Text;

namespace Duo
{
    public class LogBuilder
    {
        private StringBuilder _log = new StringBuilder();

        public void Append(string text)
        {
            _log.Append(text);
        }

        public void AppendLine(string line)
        {
            _log.AppendLine(line);
        }

        public void AppendDebugLine(string line)
        {
            // The flag is checked on each call, so debug lines dropped while it was off are not
            // recovered when it turns on.
            if (Util.debugLogging)
            {
                _log.AppendLine(line);
            }
        }

        public override string ToString()
        {
            return _log.ToString();
        }
    }
}
