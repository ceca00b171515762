// Stand-in for the IDE host SDK's content panes (ArchestrA.Visualization.Client.Application.IShowContent) and its
// change-notifying base class (ArchestrA.Visualization.Client.Common.NotificationObject): the host shows a named
// content (a view that plug-ins export by content name) in a pane of a layout.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace ArchestrA.Visualization.Client.Application
{
    /// <summary>Which content goes into which pane of which layout, with the content's start-up properties.</summary>
    public class ShowInPaneParameters
    {
        public string Content { get; set; }

        public string LayoutId { get; set; }

        public string Pane { get; set; }

        public IDictionary<string, object> CustomProperties { get; } = new Dictionary<string, object>();
    }

    /// <summary>Shows contents in the panes of the host's layouts.</summary>
    public interface IShowContent
    {
        void ShowInPane(ShowInPaneParameters parameters);

        void ShowInPane(string content, string layoutId, string pane);

        void ClearPane(string layoutId, string pane);
    }

    /// <summary>The host's pane registry: remembers what each pane shows and tells the window when it changes.</summary>
    public class ShowContentService : IShowContent, IExtension
    {
        private readonly Dictionary<string, ShowInPaneParameters> panes = new Dictionary<string, ShowInPaneParameters>();

        public event EventHandler<ShowInPaneParameters> PaneChanged;

        public string ExtensionTypeName => "ShowContent";

        public ShowInPaneParameters GetPane(string layoutId, string pane)
        {
            ShowInPaneParameters parameters;
            return this.panes.TryGetValue(layoutId + "/" + pane, out parameters) ? parameters : null;
        }

        public void ShowInPane(ShowInPaneParameters parameters)
        {
            this.panes[parameters.LayoutId + "/" + parameters.Pane] = parameters;
            this.PaneChanged?.Invoke(this, parameters);
        }

        public void ShowInPane(string content, string layoutId, string pane)
        {
            this.ShowInPane(new ShowInPaneParameters { Content = content, LayoutId = layoutId, Pane = pane });
        }

        public void ClearPane(string layoutId, string pane)
        {
            this.panes.Remove(layoutId + "/" + pane);
            this.PaneChanged?.Invoke(this, new ShowInPaneParameters { LayoutId = layoutId, Pane = pane });
        }
    }
}

namespace ArchestrA.Visualization.Client.Common
{
    /// <summary>Sequence helpers of the host SDK.</summary>
    public static class EnumerableExtensions
    {
        public static bool IsEmpty<T>(this IEnumerable<T> source) => !System.Linq.Enumerable.Any(source);

        public static IEnumerable<T> Exclude<T>(this IEnumerable<T> source, T element) =>
            System.Linq.Enumerable.Where(source, item => !EqualityComparer<T>.Default.Equals(item, element));
    }

    /// <summary>Base class that raises <see cref="INotifyPropertyChanged.PropertyChanged"/>.</summary>
    public abstract class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged(params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                this.RaisePropertyChanged(propertyName);
            }
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            this.RaisePropertyChanged(((MemberExpression)propertyExpression.Body).Member.Name);
        }
    }
}
