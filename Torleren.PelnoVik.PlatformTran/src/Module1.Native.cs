// The half of Module1 that the decompiled transport glue lacks, and the native credential record.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Torleren.PelnoVik.PlatformTran;
using Torleren.Platform.Transport;

[assembly: InternalsVisibleTo("MixedMode.Tests")]

/// <summary>
/// The native sign-in record: the user name, then at offset 513 the password (or its hash), both
/// zero-terminated ANSI.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct CredBlob
{
    public fixed sbyte UserName[513];
    public fixed sbyte Password[513];
}

internal unsafe partial class Module1
{
    /// <summary>Tells the native side that a sign-in on a client session ended (accepted or refused).</summary>
    internal static void PlatformTranSessionAuthenticationCompletedHandler(object sender, EventArgs e)
    {
        var proxy = sender as PlatformSessionProxy;
        if (proxy != null)
        {
            proxy.NotifyAuthenticationCompleted(proxy.AuthenticationLevel != SessionAuthenticationLevel.None);
        }
    }
}
