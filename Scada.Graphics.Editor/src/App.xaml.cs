namespace JaldeMex.Graphics.Editor
{
    using System.Windows;

    /// <summary>
    /// The WPF application of the editor process. It is never run: Program.Main pumps its dispatcher with the
    /// WinForms message loop, which raises Startup.
    /// </summary>
    public partial class App : Application
    {
    }
}
