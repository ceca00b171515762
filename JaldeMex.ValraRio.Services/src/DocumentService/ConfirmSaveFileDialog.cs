/*
 * Asks whether to save or discard the changes to one document, and hands the answer to the
 * document manager. Title, Text and Prompt default to resource strings, and Text and Prompt have
 * the document's display name formatted in. The six-argument constructor replaces all three. Save
 * runs inside DoWorkAsync under a busy message. Discard calls the manager directly.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JaldeMex.Common.DialogService;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    public class ConfirmSaveFileDialog : BusyModalDialogBase
    {
        private readonly IDocument document;
        private readonly IDocumentManager documentManager;
        private readonly bool isCancellable;
        /// <summary>
        /// Resource default; the six-argument constructor overwrites it after the chained
        /// constructor has run.
        /// </summary>
        private readonly string title = Resources.ConfirmSaveFileDialog_Title;

        public ConfirmSaveFileDialog(IDocumentManager documentManager, IDocument document, bool isCancellable)
            : base(true)
        {
            this.document = document;
            this.documentManager = documentManager;
            this.MinWidth = 520;
            this.isCancellable = isCancellable;
            this.AutoCloseDialog = true;

            this.Text = string.Format(Resources.ConfirmSaveFileDialog_Text, this.document.DisplayName);
            this.Prompt = string.Format(Resources.ConfirmSaveFileDialog_Prompt, this.document.DisplayName);
        }

        /// <summary>
        /// Chains to the first constructor, so the document must be non-null: its DisplayName is
        /// read there before these values replace the formatted defaults.
        /// </summary>
        public ConfirmSaveFileDialog(IDocumentManager documentManager, IDocument document, bool isCancellable, string title, string text, string prompt)
            :this (documentManager, document, isCancellable)
        {
            this.title = title;
            this.Text = text;
            this.Prompt = prompt;
        }
        public override string Title
        {
            get
            {
                return this.title;
            }
        }
        public string Text { get; private set; }
        public string Prompt { get; private set; }
        public override IEnumerable<DialogResponseButton> ResponseButtons
        {
            get
            {
                // Only a cancellable dialog gets a third CancelButton with no handler; otherwise
                // the user must pick Save or Discard.
                if (this.isCancellable)
                {
                    return new[]
                    {
                        new DialogResponseButton("YesButton", OnSave) { Text = Resources.SaveButton_Label },
                        new DialogResponseButton("NoButton", OnDiscard) { Text = Resources.DiscardButton_Label},
                        new DialogResponseButton("CancelButton")
                    };
                }
                return new[]
                {
                    new DialogResponseButton("YesButton", OnSave) { Text = Resources.SaveButton_Label },
                    new DialogResponseButton("NoButton", OnDiscard) { Text = Resources.DiscardButton_Label},
                };

            }
        }

        public override IEnumerable<DialogResponseButton> NotificationResponseButtons
        {
            get
            {
                return new[] {new DialogResponseButton("CloseButton")};
            }
        }

        /// <summary>
        /// Names the button wired to OnSave.
        /// </summary>
        public override string DefaultResponseButtonId
        {
            get
            {
                return "YesButton";
            }
        }

        private async Task<bool> OnDiscard()
        {
            // Exceptions from Discard propagate; on completion the handler always reports true.
            await this.documentManager.Discard(this.document);
            return true;
        }

        private async Task<bool> OnSave()
        {
            // The save result is turned into DoWorkAsync's result by
            // ConvertToInteractionTaskResult, and OnSave returns whatever DoWorkAsync yields.
            var result = await this.DoWorkAsync(Resources.ConfirmSaveFileDialog_BusyMessage, string.Empty, async () =>
            {
                var saveDocumentResult = await this.documentManager.Save(this.document);

                return saveDocumentResult.ConvertToInteractionTaskResult();
            });

            return result;
        }
    }
}
