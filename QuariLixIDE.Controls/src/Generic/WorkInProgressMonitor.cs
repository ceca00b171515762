/*
 * Tracks whether work is running by listening for work-started and work-finished events from the
 * event aggregator. Each started event from a monitored sender adds that sender to a set and sets
 * IsWorkInProgress to true. Each finished event removes the sender and recomputes the flag from
 * whether any senders remain. With Global scope every sender counts; otherwise only the object
 * given to the constructor does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArchestrA.Visualization.Controls;
using JaldeMex.ValraRio.Controls.Generic.Events;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.EventAggregator;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.ValraRio.Controls.Generic
{
    /// <summary>
    ///     Shows whether there is work in progress that matches the provided criteria.
    /// </summary>
    public class WorkInProgressMonitor : ViewModelBase
    {
        private readonly WorkScope scope;
        private readonly object objectToMonitor;
        private bool isWorkInProgress;

        /// <summary>
        /// This is a set, so a sender that starts twice is held once, and a single finished event
        /// clears it.
        /// </summary>
        private readonly HashSet<object> workingObjects = new HashSet<object>();

        public WorkInProgressMonitor(IServiceProvider serviceProvider, WorkScope scope = WorkScope.Global, object objectToMonitor = null)
        {
            ThrowHelper.ThrowIfArgumentNull(serviceProvider, nameof(serviceProvider));

            var eventAggregator = serviceProvider.GetService(typeof(IEventAggregatorService)) as IEventAggregatorService;
            ThrowHelper.ThrowIfArgumentNull(eventAggregator, nameof(eventAggregator));

            eventAggregator.Register<WorkStartedEvent>(this, OnWorkStarted);
            eventAggregator.Register<WorkFinishedEvent>(this, OnWorkFinished);

            this.scope = scope;
            this.objectToMonitor = objectToMonitor;
        }

        /// <summary>
        ///     Gets a value indicating whether there is work in progress
        /// </summary>
        public bool IsWorkInProgress
        {
            get => isWorkInProgress;
            private set => SetProperty(ref isWorkInProgress, value, nameof(IsWorkInProgress));
        }

        private void OnWorkStarted(WorkStartedEvent workStartedEvent)
        {
            if (IsMonitoredObject(workStartedEvent.Sender))
            {
                workingObjects.Add(workStartedEvent.Sender);
                IsWorkInProgress = true;
            }
        }

        private void OnWorkFinished(WorkFinishedEvent workFinishedEvent)
        {
            if (IsMonitoredObject(workFinishedEvent.Sender))
            {
                workingObjects.Remove(workFinishedEvent.Sender);
                // For example, if A and B have both started, A finishing leaves B, so the flag
                // stays true.
                IsWorkInProgress = workingObjects.Any();
            }
        }

        private bool IsMonitoredObject(object obj)
        {
            // For any scope other than Global, the sender is compared by reference with
            // objectToMonitor. With the default null, only events whose Sender is null match.
            return scope == WorkScope.Global || obj == objectToMonitor;
        }
    }
}
