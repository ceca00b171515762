internal partial class Module1
{
	/// <summary>
	/// ANSI Win32 message box: text and caption must point to null-terminated byte strings, and the
	/// result is the code of the button the user pressed.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MessageBoxA", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, SetLastError = true)]
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int MessageBoxA(HWND__* hWnd, sbyte* text, sbyte* caption, uint type);

	/// <summary>
	/// Turns an "R,G,B" string into a boxed Color, e.g. "255,128,0" gives
	/// Color.FromArgb(255,128,0). Empty input, fewer than three parts, a non-integer part or an
	/// out-of-range value all fall back to SetDefaultValueForColor(colorIdentifier).
	/// </summary>
	internal static System.ValueType ParseColor(string rgbStr, int colorIdentifier)
	{
		// Starts true so that the TRANSPARENT branch, which parses nothing, does not trigger the
		// default fallback.
		bool parsed = true;
		System.ValueType result = null;
		string[] parts = null;
		try
		{
			if (string.IsNullOrEmpty(rgbStr))
			{
				throw new System.ArgumentException();
			}
			// "TRANSPARENT" is accepted only for identifier 0. For any other identifier it is
			// split, yields one part and falls back to the default.
			if (0 == colorIdentifier && string.Equals(rgbStr, "TRANSPARENT", System.StringComparison.OrdinalIgnoreCase))
			{
				result = System.Drawing.Color.Empty;
			}
			else
			{
				// "1,2" gives two parts and is rejected. "1,2,3,4" is accepted and the fourth part
				// is ignored.
				parts = rgbStr.Split(new char[] { ',' });
				if (parts.Length < 3)
				{
					throw new System.ArgumentException();
				}
				int red;
				parsed = int.TryParse(parts[0], out red);
				int blue = 0;
				int green = 0;
				// Each part is parsed only if the earlier ones succeeded, so parsed ends true only
				// when all three are integers.
				parsed = parsed && int.TryParse(parts[1], out green);
				parsed = parsed && int.TryParse(parts[2], out blue);
				if (parsed)
				{
					// FromArgb throws ArgumentException for a component outside 0–255, which the
					// catch below handles, so "300,0,0" also gets the default colour.
					result = System.Drawing.Color.FromArgb(red, green, blue);
				}
			}
		}
		catch (System.ArgumentException)
		{
			parsed = false;
		}
		if (!parsed)
		{
			result = SetDefaultValueForColor(colorIdentifier);
		}
		return result;
	}

	/// <summary>
	/// Returns the two-letter ISO language code. For Chinese it appends the Windows three-letter
	/// name, so simplified and traditional variants (for example "zh-CHS" and "zh-CHT") map to
	/// different resource names.
	/// </summary>
	internal static string GetCurrentCultureName()
	{
		string cultureName = System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
		if (cultureName == "zh")
		{
			cultureName = cultureName + "-" + System.Threading.Thread.CurrentThread.CurrentCulture.ThreeLetterWindowsLanguageName;
		}
		return cultureName;
	}

	/// <summary>
	/// Prefers a culture-specific identity file such as res\Identity.de.xml when it exists under
	/// GetFullFilePath. Otherwise it returns the neutral file. Either way the returned path stays
	/// relative.
	/// </summary>
	internal static string GetIdentityXml()
	{
		string result = "res\\Identity.xml";
		string cultureFile = "res\\Identity." + GetCurrentCultureName() + ".xml";
		if (System.IO.File.Exists(GetFullFilePath(cultureFile)))
		{
			result = cultureFile;
		}
		return result;
	}

	/// <summary>
	/// Same choice as above, but existence is checked relative to basePath.
	/// </summary>
	internal static string GetIdentityXml(string basePath)
	{
		string result = "res\\Identity.xml";
		string cultureFile = "res\\Identity." + GetCurrentCultureName() + ".xml";
		if (System.IO.File.Exists(System.IO.Path.Combine(basePath, cultureFile)))
		{
			result = cultureFile;
		}
		return result;
	}

	internal static void CloseZallanexSplashScreen()
	{
		SolviZa.SplashScreenZallanex.CloseForm();
	}

	/// <summary>
	/// A hidden TopMost form is created only to supply an owner window. Reading Handle forces the
	/// window to be created, and this keeps the message box above other windows.
	/// </summary>
	internal unsafe static int TopMostMessageBox(sbyte* message, sbyte* title, int type)
	{
		System.Windows.Forms.Form form = new System.Windows.Forms.Form();
		form.TopMost = true;
		System.IntPtr handle = form.Handle;
		return MessageBoxA((HWND__*)handle.ToPointer(), message, title, (uint)type);
	}

	/// <summary>
	/// Maps each term file's _termName to its full path under basePath, or to null when the file is
	/// missing. The current culture's entry is added first. Two entries sharing a _termName make
	/// Add throw.
	/// </summary>
	internal static System.Collections.Generic.Dictionary<string, string> CreateTermFileDictionary(System.Collections.Generic.Dictionary<string, Torleren.PelnoVik.ZalvoTo.TermFileInfo> termFiles, string basePath)
	{
		string path = null;
		string currentCultureName = GetCurrentCultureName();
		System.Collections.Generic.Dictionary<string, string> dictionary = new System.Collections.Generic.Dictionary<string, string>();
		if (termFiles.ContainsKey(currentCultureName))
		{
			path = System.IO.Path.Combine(basePath, termFiles[currentCultureName]._location);
			dictionary.Add(termFiles[currentCultureName]._termName, System.IO.File.Exists(path) ? path : null);
			foreach (System.Collections.Generic.KeyValuePair<string, Torleren.PelnoVik.ZalvoTo.TermFileInfo> termFile in termFiles)
			{
				// Skips the current culture's entry, already added above, which would otherwise be
				// added a second time.
				if (!termFile.Key.Equals(currentCultureName, System.StringComparison.CurrentCultureIgnoreCase))
				{
					path = System.IO.Path.Combine(basePath, termFile.Value._location);
					dictionary.Add(termFile.Value._termName, System.IO.File.Exists(path) ? path : null);
				}
			}
		}
		else
		{
			// Without a current-culture entry, every file is added in the dictionary's enumeration
			// order.
			foreach (System.Collections.Generic.KeyValuePair<string, Torleren.PelnoVik.ZalvoTo.TermFileInfo> termFile in termFiles)
			{
				path = System.IO.Path.Combine(basePath, termFile.Value._location);
				dictionary.Add(termFile.Value._termName, System.IO.File.Exists(path) ? path : null);
			}
		}
		return dictionary;
	}
}
