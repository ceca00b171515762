/*
 * A base WPF control for the graphics browsers. Its constructor wraps the first running app as an
 * IServiceProvider, and a derived constructor then passes a view model built from it to
 * Initialize. The GotoParameter dependency property forwards each non-null value to the view
 * model's GotoError, and Dispose disposes the view model and clears the DataContext.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ArchestrA.Visualization.Client.Application.View;

namespace JaldeMex.ValraRio.Controls
{
    public partial class BrowseGraphicsView : UserControl, IDisposable
    {
        /// <summary>
        /// The default is null, and WPF calls OnGotoParameterChanged only when the stored value
        /// changes, so setting the same parameter again does not call GotoError again.
        /// </summary>
        public static readonly DependencyProperty GotoParameterProperty = DependencyProperty.Register(
            "GotoParameter",
            typeof(EntityGotoParameter),
            typeof(BrowseGraphicsView),
            new PropertyMetadata(null, OnGotoParameterChanged));

        /// <summary>
        /// With no app, ServiceProvider stays null.
        /// </summary>
        protected BrowseGraphicsView()
        {
            // Only the first entry of App.Apps is used.
            var app = App.Apps.FirstOrDefault();
            if (app == null)
            {
                return;
            }

            ServiceProvider = new AppToIServiceProviderAdapter(app);
        }

        public EntityGotoParameter GotoParameter
        {
            get { return (EntityGotoParameter)GetValue(GotoParameterProperty); }
            set { SetValue(GotoParameterProperty, value); }
        }

        protected IServiceProvider ServiceProvider { get; }

        /// <summary>
        /// The view model is kept in DataContext rather than in a field, so XAML bindings and this
        /// property always refer to the same object.
        /// </summary>
        private protected BrowseGraphicsViewModel ViewModel
        {
            get { return (BrowseGraphicsViewModel)DataContext; }
            private set { DataContext = value; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (disposing && ViewModel != null)
            {
                ViewModel.Dispose();
                // Clearing DataContext detaches the bindings from the disposed view model and
                // makes a second Dispose call skip it.
                ViewModel = null;
            }
        }

        private static void OnGotoParameterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (BrowseGraphicsView)d;
            // Setting the parameter back to null does nothing.
            if (view.GotoParameter != null)
            {
                view.ViewModel.GotoError(view.GotoParameter);
            }
        }

        private protected void Initialize(BrowseGraphicsViewModel viewModel)
        {
            // DataContext is set before InitializeComponent, so the XAML is built against the view
            // model from the start.
            ViewModel = viewModel;
            InitializeComponent();
        }
    }
}
