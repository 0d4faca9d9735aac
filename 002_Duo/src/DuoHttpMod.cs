/*
 * Concrete module that reads its settings once, at construction, from a fixed registry path, and
 * treats a request for logoff.aspx as a log-off.
 */
using System;
using System.Web;

namespace Duo
{
    /// <summary>
    /// The module that a web site names in its web.config.
    /// </summary>
    public class DuoHttpMod : DuoWebHttpMod
    {
        public DuoHttpMod()
        {
            // settingsKeyPath returns a constant, so reading it here during construction already
            // gives the final path.
            property_config = new MachineConfiguration(settingsKeyPath);
        }

        public override MachineConfiguration config
        {
            get
            {
                return property_config;
            }
        }

        public override string settingsKeyPath
        {
            get
            {
                return DuoConstants.REGISTRY_PATH;
            }
        }

        protected override bool ShouldRequestedResourceLogOff(HttpContext context, LogBuilder log)
        {
            // A case-insensitive suffix test, so "/app/LogOff.aspx" counts as a log-off.
            return GetRequestedResourceRelativeToApplication(context).EndsWith("logoff.aspx", StringComparison.OrdinalIgnoreCase);
        }
    }
}
