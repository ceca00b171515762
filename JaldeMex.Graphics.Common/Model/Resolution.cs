namespace JaldeMex.Graphics.Model
{
    /// <summary>A project's page resolution setting (stored as its number; the name gives width and height).</summary>
    public enum Resolution
    {
        Default = 0,
        Vga640x480 = 1,
        Svga800x600 = 2,
        Xga1024x768 = 3,
        Sxga1280x1024 = 4,
        Uxga1600x1200 = 5,
        Wxga1280x800 = 6,
        Hd1366x768 = 7,
        Wsxga1680x1050 = 8,
        FullHd1920x1080 = 9,
        Wuxga1920x1200 = 10,
        Qhd2560x1440 = 11,
        Uhd3840x2160 = 12,
    }
}
