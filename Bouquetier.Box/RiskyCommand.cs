using System.Text.RegularExpressions;

namespace Bouquetier.Box;

/// <summary>
/// Writing commands that cannot really be undone.
/// </summary>
public static partial class RiskyCommand
{
    /// <summary>
    /// Matches a listed command word only where it stands alone, so "rm -rf x" and "mkfs.ext4"
    /// match but "firmware" does not.
    /// </summary>
    [GeneratedRegex(@"(^|[\s;&|(`])(rm|rmdir|reboot|poweroff|halt|shutdown|init|mkfs[.\w]*|dd|kill|killall|opkg\s+(remove|purge)|mv)(\s|$|;|&|\|)")]
    private static partial Regex Pattern();

    public static bool Check(string command) => Pattern().IsMatch(command);
}
