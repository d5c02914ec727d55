/*
 * Plain data holder pairing a display Name with a UserModelId string.
 */
namespace Notchbox.Core;

public sealed class InstalledMusicApplication
{
    public string Name { get; set; } = "";
    public string UserModelId { get; set; } = "";
}
