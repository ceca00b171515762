using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Util
{
	/// <summary>
	/// A tag name is NAME or PREFIX.SERVER.NAME, each part letters, digits and underscores; a part
	/// may begin with a digit only when the ini allows it ([GENERAL] TagStartDigit, set at start).
	/// </summary>
	public class TagNameValidationRule : ValidationRule
	{
		public static bool AllowInitialDigit { get; set; }

		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			var part = AllowInitialDigit ? "[A-Za-z0-9_]+" : "[A-Za-z_][A-Za-z0-9_]*";
			return Regex.IsMatch((value ?? string.Empty).ToString(), $@"^{part}(\.{part}\.{part})?$")
				? ValidationResult.ValidResult
				: new ValidationResult(false, Resources.Strings.TagNameValidationRule_ValidationFailedMessage);
		}
	}
}
