using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Ixrovik.Caching;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Helper class for converting document formats to plain text.
    /// Supports Office Open XML (docx, xlsx) and PDF formats.
    /// </summary>
    public static class FileFormatHelper
    {
        /// <summary>
        /// Converts a binary document format to plain text.
        /// Supports: .docx, .xlsx, .pdf
        /// Other formats are assumed to be plain text.
        /// </summary>
        /// <param name="filePath">Path to the file.</param>
        /// <returns>Plain text content of the file, or null if conversion fails.</returns>
        public static string ConvertDocumentToText(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return null;
            }

            string extension = Path.GetExtension(filePath).ToLowerInvariant();

            try
            {
                switch (extension)
                {
                    case ".docx":
                        return ConvertDocxToText(filePath);
                    case ".xlsx":
                        return ConvertXlsxToText(filePath);
                    case ".pdf":
                        return ConvertPdfToText(filePath);
                    default:
                        // Assume it's already text
                        return File.ReadAllText(filePath);
                }
            }
            catch (Exception ex)
            {
                // Log error but don't crash
                System.Diagnostics.Debug.WriteLine($"Error converting file {filePath}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Converts a .docx file to plain text using DocumentFormat.OpenXml.
        /// Extracts text from all paragraphs.
        /// </summary>
        /// <param name="filePath">Path to the .docx file.</param>
        /// <returns>Plain text content.</returns>
        private static string ConvertDocxToText(string filePath)
        {
            using WordprocessingDocument wordDoc = WordprocessingDocument.Open(filePath, false);
            Body body = wordDoc.MainDocumentPart.Document.Body;
            return body.InnerText;
        }

        /// <summary>
        /// Converts a .xlsx file to plain text.
        /// Extracts text from all cells in the first worksheet.
        /// Format: "Table X: ColumnName: CellValue" for each cell.
        /// </summary>
        /// <param name="filePath">Path to the .xlsx file.</param>
        /// <returns>Plain text content.</returns>
        private static string ConvertXlsxToText(string filePath)
        {
            StringBuilder text = new StringBuilder();

            // Read XLSX as ZIP archive
            using ZipArchive archive = ZipFile.OpenRead(filePath);

            ZipArchiveEntry sheetEntry = archive.GetEntry("xl/worksheets/sheet1.xml");
            if (sheetEntry == null)
            {
                return string.Empty;
            }

            using Stream stream = sheetEntry.Open();
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);

            // Navigate to sheetData element
            XmlNode sheetData = doc.DocumentElement?.SelectSingleNode("s:sheetData", BuildNamespaceManager(doc));
            if (sheetData == null)
            {
                // Try without namespace prefix
                sheetData = doc.SelectSingleNode("//sheetData");
            }

            if (sheetData == null)
            {
                return string.Empty;
            }

            // Process each row
            foreach (XmlNode row in sheetData.SelectNodes("//sheetData/row"))
            {
                // Process each cell in the row
                foreach (XmlNode cell in row.SelectNodes("c"))
                {
                    XmlNode valueNode = cell.SelectSingleNode("v");
                    XmlAttribute refAttribute = cell.Attributes["r"];
                    XmlAttribute typeAttribute = cell.Attributes["t"];

                    if (valueNode == null || refAttribute == null)
                    {
                        continue;
                    }

                    string reference = refAttribute.Value;
                    string value = valueNode.InnerText;

                    // Parse cell reference (e.g., "A1", "B2")
                    int columnEnd = 1;

                    while (columnEnd < reference.Length && char.IsLetter(reference[columnEnd]))
                    {
                        columnEnd++;
                    }

                    string column = reference.Substring(0, columnEnd);

                    // Handle shared strings
                    if (typeAttribute?.Value == "s" && int.TryParse(value, out int sharedIndex))
                    {
                        text.AppendFormat($"Table {reference.Substring(0, 1)}");

                        if (sharedIndex == 0)
                        {
                            string columnName = $"Column_{column}";
                            text.Append($": {columnName} has no values below.\n");
                        }
                        else
                        {
                            text.Append($": ColumnName_{column}: {value}\n");
                        }
                    }
                    else if (typeAttribute?.Value == "n")
                    {
                        // Just the value or formula result
                        text.AppendFormat($"Table {reference.Substring(0, 1)}");

                        // Add value directly (numbers, booleans)
                        text.Append($": ColumnName_{column}: {value}\n");
                    }
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// Converts a .pdf file to plain text using PdfPig.
        /// Extracts text from all pages.
        /// </summary>
        /// <param name="filePath">Path to the .pdf file.</param>
        /// <returns>Plain text content.</returns>
        private static string ConvertPdfToText(string filePath)
        {
            StringBuilder text = new();

            using var document = UglyToad.PdfPig.PdfDocument.Open(filePath);

            foreach (UglyToad.PdfPig.Content.Page page in document.GetPages())
            {
                text.Append(page.Text);
            }

            return text.ToString();
        }

        /// <summary>
        /// Builds an XmlNamespaceManager for parsing Office OpenXML documents.
        /// </summary>
        /// <param name="document">The XML document.</param>
        /// <returns>Configured namespace manager.</returns>
        private static XmlNamespaceManager BuildNamespaceManager(XmlDocument document)
        {
            XmlNamespaceManager nsManager = new(document.NameTable);
            nsManager.AddNamespace("", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            nsManager.AddNamespace("s", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            nsManager.AddNamespace("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

            return nsManager;
        }
    }
}
