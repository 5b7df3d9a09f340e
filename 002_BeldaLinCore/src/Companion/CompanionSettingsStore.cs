/*
 * Reads and writes the companion settings as one JSON file through the app data store, passing the
 * token through the secret protector so only its protected form is written. Load, Save and Update
 * all take the same lock, and Update calls Load and Save while holding it; a C# lock can be
 * re-entered by the same thread, so this nesting works and a change function sees and writes one
 * consistent snapshot.
 */
using System;
using System.Text.Json;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion;

/// <summary>
/// Persists <see cref="CompanionSettings"/> in an app-owned JSON file. The paired token is
/// protected on disk and only unprotected on load. Other fields stay plain.
/// </summary>
public class CompanionSettingsStore
{
    public const string FileName = "companion.json";

    private readonly IAppDataStore _store;
    private readonly ISecretProtector _secretProtector;
    private readonly object _lock = new();

    /// <summary>
    /// Raised after each Save returns from the write, outside the lock, so handlers can call Load
    /// or Save themselves.
    /// </summary>
    public event Action? Saved;

    public CompanionSettingsStore(IAppDataStore store, ISecretProtector secretProtector)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _secretProtector = secretProtector ?? throw new ArgumentNullException(nameof(secretProtector));
    }

    public CompanionSettings Load()
    {
        lock (_lock)
        {
            if (!_store.Exists(FileName))
                return new CompanionSettings();

            var raw = _store.ReadText(FileName);
            if (string.IsNullOrWhiteSpace(raw))
                return new CompanionSettings();

            try
            {
                var data = JsonSerializer.Deserialize<CompanionSettings>(raw, JsonOptions)
                           ?? new CompanionSettings();

                if (!string.IsNullOrEmpty(data.Token))
                    data.Token = _secretProtector.Unprotect(data.Token);

                // PopupSeconds clamps on set; re-apply defensively.
                data.PopupSeconds = Math.Clamp(data.PopupSeconds, 3, 30);
                return data;
            }
            catch
            {
                // Malformed JSON or a failing Unprotect both end up here, so a bad file gives
                // default, unpaired settings instead of an exception.
                return new CompanionSettings();
            }
        }
    }

    /// <summary>Load-modify-save under one lock (atomic for concurrent callers).</summary>
    public CompanionSettings Update(Action<CompanionSettings> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        lock (_lock)
        {
            var current = Load();
            change(current);
            Save(current);
            return current;
        }
    }

    public void Save(CompanionSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_lock)
        {
            // Keeps only the newest 600 URLs by dropping from the front: with 650 entries,
            // RemoveRange(0, 50) removes the first 50. This trim and the clamp below change the
            // caller's own instance, not just the written copy.
            if (settings.SeenStoryUrls.Count > CompanionSettings.MaxSeenStories)
                settings.SeenStoryUrls.RemoveRange(0, settings.SeenStoryUrls.Count - CompanionSettings.MaxSeenStories);

            settings.PopupSeconds = Math.Clamp(settings.PopupSeconds, 3, 30);

            var plain = settings.Token;
            var onDisk = !string.IsNullOrEmpty(plain)
                ? _secretProtector.Protect(plain)
                : plain;

            // The copy carries the protected token, so the caller's settings keep the plain token
            // in memory.
            var json = JsonSerializer.Serialize(settings.CopyWithToken(onDisk), JsonOptions);
            _store.WriteTextAtomic(FileName, json);
        }

        Saved?.Invoke();
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}
