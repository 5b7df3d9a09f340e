/*
 * Plays paired on and off WAV cues stored as application resources, chosen by a pair id that
 * resolves to a known pair or to the default. The bytes of each file load once into a locked
 * cache. Each play stops and disposes the shared SoundPlayer and starts a new one, so only one cue
 * sounds at a time. Preview plays the on cue, waits for its length plus 250 ms, then plays the off
 * cue. Suspended mutes every play, and playback errors are swallowed.
 */
using System.IO;
using System.Media;
using System.Threading.Tasks;
using System.Windows;

namespace BeldaLin.App.Audio;

public sealed record SoundPair(string Id, string Name);

public static class GameModeSounds
{
    public const string DefaultPairId = "B";

    public static IReadOnlyList<SoundPair> Pairs { get; } = new[]
    {
        new SoundPair("A", "Console bell"),
        new SoundPair("B", "Analog hum"),
        new SoundPair("C", "Glass chime"),
        new SoundPair("D", "HUD engage"),
        new SoundPair("E", "Soft 8-bit"),
    };

    /// <summary>
    /// The id is trimmed and matched ignoring case, so " c " yields "C". A null, blank or unknown
    /// id yields DefaultPairId.
    /// </summary>
    public static string NormalizeId(string? id)
    {
        var found = Pairs.FirstOrDefault(p => string.Equals(p.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));
        return found?.Id ?? DefaultPairId;
    }

    public static string FileName(string? id, bool on)
        => $"game-mode-{NormalizeId(id).ToLowerInvariant()}-{(on ? "on" : "off")}.wav";

    public static void PlayPowerUp(string? pairId = null) => Play(FileName(pairId, true));
    public static void PlayPowerDown(string? pairId = null) => Play(FileName(pairId, false));

    public static async void Preview(string pairId)
    {
        // Each call bumps the token. If the token has changed after the delay, a newer preview has
        // started, so this one skips its off cue.
        var token = ++_previewToken;
        try
        {
            var onWav = Get(FileName(pairId, true));
            Play(FileName(pairId, true));
            await Task.Delay(DurationMs(onWav) + 250);
            if (token != _previewToken) return;
            Play(FileName(pairId, false));
        }
        catch
        {
            // Previews are best-effort.
        }
    }

    public static bool Suspended { get; set; }

    private static SoundPlayer? _player;
    private static int _previewToken;
    private static readonly Dictionary<string, byte[]> Cache = new();

    private static void Play(string file)
    {
        if (Suspended) return;
        try
        {
            _player?.Stop();
            _player?.Dispose();
            _player = new SoundPlayer(new MemoryStream(Get(file)));
            _player.Play();
        }
        catch
        {
            // Audio must never break the action.
        }
    }

    private static byte[] Get(string file)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(file, out var b)) return b;
            using var stream = (Application.GetResourceStream(new Uri($"pack://application:,,,/Assets/Sounds/{file}")) ?? throw new FileNotFoundException(file)).Stream;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return Cache[file] = ms.ToArray();
        }
    }

    public static int DurationMs(byte[] wav)
    {
        if (!IsPlayableWav(wav)) return 0;
        var byteRate = BitConverter.ToInt32(wav, 28);
        // Assumes a 44-byte header and reads the byte rate at offset 28. For example, 88244 bytes
        // at 176400 bytes/s gives (88244 - 44) * 1000 / 176400 = 500 ms.
        return byteRate <= 0 ? 0 : (int)((wav.Length - 44L) * 1000L / byteRate);
    }

    public static bool IsPlayableWav(byte[] wav)
        => wav.Length > 44
           && System.Text.Encoding.ASCII.GetString(wav, 0, 4) == "RIFF"
           && System.Text.Encoding.ASCII.GetString(wav, 8, 4) == "WAVE"
           && BitConverter.ToUInt16(wav, 20) == 1;
}
