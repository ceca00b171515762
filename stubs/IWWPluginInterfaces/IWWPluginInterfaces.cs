// Stand-in for the configurator host's plug-in interfaces (IWWPluginInterfaces.dll, shipped with the
// configurator host program, not served as a package): the contract the host uses to load, order and
// drive its feature plug-ins, and the call back from a plug-in to the host.
using System;

namespace IWWPluginInterfaces
{
    /// <summary>
    /// A configurator feature (one page of the host). The host sets Host, calls Initialize once
    /// and LoadFeature each time the page is shown, reads attributes (status, names, version) and
    /// calls Configure or UnConfigure from its own buttons.
    /// </summary>
    public interface IWWFeature
    {
        IWWFeatureHost Host { get; set; }

        bool ConfigurationAllowed { get; }

        void Initialize();

        void LoadFeature();

        void Configure();

        void UnConfigure();

        string GetAttribute(string attributename);
    }

    /// <summary>
    /// The host side: a plug-in sends a request name with a value (e.g. "setconfigurebuttonenabled",
    /// "true") and gets the host's answer back.
    /// </summary>
    public interface IWWFeatureHost
    {
        string GetHostInfo(string request, string value, string extra);
    }

    /// <summary>
    /// Orders the plug-ins in the host's feature list (lower first).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class pluginFeatureOrderAttribute : Attribute
    {
        public pluginFeatureOrderAttribute(int order)
        {
            this.Order = order;
        }

        public int Order { get; }
    }
}
