/// <summary>
/// The other half of Module1: the colour defaults and the path helper used by ParseColor and GetIdentityXml.
/// </summary>
internal partial class Module1
{
	/// <summary>
	/// Returns a boxed Color: the splash screen's own defaults, identifier 0 the background, 1 the text, 2 the title.
	/// </summary>
	internal static System.ValueType SetDefaultValueForColor(int colorIdentifier)
	{
		System.ValueType result;
		switch (colorIdentifier)
		{
		case 0:
			result = System.Drawing.Color.FromArgb(0, 149, 48);
			break;
		case 1:
			result = System.Drawing.Color.Black;
			break;
		default:
			result = System.Drawing.Color.White;
			break;
		}
		return result;
	}

	/// <summary>
	/// Makes a path relative to the folder of this module (ZalvoTo.dll) absolute.
	/// </summary>
	internal static string GetFullFilePath(string relativePath)
	{
		string directoryName = System.IO.Path.GetDirectoryName(typeof(Module1).Assembly.Location);
		return System.IO.Path.Combine(directoryName, relativePath);
	}
}
