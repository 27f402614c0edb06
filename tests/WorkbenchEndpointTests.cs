/*
 * End-to-end tests that drive the listener over HTTP through a fresh TestWorkbench and check
 * status codes, JSON bodies and headers. They cover exporting result sets as a workbook, which is
 * unzipped and read back cell by cell, and the health and licence status of a new trial. They also
 * cover importing signed and altered licences, running queries, listing the schema and serving the
 * HTML page. Request fills the Sample template to build the execute and schema bodies. Each test
 * disposes its workbench, so no listener or temporary folder outlives it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace SqlDebugger.Poc.Extension.Tests
{
    public class WorkbenchEndpointTests
    {
        /// <summary>
        /// The row and c elements live in this namespace, so names must be qualified with it or
        /// Descendants finds nothing.
        /// </summary>
        private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        [Fact]
        public void ExportsResultSetsAsWorkbook()
        {
            // The body is a raw string, so it is sent verbatim rather than serialized.
            using (var workbench = new TestWorkbench())
            using (var response = workbench.Send("POST", "/results/xlsx", "{\"fileName\":\"report\",\"resultSets\":["
                + "{\"columns\":[\"id\",\"name\",\"price\",\"active\"],\"rows\":[[1,\"alpha\",3.5,true],[2,null,10,false]]},"
                + "{\"columns\":[\"n\"],\"rows\":[[7]]}]}"))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // The fileName "report" comes back with ".xlsx" appended in the attachment header.
                Assert.Equal("attachment; filename=\"report.xlsx\"", response.Content.Headers.GetValues("Content-Disposition").Single());
                using (var archive = new ZipArchive(new MemoryStream(response.Content.ReadAsByteArrayAsync().Result)))
                {
                    var first = Rows(archive, 1);
                    // Row 0 holds the column names, written as inline strings.
                    Assert.Equal(new[] { "inlineStr:id", "inlineStr:name", "inlineStr:price", "inlineStr:active" }, first[0]);
                    // The expected encoding is: numbers with no type attribute, strings as inline
                    // strings, and booleans as type "b" with 1 or 0.
                    Assert.Equal(new[] { ":1", "inlineStr:alpha", ":3.5", "b:1" }, first[1]);
                    // A null value becomes a cell with no type and no text, which Rows renders as
                    // ":".
                    Assert.Equal(new[] { ":2", ":", ":10", "b:0" }, first[2]);
                    // Index 1 skips the header row "n" of the second sheet.
                    Assert.Equal(new[] { ":7" }, Rows(archive, 2)[1]);
                    // The workbook relationships must reference the second sheet, or spreadsheet
                    // programs would not find it.
                    Assert.Contains("sheet2.xml", XDocument.Load(archive.GetEntry("xl/_rels/workbook.xml.rels")!.Open()).ToString());
                }
            }
        }

        /// <summary>
        /// Each cell becomes "type:text", where type is the t attribute (empty when absent) and
        /// text joins every descendant v or t element, so both &lt;v&gt; values and
        /// &lt;is&gt;&lt;t&gt; inline strings are read. For example, &lt;c
        /// t="b"&gt;&lt;v&gt;1&lt;/v&gt;&lt;/c&gt; gives "b:1". A missing sheet entry throws
        /// NullReferenceException at Open.
        /// </summary>
        private static string[][] Rows(ZipArchive archive, int sheet)
            => XDocument.Load(archive.GetEntry("xl/worksheets/sheet" + sheet + ".xml")!.Open()).Descendants(Main + "row")
                .Select(row => row.Elements(Main + "c").Select(cell => (string?)cell.Attribute("t") + ":" + string.Concat(cell.Descendants().Where(e => e.Name.LocalName is "v" or "t").Select(e => e.Value))).ToArray())
                .ToArray();

        [Fact]
        public void HealthAndLicenseStatusReportAFreshTrial()
        {
            using (var workbench = new TestWorkbench())
            {
                var (status, health) = workbench.SendJson("GET", "/health");
                Assert.Equal(HttpStatusCode.OK, status);
                // Capabilities arrive as an ArrayList, so they are viewed as IEnumerable in order
                // to search them.
                Assert.Contains("profiles", ((System.Collections.IEnumerable)health["capabilities"]).Cast<object>());
                var license = (Dictionary<string, object>)health["license"];
                Assert.Equal("trial", license["state"]);
                Assert.Equal("3 trial days remaining", license["message"]);

                var (licenseStatus, licenseJson) = workbench.SendJson("GET", "/license/status");
                Assert.Equal(HttpStatusCode.OK, licenseStatus);
                Assert.Equal(true, licenseJson["canUse"]);
                // 72 hours is 3 days of 24 hours, matching the message above.
                Assert.Equal(72, licenseJson["hoursRemaining"]);
            }
        }

        [Fact]
        public void ImportsASignedLicenseAndRefusesAnAlteredOne()
        {
            using (var workbench = new TestWorkbench())
            {
                string license = TestWorkbench.SignedLicense();
                // The altered copy is tried first, while the trial still holds, so the refusal
                // cannot come from an earlier import.
                var (altered, alteredJson) = workbench.SendJson("POST", "/license/import", new { license = license.Replace("Quantity=2", "Quantity=9") });
                Assert.Equal(HttpStatusCode.BadRequest, altered);
                Assert.Equal("invalid_license", TestWorkbench.Error(alteredJson));

                // The anonymous object serializes to {"license":"..."}.
                var (status, json) = workbench.SendJson("POST", "/license/import", new { license });
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal("licensed", json["state"]);
                Assert.Equal("Test Customer", json["customerName"]);
                // A later status request confirms that the import persisted beyond the import
                // response.
                Assert.Equal("licensed", workbench.SendJson("GET", "/license/status").json["state"]);
            }
        }
    
        /// <summary>
        /// ROWS takes an integer and QUERY takes a JSON-encoded string, quotes and escapes
        /// included.
        /// </summary>
        internal const string Sample = "{\"server\":\"127.0.0.1,14330\",\"database\":\"sample\",\"authentication\":{\"mode\":\"windows\"},\"options\":{\"encrypt\":false,\"maximumRowsPerResult\":ROWS},\"query\":QUERY}";

        /// <summary>
        /// For example, Request("SELECT 1", 5) ends in "maximumRowsPerResult":5},"query":"SELECT
        /// 1"}.
        /// </summary>
        internal static string Request(string query, int rows = 200)
            => Sample.Replace("ROWS", rows.ToString()).Replace("QUERY", TestWorkbench.Json.Serialize(query));

        [Fact]
        public void ExecutesQueriesOnTheSqlServerStandIn()
        {
            using (var workbench = new TestWorkbench())
            {
                // The limit of 2 rows cuts the first result set, while the one-row count set stays
                // whole; recordsAffected is -1 for this SELECT-only batch.
                var (status, json) = workbench.SendJson("POST", "/execute", Request("SELECT id, name, email FROM customers ORDER BY id; SELECT count(*) AS total FROM customers;", rows: 2));
                Assert.Equal(HttpStatusCode.OK, status);
                var sets = ((System.Collections.ArrayList)json["resultSets"]).Cast<Dictionary<string, object>>().ToArray();
                Assert.Equal(2, sets.Length);
                Assert.Equal(new object[] { "id", "name", "email" }, ((System.Collections.ArrayList)sets[0]["columns"]).ToArray());
                var rows = ((System.Collections.ArrayList)sets[0]["rows"]).Cast<System.Collections.ArrayList>().ToArray();
                Assert.Equal(2, rows.Length);
                // The missing email comes back as a JSON null, not an empty string.
                Assert.Equal(new object?[] { 2, "Charles Babbage", null }, rows[1].ToArray());
                Assert.Equal(true, sets[0]["truncated"]);
                Assert.Equal(false, sets[1]["truncated"]);
                Assert.Equal(-1, json["recordsAffected"]);

                var update = workbench.SendJson("POST", "/execute", Request("UPDATE customers SET active = active;"));
                // The update touches all 3 customer rows, which shows that the first set above
                // really was truncated.
                Assert.Equal(3, update.json["recordsAffected"]);

                var (failed, error) = workbench.SendJson("POST", "/execute", Request("SELECT * FROM no_such_table;"));
                // A failing statement maps to 502 with code sql_error, and the server's error
                // number is passed through.
                Assert.Equal(HttpStatusCode.BadGateway, failed);
                Assert.Equal("sql_error", TestWorkbench.Error(error));
                Assert.Equal(208, ((Dictionary<string, object>)error["error"])["number"]);
            }
        }

        [Fact]
        public void LoadsTheSchemaOfTheSampleDatabase()
        {
            using (var workbench = new TestWorkbench())
            {
                // The same connection body is sent with an empty query.
                var (status, json) = workbench.SendJson("POST", "/schema", Request(""));
                Assert.Equal(HttpStatusCode.OK, status);
                var objects = ((System.Collections.ArrayList)json["objects"]).Cast<Dictionary<string, object>>().ToArray();
                // The exact order of the objects is asserted, not just their presence.
                Assert.Equal(new[] { "active_customers:view", "customers:table", "customer_count:function", "deactivate_customer:procedure" },
                    objects.Select(value => value["name"] + ":" + value["type"]).ToArray());
                var columns = ((System.Collections.ArrayList)objects[1]["columns"]).Cast<Dictionary<string, object>>().ToArray();
                // Interpolation renders the booleans as True or False, giving the form "ordinal
                // name dataType nullable identity".
                Assert.Equal(new[] { "1 id integer False True", "2 name character varying False False", "3 email text True False", "4 active boolean False False" },
                    columns.Select(column => $"{column["ordinal"]} {column["name"]} {column["dataType"]} {column["nullable"]} {column["identity"]}").ToArray());
                Assert.Equal(100, columns[1]["maxLength"]);
                Assert.Equal(10, columns[0]["precision"]);
                Assert.Empty((System.Collections.ArrayList)objects[2]["columns"]);
                Assert.Equal(4, json["objectCount"]);
                // The 6 columns are counted across all objects: the table has 4 and the function
                // has none.
                Assert.Equal(6, json["columnCount"]);
            }
        }

        [Fact]
        public void ServesTheWorkbenchPageWithASessionCookieOnLoopback()
        {
            using (var workbench = new TestWorkbench())
            using (var response = workbench.Send("GET", "/"))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
                Assert.Contains("<title>SQLWire</title>", response.Content.ReadAsStringAsync().Result);
                // The cookie must start with the session token, followed by its attributes after
                // ";".
                Assert.StartsWith("SQLWIRE_SESSION=" + TestWorkbench.SessionToken + ";", response.Headers.GetValues("Set-Cookie").Single());
                Assert.Equal("DENY", response.Headers.GetValues("X-Frame-Options").Single());
                // The page may connect only back to its own origin.
                Assert.Contains("connect-src 'self'", response.Headers.GetValues("Content-Security-Policy").Single());
            }
        }
    }
}
