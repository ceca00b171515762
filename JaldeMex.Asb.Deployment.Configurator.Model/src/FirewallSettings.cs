namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using HNetCfg = NetFwTypeLib;

    /// <summary>
    /// Applies and verifies firewall settings.
    /// </summary>
    public static class FirewallSettings
    {
        /// <summary>
        /// Scopes for firewall setting.
        /// </summary>
        private const HNetCfg.NET_FW_SCOPE_ FirewallScope = HNetCfg.NET_FW_SCOPE_.NET_FW_SCOPE_ALL;

        /// <summary>
        /// The protocol on the firewall port to use.
        /// </summary>
        private const HNetCfg.NET_FW_IP_PROTOCOL_ FirewallProtocol = HNetCfg.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;

        /// <summary>
        /// Check whether or not a port is present in the firewall. If it is there it will be also checked for the correct protocol and enable state.
        /// </summary>
        /// <param name="ruleName">The name of the rule the port must have.</param>
        /// <param name="portNumber">The number of the port to check.</param>
        /// <returns>True if the <paramref name="portNumber"/> is open in the firewall.</returns>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "PortIs")]
        public static bool PortIsOpen(string ruleName, ushort portNumber)
        {
            if (string.IsNullOrWhiteSpace(ruleName))
            {
                throw new ArgumentException("Rule name is invalid", "ruleName");
            }

            // The rule is looked up by name through the FwPolicy2 COM object.
            var firewallPolicy = (HNetCfg.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            try
            {
                var rule = firewallPolicy.Rules.Item(ruleName);
                // The rule must be enabled, use TCP and list the port, either directly or inside a
                // range.
                if (rule.Enabled && rule.Protocol == (int)FirewallProtocol && PortIsRegistered(rule.LocalPorts, portNumber))
                {
                    return true;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                // Item does not exist in the list"
                return false;
            }

            return false;
        }

        /// <summary>
        /// Method to open the specified port
        /// </summary>
        /// <param name="ruleName">The name of the rule to be associated with the port in the firewall.</param>
        /// <param name="portNumber">The port numeber to open.</param>
        public static void OpenPort(string ruleName, ushort portNumber)
        {
            if (string.IsNullOrWhiteSpace(ruleName))
            {
                throw new ArgumentException("Rule name is invalid", "ruleName");
            }

            var firewallPolicy = (HNetCfg.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            try
            {
                var rule = firewallPolicy.Rules.Item(ruleName);
                // An existing rule gets the port appended to its list; it is not replaced.
                if (!PortIsRegistered(rule.LocalPorts, portNumber))
                {
                    var ruleLocalPorts = rule.LocalPorts;
                    AddPortToExistingRule(ref ruleLocalPorts, portNumber);
                    rule.LocalPorts = ruleLocalPorts;
                }

                if (!rule.Enabled)
                {
                    rule.Enabled = true;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                // Item does not exist in the list
                AddPortToNewRule(ruleName, portNumber);
            }
        }

        /// <summary>
        /// Adds the new entry to the firewall rule.
        /// </summary>
        /// <param name="ruleName">The rule name into which to add the port.</param>
        /// <param name="portNumber">The port number associated the the rule.</param>
        private static void AddPortToNewRule(string ruleName, ushort portNumber)
        {
            var firewallMgr = (HNetCfg.INetFwMgr)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr"));
            var newFirewallRule = (HNetCfg.INetFwOpenPort)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWOpenPort"));
            var firewallProfile = firewallMgr.LocalPolicy.CurrentProfile;
            newFirewallRule.Scope = FirewallScope;
            newFirewallRule.Enabled = true;
            newFirewallRule.Name = ruleName;
            newFirewallRule.Port = portNumber;
            newFirewallRule.Protocol = FirewallProtocol;

            firewallProfile.GloballyOpenPorts.Add(newFirewallRule);
        }

        /// <summary>
        /// Adds the specified port to the local port list if it is not already present.
        /// </summary>
        /// <param name="localPorts">The local ports.</param>
        /// <param name="portNumber">The port number to add.</param>
        private static void AddPortToExistingRule(ref string localPorts, ushort portNumber)
        {
            // An empty port list becomes just this port, for example "8443".
            if (string.IsNullOrEmpty(localPorts))
            {
                localPorts = portNumber.ToString(CultureInfo.InvariantCulture);
                return;
            }

            if (PortIsRegistered(localPorts, portNumber))
            {
                return;
            }

            // For example, "80,443" with port 8443 becomes "80,443,8443".
            localPorts = string.Format(CultureInfo.InvariantCulture, "{0},{1}", localPorts, portNumber.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Determines whether the given port is registered in the specified list of ports.
        /// </summary>
        /// <param name="localPorts">The local ports.</param>
        /// <param name="portNumber">The port number.</param>
        /// <returns>True if the port number matches one in the list; otherwise, false.</returns>
        private static bool PortIsRegistered(string localPorts, ushort portNumber)
        {
            // Entries are either single ports or inclusive ranges; "8000-8010" matches 8005. A
            // range whose end is below its start never matches.
            foreach (var registeredPort in localPorts.Split(','))
            {
                int port;
                if (int.TryParse(registeredPort, out port) && port == portNumber)
                {
                    return true;
                }

                // Can the string be split?
                var range = registeredPort.Split('-');
                var start = 0;
                var end = 0;
                if (range.Length > 1 && int.TryParse(range[0], out start) && int.TryParse(range[1], out end) && end >= start)
                {
                    // The source port port was somewhere within the range specified
                    var count = (end - start) + 1;
                    if (Enumerable.Range(start, count).Any(i => i == portNumber))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
