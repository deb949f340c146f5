/*
 * Holds app-wide constants and the option enums shared by the photo, video, help and disc code.
 */
namespace Velmevan.Media
{
    internal static class AppInfo
    {
        internal const string Version = "1.2.0";
        internal const string RegistryPath = @"Software\Velmevan\MediaConverter";
    }

    internal enum MediaWorkspace
    {
        VideoAudio,
        Photos
    }

    internal enum PhotoResize
    {
        Original,
        Fit,
        Twice,
        FourTimes,
        AiTwice,
        AiFourTimes,
        AiEnhance
    }

    internal enum PhotoEnhanceStrength
    {
        Gentle,
        Strong
    }

    internal enum PhotoFilterKind
    {
        None,
        Grayscale,
        Sepia,
        Invert,
        BlackAndWhiteFilm,
        ColorFilm
    }

    internal enum PhotoPreviewMode
    {
        Edited,
        Original,
        Compare
    }

    internal enum PhotoMetadata
    {
        CaptureDate,
        Strip,
        Compatible
    }

    internal enum TransportIcon
    {
        None,
        PreviousFrame,
        Play,
        Pause,
        NextFrame,
        Stop
    }

    /// <summary>
    /// The AI worker receives these values as integers on its command line, so Enhance stays 1 and
    /// the explicit 2 and 4 must keep their values.
    /// </summary>
    internal enum VideoAI
    {
        Off,
        Enhance,
        Upscale2 = 2,
        Upscale4 = 4
    }

    // How a disc being added as an import is interpreted.
    internal enum DiscImportKind
    {
        AutoDetect,
        Data,
        AudioCd
    }
}
