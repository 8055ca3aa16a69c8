/*
 * Asks for an .xlsx path, flattens the shown tree into rows starting at the root in its current
 * configuration, then writes one worksheet. The sheet has eight fixed columns, one column for each
 * custom property name found in any row, and optionally a preview picture for each row. Cancelling
 * the dialog ends the export before any row is gathered. Any exception from gathering or writing
 * is shown in a message box and not rethrown. The rows list is filled once by AddChildRows and
 * then read by WriteWorkbook, so an instance serves a single export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using ClosedXML.Excel;
using Microsoft.Win32;
using TreehouseModel;
using TreehouseUI;

namespace TreehouseExcelExporter
{
    /// <summary>
    /// Writes the tree to a spreadsheet: one row for each component, indented by its level.
    /// The whole export runs in the constructor.
    /// </summary>
    public class ExcelExporter
    {
        /// <summary>
        /// WriteWorkbook fills columns 1 to 8 from its fixed header list, so property columns start
        /// at 9; adding a fixed header means raising this.
        /// </summary>
        private const int FirstPropertyColumn = 9;

        /// <summary>
        /// One flattened tree entry. Configuration is null when the child's configuration name is
        /// not found; the root row always gets Quantity 1 and Suppressed 0.
        /// </summary>
        private class Row
        {
            public int Level;
            public DocumentNode Document;
            public Configuration Configuration;
            public int Quantity;
            public int Suppressed;
        }

        /// <summary>
        /// Filled in depth-first pre-order: a parent's whole subtree follows it before its next
        /// sibling. For example, assembly A holding subassembly B with two parts gives A(0), B(1),
        /// part(2), part(2), which is what makes the level indent readable.
        /// </summary>
        private List<Row> rows = new List<Row>();

        public ExcelExporter(DocumentNode root)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
            dialog.DefaultExt = ".xlsx";
            dialog.FileName = root.Name;
            // ShowDialog returns a nullable bool, and anything but true (cancelled or closed)
            // leaves without exporting.
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                // The root configuration is read from the shared viewer and not from root, so the
                // export follows the configuration the tree currently shows.
                Configuration rootConfig = VisualTreeViewer.Singleton.MyVisualTree.RootConfiguration;
                rows.Add(new Row { Level = 0, Document = root, Configuration = rootConfig, Quantity = 1, Suppressed = 0 });
                AddChildRows(rootConfig, 1);
                WriteWorkbook(dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Application.Current.FindResource("Treehouse").ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AddChildRows(Configuration config, int level)
        {
            foreach (ChildComponent child in config.ChildComponents())
            {
                // A null result stops the recursion below this child, but the child still gets a
                // row with an empty configuration cell and only its document properties.
                Configuration childConfig = child.Document.GetConfiguration(child.ConfigurationName);
                rows.Add(new Row { Level = level, Document = child.Document, Configuration = childConfig, Quantity = child.TotalInstanceCount, Suppressed = child.SuppressedCount });
                if (childConfig != null)
                    AddChildRows(childConfig, level + 1);
            }
        }

        /// <summary>
        /// The custom properties of a row: those of the document, overridden by those of its configuration.
        /// </summary>
        private static Dictionary<string, string> PropertiesOf(Row row)
        {
            Dictionary<string, string> props = new Dictionary<string, string>();
            foreach (CustomProperty p in row.Document.CustomProperties)
                props[p.PropertyName] = p.StringValue;
            // Configuration values are written second, so for a name found in both, the
            // configuration wins: document Material=Steel and configuration Material=Brass give
            // Brass. Names are compared case-sensitively, so Material and material stay separate.
            if (row.Configuration != null)
            {
                foreach (CustomProperty p in row.Configuration.CustomProperties)
                    props[p.PropertyName] = p.StringValue;
            }
            return props;
        }

        private void WriteWorkbook(string fileName)
        {
            using (XLWorkbook workbook = new XLWorkbook())
            {
                IXLWorksheet sheet = workbook.Worksheets.Add("Tree");
                string[] headers = { "Level", "Name", "File name", "Type", "Configuration", "Quantity", "Suppressed", "Path" };
                for (int i = 0; i < headers.Length; i++)
                    sheet.Cell(1, i + 1).Value = headers[i];

                // A list keeps names in the order they are first met, row by row, and that order
                // becomes the column order.
                List<string> propertyNames = new List<string>();
                List<Dictionary<string, string>> rowProperties = new List<Dictionary<string, string>>();
                foreach (Row row in rows)
                {
                    // Computed once for each row and read back by index r below, so rowProperties
                    // must stay parallel to rows.
                    Dictionary<string, string> props = PropertiesOf(row);
                    rowProperties.Add(props);
                    foreach (string name in props.Keys)
                    {
                        if (!propertyNames.Contains(name))
                            propertyNames.Add(name);
                    }
                }
                for (int i = 0; i < propertyNames.Count; i++)
                    sheet.Cell(1, FirstPropertyColumn + i).Value = propertyNames[i];
                // The image column follows the last property column; with 3 properties it is 9 + 3
                // = 12.
                int imageColumn = FirstPropertyColumn + propertyNames.Count;
                bool includeImages = AppSettings.Instance.IncludeFileImagesWhenSavingToExcel;
                if (includeImages)
                    sheet.Cell(1, imageColumn).Value = "Image";
                sheet.Row(1).Style.Font.Bold = true;

                for (int r = 0; r < rows.Count; r++)
                {
                    Row row = rows[r];
                    int line = r + 2;
                    DocumentNode doc = row.Document;
                    sheet.Cell(line, 1).Value = row.Level;
                    sheet.Cell(line, 2).Value = doc.DisplayName;
                    // Indent equals level, so the Name column shows the tree shape, while column 1
                    // keeps the level as a number for sorting and filtering.
                    sheet.Cell(line, 2).Style.Alignment.Indent = row.Level;
                    sheet.Cell(line, 3).Value = doc.Filename;
                    sheet.Cell(line, 4).Value = doc.DocumentType;
                    sheet.Cell(line, 5).Value = row.Configuration != null ? row.Configuration.Name : "";
                    sheet.Cell(line, 6).Value = row.Quantity;
                    sheet.Cell(line, 7).Value = row.Suppressed;
                    // An existing document not being saved as new shows its current path. Anything
                    // else shows its target folder joined with the file name, and an unset folder
                    // gives just the file name.
                    sheet.Cell(line, 8).Value = doc.IsExistingDocument && !doc.IsSaveAsNewDoc ? doc.ExistingFullPath : Path.Combine(doc.SaveAsNewPath ?? "", doc.Filename);
                    for (int i = 0; i < propertyNames.Count; i++)
                    {
                        string value;
                        // A row lacking a property leaves that cell empty instead of writing an
                        // empty string.
                        if (rowProperties[r].TryGetValue(propertyNames[i], out value))
                            sheet.Cell(line, FirstPropertyColumn + i).Value = value;
                    }
                    // Pictures come only from the configuration, so a row without a configuration
                    // never gets one.
                    if (includeImages && row.Configuration != null && row.Configuration.PreviewImage != null)
                    {
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(row.Configuration.PreviewImage));
                        MemoryStream image = new MemoryStream();
                        encoder.Save(image);
                        // Saving leaves the stream position at the end, so it is reset to 0 before
                        // ClosedXML reads the picture.
                        image.Position = 0;
                        sheet.AddPicture(image).MoveTo(sheet.Cell(line, imageColumn)).WithSize(48, 48);
                        // The row height is in points: a 48-pixel picture at 96 dpi is 36 pt, so
                        // 38 leaves a small margin.
                        sheet.Row(line).Height = 38;
                    }
                }
                // Widths are fitted only after every row is written, so they cover the longest
                // value in each column.
                sheet.Columns().AdjustToContents();
                workbook.SaveAs(fileName);
            }
        }
    }
}
