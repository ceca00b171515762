/*
 * Provides a WPF validation rule for three-part dotted names and two shared commands, rename and
 * delete, that act on the object passed as the command parameter. Both commands are static
 * DelegateCommand instances that any view can bind to; each one type-tests its parameter and
 * ignores objects that lack the matching interface.
 */
using System.Windows.Input;
using JaldeMex.Scada.EquipmentEditor.Shell.ViewModels;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Util
{
    public class GenieNameValidationRule : System.Windows.Controls.ValidationRule
    {
        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // Null becomes an empty string, which then fails the match.
            string val = (value ?? "").ToString();
            // Requires exactly three non-empty segments of letters, digits or underscores joined
            // by single dots. For example, "Area1.Pump_2.Speed" passes, while "Area1.Pump_2" and
            // "a..b.c" fail.
            System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@"^[A-Za-z0-9_][A-Za-z0-9_]*[\.][A-Za-z0-9_][A-Za-z0-9_]*[\.][A-Za-z0-9_][A-Za-z0-9_]*$");
            if (regEx.IsMatch(val))
            {
                return System.Windows.Controls.ValidationResult.ValidResult;
            }
            return new System.Windows.Controls.ValidationResult(false, Resources.Strings.GenieTagNameValidationRule_ValidationFailedMessage);
        }
    }
}

namespace JaldeMex.Scada.EquipmentEditor.Shell.Util
{
    public class CommonCommands
    {
        #region Private Fields
        private static readonly DialogProvider _dialogProvider = new DialogProvider();
        #endregion

        public static ICommand RenameCommand => _renameCommand;

        public static ICommand DeleteCommand => _deleteCommand;

        private static readonly ICommand _renameCommand = new DelegateCommand(o =>
        {
            if (o is IRenamable renameable)
            {
                renameable.IsRenaming = true;
            }
        });

        private static readonly ICommand _deleteCommand = new DelegateCommand(o =>
        {
            if (o is IDeletable deletable)
            {
                // The command only opens a confirmation dialog and does not delete anything
                // itself; items whose CanDelete is false get no dialog.
                if (deletable.CanDelete)
                    _dialogProvider.ShowConfirmDeleteDialog(deletable);
            }
        });
    }
}
