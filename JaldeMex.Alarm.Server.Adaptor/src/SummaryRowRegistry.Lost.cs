// The lost half of the partial SummaryRowRegistry: the ready callback of its window view.
namespace JaldeMex.Alarm.Server.Adaptor
{
    public partial class SummaryRowRegistry
    {
        /// <summary>
        /// The window view opened by OpenWindowView has its data: Current can be read.
        /// </summary>
        private void OnWindowViewReady(AlarmViewReadyEventArgs args)
        {
            _isRefreshing = false;
        }
    }
}
