/// <summary>
/// The native window handle type of windows.h (DECLARE_HANDLE), used only through pointers.
/// </summary>
internal struct HWND__
{
	public int unused;
}
