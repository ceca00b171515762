/*
 * Gives the host's browser interface for picking a symbol to embed, backed by this program's own
 * dialog. Only graphic browsing really works: ShowGraphicBrowser shows an EmbedSymbolDialog
 * modally over the given owner window and wraps the chosen symbol's reference in a
 * GraphicItemReference inside a ReturnValuesImpl. CreateVisualElementFilter returns a filter that
 * ignores all criteria, and the sort order and initial state factories throw
 * NotImplementedException. The dialog is created once and reused across calls, and Dispose
 * releases it.
 */
using ArchestrA.Configuration.GalaxyGraphics;
using ArchestrA.Core;
using ArchestrA.IDE.GalaxyBrowser.Common;
using JaldeMex.Common.DialogService;
using JaldeMex.Graphics.Common;
using System;

namespace JaldeMex.Graphics.Editor
{
    /// <summary>
    /// Provides support for the native embed symbol dialogs.
    /// </summary>
    internal sealed class GalaxyBrowser : IGalaxyBrowser, IDisposable
    {
        private readonly ObjectDetails objectInfo;
        private readonly IGalaxyRepository repository;
        private readonly IntPtr ownerWindow;
        private readonly IServiceProvider serviceProvider;

        /// <summary>
        /// Created on the first ShowGraphicBrowser call and reused after that; Dispose sets it back
        /// to null, so a later call builds a new dialog.
        /// </summary>
        private EmbedSymbolDialog? dialog;

        public GalaxyBrowser(ObjectDetails objectInfo, IGalaxyRepository repository, IntPtr ownerWindow, IServiceProvider serviceProvider)
        {
            this.objectInfo = objectInfo;
            this.repository = repository;
            this.ownerWindow = ownerWindow;
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// All three default GUIDs are Guid.Empty, so the ControlGuid in ShowGraphicBrowser's
        /// result is Guid.Empty too.
        /// </summary>
        public Guid DefaultAttributeBrowserControlGuid => Guid.Empty;

        public Guid DefaultGObjectBrowserControlGuid => Guid.Empty;

        public Guid DefaultGraphicBrowserControlGuid => Guid.Empty;

        public IVisualElementFilter CreateVisualElementFilter(out ERRORCODE pStatus, out string pErrorMessage)
        {
            // The status is the enum's default value, and no error message is given.
            pStatus = default;
            pErrorMessage = null;
            return new VisualElementFilter();
        }

        public IVisualElementSortOrder CreateVisualElementSortOrder(out ERRORCODE pStatus, out string pErrorMessage)
        {
            throw new NotImplementedException();
        }

        public IBrowserInitialState CreateBrowserInitialState(out ERRORCODE pStatus, out string pErrorMessage)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Shows the embed symbol dialog over the editor window; the dialog is kept for the next call,
        /// refreshed when the included projects changed. Returns the chosen symbol, or null when cancelled.
        /// </summary>
        public IaaReturnValues ShowGraphicBrowser(IVisualElementFilter filter, out ERRORCODE pStatus, out string pErrorMessage)
        {
            pStatus = ERRORCODE.NoError;
            pErrorMessage = null;
            if (dialog is null)
            {
                dialog = new EmbedSymbolDialog(objectInfo, repository, serviceProvider);
            }
            else
            {
                // A reused dialog is only re-checked for included projects, not rebuilt.
                dialog.CheckIncludeProjects();
            }

            var dialogService = serviceProvider.GetService<IDialogService>();
            // Disposing what SetOwner returns ends the owner setting once the dialog closes.
            using (dialogService.SetOwner(ownerWindow))
            {
                // Every answer other than OK returns null, while pStatus stays NoError.
                if (dialogService.DisplayModalDialog(dialog) != DialogResponseButtonText.OkButton)
                {
                    return null;
                }
            }

            // The result holds exactly one value: a reference to the symbol chosen in the dialog.
            return new ReturnValuesImpl
            {
                ControlGuid = DefaultGraphicBrowserControlGuid,
                ReturnValues = new object[] { new GraphicItemReference(dialog.SelectedSymbol) }
            };
        }

        public void Dispose()
        {
            // Safe to call again, since the field is cleared after the first dispose.
            if (dialog is not null)
            {
                dialog.Dispose();
                dialog = null;
            }
        }

        private sealed class VisualElementFilter : IVisualElementFilter
        {
            /// <summary>
            /// Criteria are discarded, so this filter never restricts anything.
            /// </summary>
            public void AddCriteria(VisualElementField visualElementField, ComparisonType comparisonType, string value, bool negate)
            {
            }

            public void UnionWithFilter(object visualElementFilter)
            {
                throw new NotImplementedException();
            }
        }

        private sealed class ReturnValuesImpl : IaaReturnValues
        {
            public Guid ControlGuid { get; set; }
            public object[] ReturnValues { get; set; }
        }

        private sealed class GraphicItemReference : IGraphicItemReference
        {
            public GraphicItemReference(string reference)
            {
                Reference = reference;
            }

            public string Reference { get; set; }
            public int Id { get; set; }
            /// <summary>
            /// Only Reference and this type name are filled in; Id and VElementCategory keep their
            /// default values.
            /// </summary>
            public string VisualElementType { get; set; } = "Symbol";
            public VisualElementCategory VElementCategory { get; set; }
        }
    }
}
