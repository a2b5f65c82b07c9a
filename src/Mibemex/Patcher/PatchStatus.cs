/*
 * Seven named states, from reading settings through starting the game, plus Failed.
 */
namespace Mibemex.Patcher
{
    public enum PatchStatus
    {
        ReadingSettingsFile,
        GetLatestVersionInfo,
        WaitingForServer,
        Downloading,
        Unzipping,
        StartingGame,
        Failed
    }
}
