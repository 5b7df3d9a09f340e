/*
 * Holds one library entry. It is serialised to and from the library cache file and converted to a
 * DetectedGame for other parts of the program. InstallPath is an alias for InstallFolder that JSON
 * skips, so only "installFolder" is written.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using BeldaLin.Core.Companion.PlayLinks;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Companion.Library
{
    public class LibraryGame
    {
        public string? AppId { get; set; }
        
        [JsonPropertyName("installFolder")]
        public string? InstallFolder { get; set; }

        /// <summary>
        /// Not serialised; reads and writes go straight through to InstallFolder.
        /// </summary>
        [JsonIgnore]
        public string? InstallPath 
        { 
            get => InstallFolder; 
            set => InstallFolder = value; 
        }

        public DateTime? LastPlayed { get; set; }
        public long? SizeBytes { get; set; }
        public string? LaunchUri { get; set; }
        public string? ExecutablePath { get; set; }

        /// <summary>
        /// Copies the fields across. ProcessNames goes into a new list, so later changes to either
        /// list do not reach the other, and a null list becomes an empty one.
        /// </summary>
        public DetectedGame ToDetectedGame()
        {
            return new DetectedGame
            {
                Id = Id,
                Title = Title,
                Launcher = Launcher,
                AppId = AppId,
                InstallPath = InstallFolder,
                LaunchUri = LaunchUri,
                LastPlayed = LastPlayed,
                ExecutablePath = ExecutablePath,
                ProcessNames = ProcessNames == null ? new List<string>() : new List<string>(ProcessNames)
            };
        }

        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Launcher { get; set; } = string.Empty;
        public List<string>? ProcessNames { get; set; } = new List<string>();
    }
}
