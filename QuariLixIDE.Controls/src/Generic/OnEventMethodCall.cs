namespace JaldeMex.ValraRio.Controls.Generic
{
    using System;
    using System.Reflection;
    using System.Windows;

    /// <summary>
    /// On event method call.
    /// </summary>
    public class OnEventMethodCall : MethodCall
    {
        /// <summary>
        /// Defines the <see cref="EventSourceProperty" /> property
        /// </summary>
        public static readonly DependencyProperty EventSourceProperty =
            DependencyProperty.Register(
                "EventSource",
                typeof(object),
                typeof(OnEventMethodCall),
                new FrameworkPropertyMetadata(EventSourceChanged));

        /// <summary>
        /// The event info
        /// </summary>
        private EventInfo eventInfo;

        /// <summary>
        /// The event handler
        /// </summary>
        private Delegate eventHandler;

        /// <summary>
        /// The event source
        /// </summary>
        private object eventSource;

        /// <summary>
        /// Gets or sets the name of the event.
        /// </summary>
        public string EventName { get; set; }

        /// <summary>
        /// Gets or sets the event source.
        /// </summary>
        public object EventSource
        {
            // With no EventSource bound, the event is looked up on Owner, which is the element the
            // call is attached to.
            get => this.GetValue(EventSourceProperty) ?? this.Owner;
            set => this.SetValue(EventSourceProperty, value);
        }

        /// <summary>
        /// Events the source changed.
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        public static void EventSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var eventSink = d as OnEventMethodCall;
            eventSink.OnEventSourceChanged(e.NewValue, e.OldValue);
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Initialize()
        {
            // Any earlier handler is removed first, so rebuilding after a source change does not
            // stay wired to the old source.
            this.ReleaseEvent();

            if (this.EventSource != null && !string.IsNullOrEmpty(this.EventName))
            {
                this.eventInfo = this.GetEvent();

                if (this.eventInfo != null)
                {
                    // The source is stored so the handler can be removed from this exact object
                    // later, even after EventSource changes.
                    this.eventSource = this.EventSource;

                    // HandleEvent takes (object, EventArgs). CreateDelegate accepts it for any
                    // handler type whose arguments derive from EventArgs, and throws for handler
                    // types that do not fit.
                    var method = this.GetType().GetMethod("HandleEvent", BindingFlags.Public | BindingFlags.Instance);
                    this.eventHandler = Delegate.CreateDelegate(this.eventInfo.EventHandlerType, this, method);

                    this.eventInfo.AddEventHandler(this.EventSource, this.eventHandler);
                }
            }
        }

        /// <summary>
        /// Handles the event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        public void HandleEvent(object sender, EventArgs e)
        {
            // Target, MethodName and Arguments are read when the event fires, so changes to them
            // apply without subscribing again.
            MethodCaller.InvokeMethod(this.Target, this.MethodName, this.Arguments);
        }

        /// <summary>
        /// Called when [event source changed].
        /// </summary>
        /// <param name="newValue">The new value.</param>
        /// <param name="oldValue">The old value.</param>
        private void OnEventSourceChanged(object newValue, object oldValue)
        {
            // The subscription is rebuilt against the current EventSource.
            this.Initialize();
        }

        /// <summary>
        /// Releases the event.
        /// </summary>
        private void ReleaseEvent()
        {
            // A handler exists only after a successful subscribe, and eventInfo and eventSource
            // were set alongside it.
            if (this.eventHandler != null)
            {
                this.eventInfo.RemoveEventHandler(this.eventSource, this.eventHandler);
                this.eventHandler = null;
                this.eventSource = null;
            }
        }

        /// <summary>
        /// Retrieves the event using the event source and its name.
        /// </summary>
        /// <returns>The event retrieved.</returns>
        private EventInfo GetEvent()
        {
            var type = this.EventSource.GetType();
            // The lookup by name finds only public events on the source's runtime type.
            return type.GetEvent(this.EventName);
        }
    }
}
