/*
 * At module load, registers an AssemblyResolve handler that answers failed loads of an older
 * version of a listed assembly by loading the listed version instead.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace JaldeMex.Asb.Deployment.Configurator.Common
{
#pragma warning disable SA1649 // File name must match first type name
    internal static class BindingRedirectHandler
#pragma warning restore SA1649 // File name must match first type name
    {
        #region InitLibrariesFromManifest
        [ModuleInitializer]
        public static void InitBindingRedirects()
        {
            var redirects = assemblies.Select(l => new AssemblyName(l)).ToList();
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var requested = new AssemblyName(e.Name);
                var similar = redirects.FirstOrDefault(
                    r => requested.Name == r.Name &&
                    requested.Version < r.Version &&
                    requested.CultureName == r.CultureName &&
                    requested.GetPublicKeyToken().SequenceEqual(r.GetPublicKeyToken()));

                return similar != null ? Assembly.Load(similar) : null;
            };
        }

        private static readonly string[] assemblies = new string[]
{
            "Newtonsoft.Json, Version=13.0.0.0, Culture=neutral, PublicKeyToken=30ad4fe6b2a6aeed",
};
        #endregion
    }
}
