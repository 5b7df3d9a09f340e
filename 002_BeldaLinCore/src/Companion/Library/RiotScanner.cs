/*
 * Finds installed games for the "riot" launcher from two sources: JSON metadata files searched
 * recursively under a folder in common application data, then the subkeys of a 32-bit registry
 * key. Both passes share one case-insensitive set of product ids, so a product found in the
 * metadata is not added again from the registry. Only products that GetFriendlyRiotTitle maps to a
 * known title are kept, and all others are dropped. A bad file or folder is skipped, while a
 * registry failure ends that pass but keeps the games already found.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion.Library
{
    public class RiotScanner : ILauncherScanner
    {
        private readonly IRegistry _registry;
        private readonly IFileSystem _fileSystem;

        public string LauncherName => "riot";

        public RiotScanner(IRegistry registry, IFileSystem fileSystem)
        {
            _registry = registry ?? throw new System.ArgumentNullException(nameof(registry));
            _fileSystem = fileSystem ?? throw new System.ArgumentNullException(nameof(fileSystem));
        }

        public IReadOnlyList<LibraryGame> Scan()
        {
            var games = new List<LibraryGame>();
            // Filled by the metadata pass and checked by the registry pass.
            var seenProducts = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            // Scan metadata JSON file
            var metadataDir = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                @"Riot Games\Metadata");
            if (_fileSystem.DirectoryExists(metadataDir))
            {
                try
                {
                    // An exception escaping the walk keeps the games found so far, and the
                    // registry pass still runs.
                    ScanMetadataDirectory(metadataDir, games, seenProducts);
                }
                catch
                {
                    // Handle exceptions gracefully
                }
            }

            // Fallback to Registry
            ScanRegistry(games, seenProducts);

            return games;
        }

        /// <summary>
        /// Walks the folders breadth-first with a queue, reading the *.json files in each folder
        /// before queueing its subfolders. A folder whose listing throws is dropped along with its
        /// subfolders, and the walk goes on with the queue.
        /// </summary>
        private void ScanMetadataDirectory(string dir, List<LibraryGame> games, HashSet<string> seenProducts)
        {
            var queue = new Queue<string>();
            queue.Enqueue(dir);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                try
                {
                    var files = _fileSystem.GetFiles(current, "*.json");
                    foreach (var file in files)
                    {
                        try
                        {
                            string json = _fileSystem.ReadAllText(file);
                            using var doc = JsonDocument.Parse(json);
                            var root = doc.RootElement;

                            string productId = string.Empty;
                            if (root.TryGetProperty("product_id", out var elProdId))
                            {
                                productId = elProdId.GetString() ?? string.Empty;
                            }

                            // Without a product_id field the file name is used, e.g. "abc.json"
                            // gives "abc".
                            if (string.IsNullOrEmpty(productId))
                            {
                                productId = System.IO.Path.GetFileNameWithoutExtension(file);
                            }

                            if (string.IsNullOrEmpty(productId) || seenProducts.Contains(productId))
                            {
                                continue;
                            }

                            // Unknown products are skipped before they are marked seen.
                            var friendlyName = GetFriendlyRiotTitle(productId);
                            if (string.IsNullOrEmpty(friendlyName))
                            {
                                continue;
                            }

                            seenProducts.Add(productId);

                            string installPath = string.Empty;
                            if (root.TryGetProperty("product_install_path", out var elPath))
                            {
                                installPath = elPath.GetString() ?? string.Empty;
                            }

                            // The id is lower-cased with underscores turned into hyphens, e.g.
                            // "Foo_Bar" gives "riot-foo-bar", while AppId keeps the original. A
                            // missing install path is stored as an empty string here, not as null.
                            games.Add(new LibraryGame
                            {
                                Id = $"riot-{productId.ToLowerInvariant().Replace("_", "-")}",
                                Title = friendlyName,
                                Launcher = LauncherName,
                                AppId = productId,
                                InstallFolder = installPath,
                                LaunchUri = LaunchLinks.BuildLaunchUri(LauncherName, productId)
                            });
                        }
                        catch
                        {
                            // Skip malformed JSON
                        }
                    }

                    var dirs = _fileSystem.GetDirectories(current);
                    foreach (var subDir in dirs)
                    {
                        queue.Enqueue(subDir);
                    }
                }
                catch
                {
                    // Skip IO errors
                }
            }
        }

        /// <summary>
        /// Treats each subkey name as a product id and uses its Location value as the install
        /// folder. Any registry exception ends this pass but keeps the games already added.
        /// </summary>
        private void ScanRegistry(List<LibraryGame> games, HashSet<string> seenProducts)
        {
            var basePath = @"SOFTWARE\WOW6432Node\Riot Games, Inc";
            try
            {
                var subKeyNames = _registry.GetSubKeyNames("HKLM", basePath);
                foreach (var key in subKeyNames)
                {
                    if (string.IsNullOrWhiteSpace(key) || seenProducts.Contains(key))
                    {
                        continue;
                    }

                    var friendlyName = GetFriendlyRiotTitle(key);
                    if (string.IsNullOrEmpty(friendlyName))
                    {
                        continue;
                    }

                    seenProducts.Add(key);

                    var subPath = $@"{basePath}\{key}";
                    var installPath = _registry.GetString("HKLM", subPath, "Location") ?? string.Empty;

                    games.Add(new LibraryGame
                    {
                        Id = $"riot-{key.ToLowerInvariant().Replace("_", "-")}",
                        Title = friendlyName,
                        Launcher = LauncherName,
                        AppId = key,
                        InstallFolder = installPath,
                        LaunchUri = LaunchLinks.BuildLaunchUri(LauncherName, key)
                    });
                }
            }
            catch
            {
                // Skip registry exceptions
            }
        }

        /// <summary>
        /// Maps a product id to a display title using case-insensitive substring checks in a fixed
        /// order, and the first match wins. For example, an id containing both "league" and "tft"
        /// gets the second branch's title, not the fourth. Anything else returns null. The product
        /// must not be null, since it is lower-cased first.
        /// </summary>
        public static string? GetFriendlyRiotTitle(string product)
        {
            var cleanId = product.ToLowerInvariant();
            if (cleanId.Contains("valorant"))
            {
                return "VALORANT";
            }
            if (cleanId.Contains("league") || cleanId.Contains("lol"))
            {
                return "League of Legends";
            }
            if (cleanId.Contains("bacon") || cleanId.Contains("runeterra"))
            {
                return "Legends of Runeterra";
            }
            if (cleanId.Contains("tft") || cleanId.Contains("teamfight"))
            {
                return "Teamfight Tactics";
            }

            // Filter out launcher background services and support components
            return null;
        }
    }
}
