/*
 * Maps a SCADA error onto a dialog task result so its outcome, message and the error itself can
 * flow through the dialog service.
 */
using System.Threading.Tasks;

using JaldeMex.Common.DialogService;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services
{
    public static class ErrorExtensions
    {
        public static IDialogTaskResult ConvertToInteractionTaskResult(this IError error)
        {
            // Failed is the fallback, so any error code other than Success and Warning reports as
            // failure; the message and the error still travel in the result.
            var resultCode = DialogTaskResultCode.Failed;

            switch (error.ErrorCode)
            {
                case ErrorCode.Success:
                    resultCode = DialogTaskResultCode.Success;
                    break;

                case ErrorCode.Warning:
                    resultCode = DialogTaskResultCode.Warning;
                    break;
            }

            return new DialogTaskResult<IError>(resultCode, error.Message, error);
        }

        public static async Task<IDialogTaskResult> ConvertToInteractionTaskResult(this Task<IError> error)
        {
            return ConvertToInteractionTaskResult(await error);
        }
    }
}
