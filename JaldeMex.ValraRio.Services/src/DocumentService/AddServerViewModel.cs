/*
 * Drives a dialog that lets the user pick or type a server to add. BeginSearch runs SSDP discovery
 * on a background task. It keeps only devices whose reported value matches the thumbprint of a
 * locally enumerated certification authority and whose name is not already listed, and the result
 * fills AvailableServers. Typed entries go through NewServer, which keeps at most one typed name
 * in that list. SelectedServer and IsBusy together decide whether the Add button is enabled, and
 * the ssdpClient created by the search is released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JaldeMex.Asb.Deployment.Certificate.Management;
using JaldeMex.Asb.Deployment.Core.Common;
using JaldeMex.Common.DialogService;

namespace JaldeMex.ValraRio.Services.DocumentService
{
  /// <summary>
  /// View model for the Add Server dialog
  /// </summary>
    sealed class AddServerViewModel : BusyModalDialogBase, IDisposable
    {
        readonly IDialogService dialogService;
        string description;
        SsdpClient ssdpClient;
        string newServer;
        string selectedServer;
        IList<string> availableServers;
        /// <summary>
        /// Read by IsConfigurable and IsServerSelected; it is set only through IsBusy so that their
        /// change notifications fire too.
        /// </summary>
        bool isBusy;

        /// <summary>
        /// Constructor for the view model
        /// </summary>
        /// <param name="dialogService">Pointer to the dialog service, where this view
        /// model dialog was shown.</param>
        public AddServerViewModel(IDialogService dialogService)
            : base(enableProgress: true)
        {
            this.dialogService = dialogService;
        }

        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                RaisePropertyChanged("IsBusy");
                // IsServerSelected is raised here because the Add button's enabled state is bound
                // to it; without this the button would not re-evaluate when a search starts or
                // ends.
                RaisePropertyChanged("IsConfigurable");
                RaisePropertyChanged("IsServerSelected");
            }
        }

        public bool IsConfigurable
        {
            get { return !isBusy; }
        }

        public override string Title
        {
            get { return Resources.AddServer_Title; }
        }

        public bool IsServerSelected
        {
            // Any non-blank text counts as a selection; the name is not checked against the
            // discovered list.
            get { return !IsBusy && !string.IsNullOrWhiteSpace(SelectedServer); }
        }

        public string NewServer
        {
            get
            {
                return newServer;
            }
            // Keeps one typed entry in AvailableServers. Example: with list [a, b], setting "c"
            // gives [a, b, c]; then setting "d" removes the earlier "c" and gives [a, b, d];
            // setting "a" only selects it and leaves both the list and newServer unchanged.
            // SelectedServer is updated even for blank input.
            set
            {
                SelectedServer = value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    // A copy is edited and then reassigned so the AvailableServers setter raises
                    // its notification; AvailableServers must already hold a list when a non-blank
                    // value arrives.
                    var tmpAvailableServers = AvailableServers.ToList();
                    if (!tmpAvailableServers.Contains(value))
                    {
                        // remove the last added item only if it is not in the discovered url list
                        if (!string.IsNullOrWhiteSpace(newServer) &&
                            tmpAvailableServers.Contains(newServer))
                        {
                            tmpAvailableServers.Remove(newServer);
                        }

                        tmpAvailableServers.Add(value);
                        AvailableServers = tmpAvailableServers;
                        newServer = value;
                        RaisePropertyChanged("NewServer");
                    }
                }
            }
        }

        public IList<string> AvailableServers
        {
            get { return availableServers; }
            set
            {
                availableServers = value;
                RaisePropertyChanged("AvailableServers");
            }
        }

        public string SelectedServer
        {
            get { return selectedServer; }
            set
            {
                selectedServer = value;
                RaisePropertyChanged("SelectedServer");
                RaisePropertyChanged("IsServerSelected");
            }
        }

        public override IEnumerable<DialogResponseButton> ResponseButtons
        {
            get
            {
                return new[]
                       {
                           new DialogResponseButton("OkButton")
                           {
                               // IsEnabledProperty names the view-model property by string, so
                               // renaming IsServerSelected means changing this text as well.
                               Text = Resources.Add_Label, IsEnabledProperty = "IsServerSelected"
                           },
                           new DialogResponseButton("CancelButton")
                       };
            }
        }

        public string Description
        {
            get { return description; }
            set
            {
                description = value;
                RaisePropertyChanged("Description");
            }
        }

        public Uri ServerAddress
        {
            get { return new Uri("https://" + SelectedServer + "/"); }
        }

        /// <summary>
        /// Begin pinging for other ASB servers on the network
        /// </summary>
        /// <param name="existingServers">Servers currently listed in the parent EntityDocument.</param>
        public void BeginSearch(IEnumerable<string> existingServers)
        {
            // Set before the task starts, so the dialog shows busy and the Add button is disabled
            // at once.
            IsBusy = true;

            Task.Factory.StartNew(() =>
            {
                // Each run of the callback builds a fresh list and replaces AvailableServers
                // instead of merging into it.
                ssdpClient = new SsdpClient(x =>
                                            {
                                                // Dump the list of discovered servers for this client instance. 
                                                var discoveredServers = new List<string>();
                                                foreach (var device in x)
                                                {
                                                    var serialNumber = X509Utilities.EnumerateCertificationAuthorities().Select(cer => cer.Thumbprint);
                                                    // A device is kept only if its Value equals a
                                                    // non-blank authority thumbprint and its Key matches
                                                    // no existing server name, both compared ignoring
                                                    // case.
                                                    if (serialNumber.Any(
                                                        tp => !string.IsNullOrWhiteSpace(tp) && tp.Equals(device.Value, StringComparison.OrdinalIgnoreCase)
                                                        )
                                                        && !existingServers.Any(s => device.Key.Equals(s,
                                                            StringComparison.OrdinalIgnoreCase))
                                                        )
                                                        discoveredServers.Add(device.Key);
                                                }

                                                // Puts the user's typed server back in, so a
                                                // discovery result does not drop it.
                                                if (!string.IsNullOrWhiteSpace(NewServer))
                                                {
                                                    discoveredServers.Add(NewServer);
                                                }
                                                AvailableServers = discoveredServers;
                                            });
                ssdpClient.BeginSearch(timeout: TimeSpan.FromSeconds(2));
                IsBusy = false;
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public void Dispose()
        {
            // Handles Dispose before any search created a client, and repeated Dispose calls.
            if (ssdpClient != null)
            {
                ssdpClient.Dispose();
                ssdpClient = null;
            }
        }
    }
}
