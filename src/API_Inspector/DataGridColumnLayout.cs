/*
 * Saves a DataGrid's column widths, order and visibility to user settings as a JSON array, and
 * applies them back later. SaveGridLayout turns each column into an instance of this class and
 * saves the settings. RestoreGridLayout reads that setting and matches each entry to a column by
 * its header text, so saved layouts only reach columns whose headers are unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using API_Inspector.Properties;

namespace API_Inspector
{
    public class DataGridColumnLayout
    {
        public string Header { get; set; }
        public double Width { get; set; }
        public int DisplayIndex { get; set; }
        public bool Visible { get; set; }

        public static void SaveGridLayout(DataGrid grid)
        {
            // DisplayValue is the rendered pixel width, so a star or auto width is stored as a
            // plain number of pixels.
            var layout = grid.Columns.Select(c =>
                new DataGridColumnLayout
                {
                    Header = c.Header?.ToString(),
                    Width = c.Width.DisplayValue,
                    DisplayIndex = c.DisplayIndex,
                    Visible = c.Visibility == Visibility.Visible
                }).ToList();

            var json = JsonSerializer.Serialize(layout);
            Settings.Default.DataGridLayout = json;
            Settings.Default.Save();
        }

        public static void RestoreGridLayout(DataGrid grid)
        {
            var json = Settings.Default.DataGridLayout;
            if (string.IsNullOrWhiteSpace(json))
                return;

            var layout = JsonSerializer.Deserialize<List<DataGridColumnLayout>>(json);
            if (layout == null) return;

            foreach (var colLayout in layout)
            {
                // Entries with no matching header are skipped; if two columns share a header, only
                // the first one gets the entry.
                var col = grid.Columns.FirstOrDefault(c => c.Header?.ToString() == colLayout.Header);
                if (col != null)
                {
                    // The width comes back as an absolute pixel length, so a column that was
                    // star-sized stays fixed after restore.
                    col.Width = new DataGridLength(colLayout.Width);
                    col.DisplayIndex = colLayout.DisplayIndex;
                    col.Visibility = colLayout.Visible ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
    }
}
