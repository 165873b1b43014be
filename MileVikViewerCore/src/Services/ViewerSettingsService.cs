/*
 * Splits a hub address into its host and optional port with a source-generated regex.
 */
using System.Text.RegularExpressions;

namespace MileVik.Viewer.Core.Services;

public partial class ViewerSettingsService
{
    [GeneratedRegex("^(?:https?://)?(?<host>\\[[^\\]]+\\]|[^/:?#\\s]+)(?::(?<port>\\d{1,5}))?(?:[/?#].*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex HubUrlRegex();
}
