namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System;
    using System.Collections.Generic;
    using AlmCommon;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// The base class for all paged data access classes.
    /// </summary>
    internal abstract class BasePagedDataAccess : BaseReleasable, IPagedDataAccess
    {
        /// <summary>
        /// Identifies this instance so that a later predicated call can find it again.
        /// </summary>
        private readonly int _handle;

        #region Public Interface

        /// <inheritdoc />
        public abstract IRegisterTaskCallback<IDataErrorEventArgs> DataError { get; }

        /// <inheritdoc />
        public abstract IRegisterTaskCallback<IPagedDataAccess> Connected { get; }

        /// <inheritdoc />
        public abstract IRegisterTaskCallback<ChangeNotificationArgs> ChangeNotification { get; protected set; }

        /// <inheritdoc />
        public abstract ITask<long> Initialize(IAlarmFilter filter, int pageSize);

        /// <inheritdoc />
        public abstract ITask<IList<IAlarmRow>, FilterType> Change(int startPage, int numberOfPages);

        /// <inheritdoc />
        public abstract ITask<int> Delete(int startIndex, int count, string user, string address);

        /// <inheritdoc />
        public abstract ITask<int> Delete(IList<IAlarmRow> rows, string user, string address);

        /// <inheritdoc />
        public abstract ITask<CommandStatus, IConvertible> SetTime(string cluster, string recordId, DateTime value, TimeType type, string user, string address);

        /// <inheritdoc />
        public abstract ITask<CommandStatus, IConvertible> AddComment(string cluster, string recordId, string value, string user, string address);
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="handle">Handle used to pull up the passed in data access from a predicated call</param>
        protected BasePagedDataAccess(int handle) : base(false)
        {
            // The false argument is passed to BaseReleasable. Its meaning is defined in that
            // class.
            _handle = handle;
        }

        /// <summary>
        /// Handle for a predicated call
        /// </summary>
        public int Handle => _handle;
    }
}
