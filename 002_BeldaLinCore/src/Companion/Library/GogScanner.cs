/*
 * Lists installed games for the "gog" launcher by walking the Games subkeys under HKLM in both the
 * 32-bit (WOW6432Node) and native registry views. Each subkey becomes a LibraryGame built from its
 * gameID, gameName and path values. A case-insensitive id set is shared by both views, so a game
 * listed in both is added only once. A failure while reading one view skips the rest of that view,
 * but the other view is still read.
 */
using System.Collections.Generic;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion.Library
{
    public class GogScanner : ILauncherScanner
    {
        private readonly IRegistry _registry;

        public string LauncherName => "gog";

        public GogScanner(IRegistry registry)
        {
            _registry = registry ?? throw new System.ArgumentNullException(nameof(registry));
        }

        public IReadOnlyList<LibraryGame> Scan()
        {
            var games = new List<LibraryGame>();
            // Shared across both registry paths, so the second view only adds ids the first did
            // not.
            var seenIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            // Check both the 32-bit and the native registry locations.
            var paths = new[]
            {
                @"SOFTWARE\WOW6432Node\GOG.com\Games",
                @"SOFTWARE\GOG.com\Games"
            };

            foreach (var subKeyPath in paths)
            {
                try
                {
                    var gameKeys = _registry.GetSubKeyNames("HKLM", subKeyPath);
                    foreach (var key in gameKeys)
                    {
                        var fullPath = $@"{subKeyPath}\{key}";
                        // A missing gameID value falls back to the subkey name itself.
                        var gameId = _registry.GetString("HKLM", fullPath, "gameID") ?? key;
                        
                        if (string.IsNullOrWhiteSpace(gameId) || seenIds.Contains(gameId))
                        {
                            continue;
                        }

                        var name = _registry.GetString("HKLM", fullPath, "gameName");
                        // Entries without a display name are skipped before their id is marked
                        // seen, so the other view can still supply that game.
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            continue;
                        }

                        var path = _registry.GetString("HKLM", fullPath, "path");

                        seenIds.Add(gameId);
                        // The id gets a "gog-" prefix, e.g. gameID "123" gives "gog-123", while
                        // AppId keeps the bare value that the launch URI is built from.
                        games.Add(new LibraryGame
                        {
                            Id = $"gog-{gameId}",
                            Title = name,
                            Launcher = "gog",
                            AppId = gameId,
                            InstallFolder = string.IsNullOrEmpty(path) ? null : path,
                            LaunchUri = LaunchLinks.BuildLaunchUri("gog", gameId)
                        });
                    }
                }
                catch
                {
                    // Skip registry exceptions
                }
            }

            return games;
        }
    }
}
