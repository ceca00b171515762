using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.Common.CommandLine
{
    /// <summary>
    /// The switches of the process command line: "-X value", "-Xvalue" or "/X value" (the name ignores case).
    /// </summary>
    public class CommandLine
    {
        private readonly IReadOnlyList<string> args;

        public CommandLine()
            : this(Environment.GetCommandLineArgs().Skip(1))
        {
        }

        public CommandLine(IEnumerable<string> args)
        {
            this.args = args.ToList();
        }

        /// <summary>The value of the switch, "" for a switch without one, or null when it is absent.</summary>
        public string GetValue(string name)
        {
            for (var i = 0; i < this.args.Count; i++)
            {
                var arg = this.args[i];
                if (!IsSwitch(arg) || string.Compare(arg, 1, name, 0, name.Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    continue;
                }

                if (arg.Length > name.Length + 1)
                {
                    return arg.Substring(name.Length + 1).TrimStart(':', '=').Trim('"');
                }

                return i + 1 < this.args.Count && !IsSwitch(this.args[i + 1]) ? this.args[i + 1] : string.Empty;
            }

            return null;
        }

        private static bool IsSwitch(string arg) => arg.Length > 1 && (arg[0] == '-' || arg[0] == '/');
    }
}
