/*
 * Builds an .xlsx package as a byte array entirely in memory. Create writes each worksheet entry
 * as soon as it reaches that sheet. Meanwhile it collects the content types, the workbook's sheet
 * list and the workbook relationships in StringBuilders, and writes those parts only after the
 * loop. WriteSheet streams a header row of column names and then the data rows through an
 * XmlWriter. WriteRow picks each cell's type from the CLR type of its value.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace SqlDebugger.Poc.Extension
{
    /// <summary>
    /// Writes result sets as a plain Office Open XML workbook, one worksheet per result set, with
    /// inline strings so no shared string table or styles part is needed.
    /// </summary>
    internal static class XlsxResultExporter
    {
        private const string MainNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string RelationshipNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string PackageRelationshipNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";

        public static byte[] Create(BrowserDebugResultSet[] resultSets)
        {
            // A workbook needs at least one sheet, so an empty export still opens as one blank sheet.
            var sheets = resultSets == null || resultSets.Length == 0
                ? new[] { new BrowserDebugResultSet() }
                : resultSets;
            using (var buffer = new MemoryStream())
            {
                // The third argument leaves the MemoryStream open. Disposing the archive writes
                // the zip's central directory, so ToArray below must run after this using block
                // ends.
                using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    var contentTypes = new StringBuilder("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                        + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                        + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                        + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
                    var workbook = new StringBuilder("<workbook xmlns=\"" + MainNamespace + "\" xmlns:r=\"" + RelationshipNamespace + "\"><sheets>");
                    var workbookRelationships = new StringBuilder("<Relationships xmlns=\"" + PackageRelationshipNamespace + "\">");
                    // The 1-based index ties four things together: the content-type override, the
                    // sheet element, its relationship id and the entry path. For example, the
                    // third result set becomes sheet3.xml, rId3 and a tab named "Result 3". The
                    // package-level rId1 sits in a separate relationships file, so it does not
                    // clash.
                    for (int i = 1; i <= sheets.Length; i++)
                    {
                        contentTypes.Append("<Override PartName=\"/xl/worksheets/sheet" + i + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                        workbook.Append("<sheet name=\"Result " + i + "\" sheetId=\"" + i + "\" r:id=\"rId" + i + "\"/>");
                        workbookRelationships.Append("<Relationship Id=\"rId" + i + "\" Type=\"" + RelationshipNamespace + "/worksheet\" Target=\"worksheets/sheet" + i + ".xml\"/>");
                        // In Create mode a ZipArchive lets only one entry be open for writing at a
                        // time. WriteSheet closes its entry stream before the loop goes on.
                        WriteSheet(archive, "xl/worksheets/sheet" + i + ".xml", sheets[i - 1]);
                    }
                    WriteText(archive, "[Content_Types].xml", contentTypes.Append("</Types>").ToString());
                    WriteText(archive, "_rels/.rels", "<Relationships xmlns=\"" + PackageRelationshipNamespace + "\">"
                        + "<Relationship Id=\"rId1\" Type=\"" + RelationshipNamespace + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                    WriteText(archive, "xl/workbook.xml", workbook.Append("</sheets></workbook>").ToString());
                    WriteText(archive, "xl/_rels/workbook.xml.rels", workbookRelationships.Append("</Relationships>").ToString());
                }
                return buffer.ToArray();
            }
        }

        private static void WriteSheet(ZipArchive archive, string name, BrowserDebugResultSet resultSet)
        {
            // The settings choose UTF-8 without a byte-order mark. Both the XmlWriter and the
            // entry stream are disposed before the next entry is created.
            using (var stream = archive.CreateEntry(name).Open())
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartElement("worksheet", MainNamespace);
                writer.WriteStartElement("sheetData", MainNamespace);
                // Null columns or rows give empty arrays, so a set with no data still yields a
                // valid sheet. A null row gives an empty row element.
                WriteRow(writer, resultSet.columns ?? Array.Empty<string>());
                foreach (var row in resultSet.rows ?? Array.Empty<object[]>())
                    WriteRow(writer, row ?? Array.Empty<object>());
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Cells carry no reference attribute, so their position is given only by their order
        /// within the row.
        /// </summary>
        private static void WriteRow(XmlWriter writer, object[] values)
        {
            writer.WriteStartElement("row", MainNamespace);
            foreach (var value in values)
            {
                writer.WriteStartElement("c", MainNamespace);
                switch (value)
                {
                    case null:
                        // An empty cell element keeps the following cells in their columns.
                        break;
                    case bool flag:
                        writer.WriteAttributeString("t", "b");
                        writer.WriteElementString("v", MainNamespace, flag ? "1" : "0");
                        break;
                    // These numeric types are written as number cells with no t attribute. The
                    // invariant culture keeps the decimal point, so 1.5 is written "1.5" in any
                    // locale. Types not listed here, such as DateTime, Guid or unsigned integers,
                    // take the default branch and become text.
                    case int _: case long _: case short _: case byte _: case decimal _: case double _: case float _:
                        writer.WriteElementString("v", MainNamespace, Convert.ToString(value, CultureInfo.InvariantCulture));
                        break;
                    default:
                        writer.WriteAttributeString("t", "inlineStr");
                        writer.WriteStartElement("is", MainNamespace);
                        // WriteElementString escapes characters such as & and <, so any string
                        // value can go into the inline text.
                        writer.WriteElementString("t", MainNamespace, Convert.ToString(value, CultureInfo.InvariantCulture));
                        writer.WriteEndElement();
                        break;
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Adds the XML declaration in front of the string-built parts. Those parts contain only
        /// fixed markup and sheet numbers, so they need no escaping.
        /// </summary>
        private static void WriteText(ZipArchive archive, string name, string xml)
        {
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)))
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        }
    }
}
