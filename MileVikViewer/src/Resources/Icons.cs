/*
 * Named glyph characters from the Segoe MDL2 icon font, kept in one static class so code and
 * markup can refer to icons by name, for instance as the value of an IconButton's Icon property.
 */
namespace MileVik.Viewer.Resources;

/// <summary>Segoe MDL2 glyphs. Stock Windows font, so no icon files to ship or render at odd scales.</summary>
public static class Icons
{
    /// <summary>
    /// Each value is a single private-use character that shows as the named symbol only when the
    /// text is drawn in Segoe MDL2; being const, it is copied into callers at compile time.
    /// </summary>
    public const string Add = "\uE710";
    public const string Edit = "\uE70F";
    public const string Delete = "\uE74D";
    public const string Cancel = "\uE711";
    public const string Accept = "\uE73E";
    public const string Save = "\uE74E";
    public const string Settings = "\uE713";
    public const string Camera = "\uE722";
    public const string Video = "\uE714";
    public const string People = "\uE716";
    public const string Play = "\uE768";
    public const string Pause = "\uE769";
    public const string FullScreen = "\uE740";
    public const string BackToWindow = "\uE73F";
    public const string ChevronLeft = "\uE76B";
    public const string ChevronRight = "\uE76C";
    public const string SignOut = "\uE7E8";
    public const string Info = "\uE946";
    public const string Refresh = "\uE72C";
    public const string Search = "\uE721";
    public const string Wifi = "\uE701";
    public const string Upload = "\uE898";
    public const string Download = "\uE896";
    public const string Folder = "\uE8B7";
    public const string Globe = "\uE774";
    public const string Sync = "\uE895";
    public const string Plug = "\uE945";
    public const string Home = "\uE80F";
    public const string Grid = "\uE80A";
}
