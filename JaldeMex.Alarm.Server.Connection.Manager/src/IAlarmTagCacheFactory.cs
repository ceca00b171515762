namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System.Globalization;
    using JaldeMex.Alarm.Server.Model.Interfaces;

    /// <summary>
    /// Factory used to provide <see cref="IUnfilteredAlarmTagCache"/> instances.
    /// </summary>
    public interface IAlarmTagCacheFactory
    {
        /// <summary>
        /// Retrieves an instance of <see cref="IUnfilteredAlarmTagCache"/> for the given culture.
        /// </summary>
        /// <param name="culture">The culture.</param>
        IUnfilteredAlarmTagCache CreateTagCache(CultureInfo culture);

        /// <summary>
        /// Releases the tag cache associated with the given culture.
        /// </summary>
        /// <param name="culture">The culture.</param>
        void ReleaseTagCache(CultureInfo culture);
    }
}
