/*
 * Finds a game installation folder by trying sources in a fixed order and returning the first
 * folder that VerifyGamePath accepts, with a label naming its source. The order is Steam (registry
 * install path, library folders file, then app manifest), a GOG registry entry, configured manual
 * paths with environment variables expanded, and finally guessed folders on every ready fixed
 * drive. GameDetectionConfig supplies the store ids, executable name and manual paths; an empty id
 * skips its store. Registry and file errors inside each store lookup are swallowed, so a failing
 * source yields null and the next one is tried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace AskaFriend.Services
{
    /// <summary>
    /// Configuration for detecting a specific game.
    /// </summary>
    public class GameDetectionConfig
    {
        /// <summary>
        /// Steam App ID
        /// </summary>
        public string? SteamAppId { get; set; }

        /// <summary>
        /// GOG game ID
        /// </summary>
        public string? GogGameId { get; set; }

        /// <summary>
        /// Game executable name
        /// </summary>
        public string ExeName { get; set; } = "Game.exe";

        /// <summary>
        /// Data folder name (e.g., "Aska_Data")
        /// </summary>
        public string DataFolder { get; set; } = "Game_Data";

        /// <summary>
        /// Additional manual paths to check
        /// </summary>
        public List<string> ManualPaths { get; set; } = new();
    }

    public class GameDetector
    {
        /// <summary>
        /// Path is null and Source is "Not found" when every source fails.
        /// </summary>
        public record DetectionResult(bool Found, string? Path, string Source);

        /// <summary>
        /// Detect game installation using multiple methods.
        /// </summary>
        public DetectionResult DetectGame(GameDetectionConfig config)
        {
            // Try Steam first
            if (!string.IsNullOrEmpty(config.SteamAppId))
            {
                var steamPath = FindSteamGame(config.SteamAppId, config.ExeName);
                if (steamPath != null)
                    return new DetectionResult(true, steamPath, "Steam");
            }

            // Try GOG
            if (!string.IsNullOrEmpty(config.GogGameId))
            {
                var gogPath = FindGogGame(config.GogGameId, config.ExeName);
                if (gogPath != null)
                    return new DetectionResult(true, gogPath, "GOG Galaxy");
            }

            // Try manual paths from config
            foreach (var path in config.ManualPaths)
            {
                // Expands %NAME% forms, so config entries can use variables such as
                // %ProgramFiles%.
                var expandedPath = Environment.ExpandEnvironmentVariables(path);
                if (VerifyGamePath(expandedPath, config.ExeName))
                    return new DetectionResult(true, expandedPath, "Config");
            }

            // Try common locations
            foreach (var path in GetCommonGamePaths(config.ExeName))
            {
                // The candidate list is produced lazily, so drives are enumerated only if earlier
                // sources fail, and the search stops at the first match.
                if (VerifyGamePath(path, config.ExeName))
                    return new DetectionResult(true, path, "Common location");
            }

            return new DetectionResult(false, null, "Not found");
        }

        /// <summary>
        /// Verify that the given path contains a valid game installation.
        /// </summary>
        public bool VerifyGamePath(string? path, string exeName)
        {
            // A folder is accepted if it contains the executable, a folder named after the
            // executable plus "_Data" (Aska.exe gives Aska_Data), or any X_Data folder next to a
            // matching X.exe.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                return false;

            var exePath = Path.Combine(path, exeName);
            if (File.Exists(exePath))
                return true;

            // Also check for data folder (might be called Game_Data or GameName_Data)
            var dataFolder = Path.GetFileNameWithoutExtension(exeName) + "_Data";
            var dataPath = Path.Combine(path, dataFolder);
            if (Directory.Exists(dataPath))
                return true;

            // Check for any *_Data folder
            try
            {
                // Errors while listing directories, such as denied access, make the folder count
                // as not a game.
                foreach (var dir in Directory.GetDirectories(path, "*_Data"))
                {
                    var folderName = Path.GetFileName(dir);
                    if (folderName.EndsWith("_Data"))
                    {
                        // Removes the five characters of "_Data", so Aska_Data gives Aska.exe.
                        var possibleExe = folderName[..^5] + ".exe";
                        if (File.Exists(Path.Combine(path, possibleExe)))
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Get the data folder path for a game.
        /// </summary>
        public string? GetDataFolderPath(string gamePath, string dataFolder)
        {
            var path = Path.Combine(gamePath, dataFolder);
            return Directory.Exists(path) ? path : null;
        }

        private string? FindSteamGame(string appId, string exeName)
        {
            try
            {
                // The 32-bit registry view is read first, then the native key.
                string? steamPath = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam",
                    "InstallPath", null) as string;

                if (string.IsNullOrEmpty(steamPath))
                    steamPath = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam",
                    "InstallPath", null) as string;

                if (string.IsNullOrEmpty(steamPath))
                    return null;

                // The Steam folder itself comes first, followed by extra library folders.
                var libraryFolders = GetSteamLibraryFolders(steamPath);

                foreach (var libPath in libraryFolders)
                {
                    // An app manifest in a library's steamapps folder names the install folder
                    // under steamapps\common.
                    var manifestFile = Path.Combine(libPath, "steamapps", $"appmanifest_{appId}.acf");
                    if (File.Exists(manifestFile))
                    {
                        var installDir = ParseAcfInstallDir(manifestFile);
                        if (!string.IsNullOrEmpty(installDir))
                        {
                            var gamePath = Path.Combine(libPath, "steamapps", "common", installDir);
                            if (VerifyGamePath(gamePath, exeName))
                                return gamePath;
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        private List<string> GetSteamLibraryFolders(string steamPath)
        {
            // Only existing directories are added, and duplicates are skipped.
            var folders = new List<string> { steamPath };

            try
            {
                var vdfPath = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdfPath))
                {
                    var content = File.ReadAllText(vdfPath);
                    foreach (var line in content.Split('\n'))
                    {
                        if (line.Contains("\"path\""))
                        {
                            // Splitting on quotes puts the value in parts[3]: for a line of "path"
                            // followed by "D:\\Games", the result is D:\Games after doubled
                            // backslashes are reduced.
                            var parts = line.Split('"');
                            if (parts.Length >= 4)
                            {
                                var libPath = parts[3].Replace("\\\\", "\\");
                                if (Directory.Exists(libPath) && !folders.Contains(libPath))
                                    folders.Add(libPath);
                            }
                        }
                    }
                }
            }
            catch { }

            return folders;
        }

        private string? ParseAcfInstallDir(string acfPath)
        {
            try
            {
                var content = File.ReadAllText(acfPath);
                foreach (var line in content.Split('\n'))
                {
                    // The first installdir line wins; null is returned when there is none or the
                    // file cannot be read.
                    if (line.Contains("\"installdir\""))
                    {
                        var parts = line.Split('"');
                        if (parts.Length >= 4)
                            return parts[3];
                    }
                }
            }
            catch { }

            return null;
        }

        private string? FindGogGame(string gogGameId, string exeName)
        {
            try
            {
                // GOG's per-game registry key stores the install folder in its "path" value.
                string? gogPath = Registry.GetValue(
                    $@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\GOG.com\Games\{gogGameId}",
                    "path", null) as string;

                if (!string.IsNullOrEmpty(gogPath) && VerifyGamePath(gogPath, exeName))
                    return gogPath;
            }
            catch { }

            return null;
        }

        private IEnumerable<string> GetCommonGamePaths(string exeName)
        {
            // The folder name is the executable name without its extension, for example Aska.exe
            // gives Aska.
            var gameName = Path.GetFileNameWithoutExtension(exeName);

            // Only fixed drives that are ready are probed; removable and network drives are
            // skipped.
            var drives = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .Select(d => d.RootDirectory.FullName);

            foreach (var drive in drives)
            {
                // Steam common locations
                yield return Path.Combine(drive, "Steam", "steamapps", "common", gameName);
                // Each drive yields six candidates in this order, and DetectGame checks them one
                // by one.
                yield return Path.Combine(drive, "SteamLibrary", "steamapps", "common", gameName);
                yield return Path.Combine(drive, "Program Files (x86)", "Steam", "steamapps", "common", gameName);
                yield return Path.Combine(drive, "Program Files", "Steam", "steamapps", "common", gameName);

                // GOG
                yield return Path.Combine(drive, "GOG Games", gameName);

                // Generic
                yield return Path.Combine(drive, "Games", gameName);
            }
        }
    }
}
