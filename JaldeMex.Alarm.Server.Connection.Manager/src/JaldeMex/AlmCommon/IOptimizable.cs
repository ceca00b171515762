namespace JaldeMex.AlmCommon
{
    /// <summary>
    /// An interface representing a tag that is part of a set of tag. An optimizable tag can be linked to an alarm cache provider.
    /// In order to retrieve the alarms for a given tag, the caller provides a list of alarmObjectIds. The optimizable tag will 
    /// provide a subset of this list containing only the alarmObjectIds it manages.
    /// </summary>
    internal interface IOptimizable
    {
        /// <summary>
        /// Asynchronously sets the AlarmObjectIds this tag is interested in.
        /// </summary>
        /// <param name="listOfAlarmObjectIds">The collection of potential AlarmObjectIds.</param>
        /// <returns>
        /// An asynchronous task containing the result code.
        /// </returns>
        Torleren.Platform.Tasks.ITask ConstrainAlarmObjectIds(System.Collections.Generic.IReadOnlyCollection<System.Collections.Generic.IReadOnlyCollection<int>> listOfAlarmObjectIds);
    }
}
