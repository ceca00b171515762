namespace JaldeMex.Common.Util
{
    /// <summary>Shows the product help at a topic.</summary>
    public interface IHelpProvider
    {
        void ShowHelp(string topicId);

        void Shutdown();
    }
}
