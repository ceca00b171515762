namespace Torleren.PelnoVik.RuntimeManager
{
    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Kind of a component. The configuration names server kinds (DataServer, BulkServer ...),
    /// the UI the roles they fill (Alarm, Trends ...); the names of one kind share its value.
    /// </summary>
    public enum TorlerenComponentEnum
    {
        None,
        Cicode,
        Client = Cicode,
        Ui = Cicode,
        IOServer,
        Alarm,
        DataServer = Alarm,
        Reports,
        ReportServer = Reports,
        Trends,
        BulkServer = Trends,
        OpcDaServer,
        Plugin = OpcDaServer,
        WebServer,
        OPCServerName,
    }

    /// <summary>
    /// One component hosted by a product process, written in process strings as its type name,
    /// optionally followed by '.' and its name (e.g. "IOServer.Cluster1.IOServer1").
    /// </summary>
    [Serializable]
    public class TorlerenComponent
    {
        public TorlerenComponent(string componentString)
        {
            string text = (componentString ?? string.Empty).Trim();
            int dot = text.IndexOf('.');
            Type = GetComponentType(dot < 0 ? text : text.Substring(0, dot));
            Name = dot < 0 ? string.Empty : text.Substring(dot + 1);
        }

        public TorlerenComponent(string name, TorlerenComponentEnum type)
        {
            Name = name ?? string.Empty;
            Type = type;
        }

        public string Name { get; private set; }

        public TorlerenComponentEnum Type { get; private set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Name) ? Type.ToString() : Type + "." + Name;
        }

        /// <summary>
        /// The component type named by the first part of a component string; None when unknown.
        /// </summary>
        public static TorlerenComponentEnum GetComponentType(string componentString)
        {
            string text = (componentString ?? string.Empty).Trim();
            int dot = text.IndexOf('.');
            if (dot >= 0)
            {
                text = text.Substring(0, dot);
            }
            TorlerenComponentEnum type;
            return Enum.TryParse(text, true, out type) && !text.All(char.IsDigit) ? type : TorlerenComponentEnum.None;
        }

        public static bool IsValidComponentStrings(string[] componentStrings)
        {
            return componentStrings != null && componentStrings.All(s => GetComponentType(s) != TorlerenComponentEnum.None);
        }

        /// <summary>
        /// Same components, in any order, compared by their strings ignoring case.
        /// </summary>
        public static bool IsSameComponents(TorlerenComponent[] a, TorlerenComponent[] b)
        {
            if (a == null || b == null)
            {
                return a == b;
            }
            var left = a.Select(c => c.ToString().ToUpperInvariant()).OrderBy(s => s);
            var right = b.Select(c => c.ToString().ToUpperInvariant()).OrderBy(s => s);
            return a.Length == b.Length && left.SequenceEqual(right);
        }

        internal void Write(BinaryWriter bw)
        {
            bw.Write(Name);
            bw.Write((int)Type);
        }

        internal static TorlerenComponent Read(BinaryReader br)
        {
            string name = br.ReadString();
            return new TorlerenComponent(name, (TorlerenComponentEnum)br.ReadInt32());
        }
    }
}
