/*
 * Stores two grid split layouts and a startup-dialog flag as indented JSON in the user's roaming
 * application-data folder, and restores them onto WPF grids. Each save reloads the whole settings
 * object before changing its own part, so saving one split keeps the other values already stored.
 * The Apply methods write star sizes into the first and third column or row. The Save methods read
 * those sizes back, falling back to measured pixel sizes. Errors are caught and logged rather than
 * passed to callers.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DataSourceExplorer.Services;

namespace AppUpdates
{
    /// <summary>
    /// These defaults are what a missing, unreadable or null-deserialized file yields:
    /// objects/details rows split 2:1, main columns split 1:2, and the startup dialog shown.
    /// </summary>
    internal sealed class LayoutSettings
    {
        public double ObjectsDetailsTopStar { get; set; } = 2;
        public double ObjectsDetailsBottomStar { get; set; } = 1;
        public double MainLeftStar { get; set; } = 1;
        public double MainRightStar { get; set; } = 2;
        public bool ShowGetStartedOnStartup { get; set; } = true;
    }

    internal static class LayoutSettingsStore
    {
        /// <summary>
        /// Resolves to ApplicationData\DataSourceExplorerClient\window-size.json, and SaveState
        /// creates the folder on its first write.
        /// </summary>
        private static readonly string StateFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DataSourceExplorerClient",
            "window-size.json");

        public static bool ReadShowGetStarted()
        {
            try
            {
                var state = LoadState();
                return state.ShowGetStartedOnStartup;
            }
            catch (Exception ex)
            {
                AppLog.Error("window-size", ex, "Failed to load startup dialog setting.");
                // Falls back to showing the dialog when the setting can't be read.
                return true;
            }
        }

        public static void SaveShowGetStarted(bool showOnStartup)
        {
            try
            {
                // This is a read-modify-write: the stored split values are loaded first, so
                // writing only the flag leaves them intact.
                var state = LoadState();
                state.ShowGetStartedOnStartup = showOnStartup;
                SaveState(state);
            }
            catch (Exception ex)
            {
                AppLog.Error("window-size", ex, "Failed to save startup dialog setting.");
            }
        }

        /// <summary>
        /// Only indexes 0 and 2 get star widths, and column 1 keeps whatever width it already has.
        /// A null grid, or one with fewer than three columns, is left unchanged.
        /// </summary>
        public static void ApplyMainColumns(Grid? centerGrid)
        {
            if (centerGrid is null)
            {
                return;
            }

            try
            {
                var state = LoadState();
                if (centerGrid.ColumnDefinitions.Count < 3)
                {
                    return;
                }

                // Sanitize keeps each stored weight between 0.2 and 20, so a hand-edited value
                // such as 500 becomes 20 before it reaches the grid.
                var left = Sanitize(state.MainLeftStar);
                var right = Sanitize(state.MainRightStar);
                if (left + right <= 0.01)
                {
                    left = 1;
                    right = 2;
                }

                centerGrid.ColumnDefinitions[0].Width = new GridLength(left, GridUnitType.Star);
                centerGrid.ColumnDefinitions[2].Width = new GridLength(right, GridUnitType.Star);
            }
            catch (Exception ex)
            {
                AppLog.Error("window-size", ex, "Failed to apply main center splits.");
            }
        }

        public static void SaveMainColumns(Grid? centerGrid)
        {
            if (centerGrid is null)
            {
                return;
            }

            try
            {
                if (centerGrid.ColumnDefinitions.Count < 3)
                {
                    return;
                }

                // Only star widths count as ratios. Auto or pixel widths read as 0 and force the
                // measured-width fallback below.
                var leftRaw = centerGrid.ColumnDefinitions[0].Width.IsStar ? centerGrid.ColumnDefinitions[0].Width.Value : 0;
                var rightRaw = centerGrid.ColumnDefinitions[2].Width.IsStar ? centerGrid.ColumnDefinitions[2].Width.Value : 0;

                // Converts measured pixels into weights that sum to 3: actual widths 200 and 400
                // give 3*(200/600)=1.0 and 3*(400/600)=2.0. Math.Max(1, ...) keeps the sum
                // positive, so two zero widths give 1.5 and 1.5.
                if (leftRaw <= 0 || rightRaw <= 0)
                {
                    var leftActual = Math.Max(1, centerGrid.ColumnDefinitions[0].ActualWidth);
                    var rightActual = Math.Max(1, centerGrid.ColumnDefinitions[2].ActualWidth);
                    var sum = leftActual + rightActual;
                    leftRaw = 3 * (leftActual / sum);
                    rightRaw = 3 * (rightActual / sum);
                }

                var state = LoadState();
                state.MainLeftStar = Sanitize(leftRaw);
                state.MainRightStar = Sanitize(rightRaw);
                SaveState(state);
            }
            catch (Exception ex)
            {
                AppLog.Error("window-size", ex, "Failed to capture main center splits.");
            }
        }

        /// <summary>
        /// Does the same as ApplyMainColumns for rows 0 and 2 of the objects/details stack, using
        /// row heights instead of column widths.
        /// </summary>
        public static void ApplyDetailsRows(Grid? stackGrid)
        {
            if (stackGrid is null)
            {
                return;
            }

            try
            {
                var state = LoadState();
                if (stackGrid.RowDefinitions.Count < 3)
                {
                    return;
                }

                var top = Sanitize(state.ObjectsDetailsTopStar);
                var bottom = Sanitize(state.ObjectsDetailsBottomStar);
                if (top + bottom <= 0.01)
                {
                    top = 2;
                    bottom = 1;
                }

                stackGrid.RowDefinitions[0].Height = new GridLength(top, GridUnitType.Star);
                stackGrid.RowDefinitions[2].Height = new GridLength(bottom, GridUnitType.Star);
            }
            catch (Exception ex)
            {
                AppLog.Error("window-size", ex, "Failed to apply objects/details splits.");
            }
        }

        /// <summary>
        /// Does the same as SaveMainColumns for row heights. For example, star heights 2* and 1*
        /// are stored as 2 and 1, unchanged by Sanitize.
        /// </summary>
        public static void SaveDetailsRows(Grid? stackGrid)
        {
            if (stackGrid is null)
            {
                return;
            }

            try
            {
                if (stackGrid.RowDefinitions.Count < 3)
                {
                    return;
                }

                var topRaw = stackGrid.RowDefinitions[0].Height.IsStar ? stackGrid.RowDefinitions[0].Height.Value : 0;
                var bottomRaw = stackGrid.RowDefinitions[2].Height.IsStar ? stackGrid.RowDefinitions[2].Height.Value : 0;

                if (topRaw <= 0 || bottomRaw <= 0)
                {
                    var topActual = Math.Max(1, stackGrid.RowDefinitions[0].ActualHeight);
                    var bottomActual = Math.Max(1, stackGrid.RowDefinitions[2].ActualHeight);
                    var sum = topActual + bottomActual;
                    topRaw = 3 * (topActual / sum);
                    bottomRaw = 3 * (bottomActual / sum);
                }

                var state = LoadState();
                state.ObjectsDetailsTopStar = Sanitize(topRaw);
                state.ObjectsDetailsBottomStar = Sanitize(bottomRaw);
                SaveState(state);
            }
            catch (Exception ex)
            {
                AppLog.Error("window-size", ex, "Failed to capture objects/details splits.");
            }
        }

        /// <summary>
        /// Any read or JSON error, including malformed content, yields fresh defaults instead of an
        /// exception. The next save then overwrites a corrupt file with defaults plus the changed
        /// value.
        /// </summary>
        private static LayoutSettings LoadState()
        {
            try
            {
                if (!File.Exists(StateFile))
                {
                    return new LayoutSettings();
                }

                var json = File.ReadAllText(StateFile);
                return JsonSerializer.Deserialize<LayoutSettings>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new LayoutSettings();
            }
            catch
            {
                return new LayoutSettings();
            }
        }

        /// <summary>
        /// Unlike LoadState, this method does not catch. IO errors go to the public caller's try
        /// block, which logs them.
        /// </summary>
        private static void SaveState(LayoutSettings state)
        {
            var directory = Path.GetDirectoryName(StateFile);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(StateFile, json);
        }

        /// <summary>
        /// NaN and infinities map to 1, and finite values are clamped to [0.2, 20]; for example,
        /// 0.05 and 0 both become 0.2. A returned star weight is therefore never zero.
        /// </summary>
        private static double Sanitize(double value)
        {
            if (!double.IsFinite(value))
            {
                return 1;
            }

            return Math.Clamp(value, 0.2, 20);
        }
    }
}
