// Stand-in for Talk's own HTTP services (App.xaml.cs): the configuration service (realm app id and
// minimum version, or a maintenance message, from its settings file), the notification service
// (keeps each notification it would push or mail) and the document service (a real PDF, or an
// .xlsx for the Excel names, built from the posted fields). Files: server/settings.txt,
// server/notifications.txt and server/documents/ in the data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text;
using iTextSharp.text.pdf;
using MiniExcelLibs;
using MiniExcelLibs.OpenXml;

namespace TalkServer
{
    public sealed class TalkServices
    {
        private readonly object gate = new object();

        private static string SettingsFile => Path.Combine(Server.Folder(), "settings.txt");

        private static string NotificationsFile => Path.Combine(Server.Folder(), "notifications.txt");

        private const string DefaultSettings =
            "# Settings of the local server, standing in for Talk's configuration service.\n" +
            "# It answers \"<RealmApp>:<MinimumVersion>\", or \"@<Maintenance>\" when Maintenance is set.\n" +
            "RealmApp=talk-local\n" +
            "MinimumVersion=1\n" +
            "Maintenance=\n" +
            "# The test path (/AppTest/TalkRealmConf, /talkrealmconftest); an empty value takes the one above.\n" +
            "Test.RealmApp=\n" +
            "Test.MinimumVersion=\n" +
            "Test.Maintenance=\n";

        /// <summary>The settings file's values, the file being written with defaults when missing.</summary>
        public Dictionary<string, string> ReadSettings()
        {
            lock (gate)
            {
                if (!File.Exists(SettingsFile))
                    File.WriteAllText(SettingsFile, DefaultSettings);
                var settings = new Dictionary<string, string>();
                foreach (var line in File.ReadAllLines(SettingsFile))
                {
                    var eq = line.IndexOf('=');
                    if (line.StartsWith("#") || eq < 0) continue;
                    settings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                return settings;
            }
        }

        /// <summary>Sets the configuration answer (production, or the test path) in the settings file.</summary>
        public void SetConfiguration(string realmApp, int minimumVersion, string maintenance = null, bool test = false)
        {
            lock (gate)
            {
                var prefix = test ? "Test." : "";
                var values = new Dictionary<string, string>
                {
                    { prefix + "RealmApp", realmApp },
                    { prefix + "MinimumVersion", minimumVersion.ToString(CultureInfo.InvariantCulture) },
                    { prefix + "Maintenance", maintenance ?? "" }
                };
                ReadSettings();
                var lines = File.ReadAllLines(SettingsFile).Select(line =>
                {
                    var eq = line.IndexOf('=');
                    var key = eq < 0 ? null : line.Substring(0, eq).Trim();
                    return key != null && !line.StartsWith("#") && values.TryGetValue(key, out var value) ? key + "=" + value : line;
                });
                File.WriteAllLines(SettingsFile, lines);
            }
        }

        /// <summary>POST tipo=ANDROID|IOS: "&lt;RealmApp&gt;:&lt;minimum version&gt;", or "@&lt;message&gt;".</summary>
        internal Response Configuration(Request request, bool test)
        {
            var settings = ReadSettings();
            string Value(string key)
            {
                settings.TryGetValue(key, out var value);
                if (test && settings.TryGetValue("Test." + key, out var testValue) && testValue.Length > 0)
                    value = testValue;
                return value ?? "";
            }
            var maintenance = Value("Maintenance");
            var answer = maintenance.Length > 0 ? "@" + maintenance : Value("RealmApp") + ":" + Value("MinimumVersion");
            return Response.Text(answer, 200, "tipo=" + request["tipo"] + " -> " + answer);
        }

        /// <summary>
        /// Keeps the notification (tag = "&lt;speaker code&gt;-&lt;circuit&gt;", titolo, messaggio, tab, data, and
        /// mail, codice, password when it is also mailed) as one url-encoded line; answers OK, or KO
        /// when it names no recipient or has no text.
        /// </summary>
        internal Response Notification(Request request)
        {
            if (request["tag"].Length == 0 || request["titolo"].Length == 0)
                return Response.Text("KO", 200, "notification without tag or titolo");
            var line = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + " "
                + string.Join("&", request.Form.Select(f => WebUtility.UrlEncode(f.Key) + "=" + WebUtility.UrlEncode(f.Value)));
            lock (gate)
                File.AppendAllText(NotificationsFile, line + "\n");
            var note = "notification to " + request["tag"] + ": " + request["titolo"] + " / "
                + request["messaggio"].Replace("\n", " / ") + " (data " + request["data"] + ", tab " + request["tab"] + ")"
                + (request["mail"].Length > 0 ? ", mailed to " + request["mail"] : "");
            return Response.Text("OK", 200, note);
        }

        /// <summary>The notifications kept so far, oldest first, each with its posted fields.</summary>
        public List<Dictionary<string, string>> Notifications()
        {
            var list = new List<Dictionary<string, string>>();
            lock (gate)
            {
                if (!File.Exists(NotificationsFile)) return list;
                foreach (var line in File.ReadAllLines(NotificationsFile))
                {
                    var space = line.IndexOf(' ');
                    if (space < 0) continue;
                    var fields = new Dictionary<string, string>();
                    foreach (var pair in line.Substring(space + 1).Split('&'))
                    {
                        var eq = pair.IndexOf('=');
                        if (eq > 0)
                            fields[WebUtility.UrlDecode(pair.Substring(0, eq))] = WebUtility.UrlDecode(pair.Substring(eq + 1));
                    }
                    list.Add(fields);
                }
            }
            return list;
        }

        /// <summary>
        /// Builds the document named by the "document" field (else by the path) from the other fields: a PDF, or an
        /// .xlsx when the Excel path was called or the name contains "xlsx". The bytes are the answer,
        /// and a copy is kept in server/documents.
        /// </summary>
        internal Response Document(Request request, bool excelPath)
        {
            var name = request["document"];
            if (name.Length == 0)
                name = Path.GetFileName(request.Path.TrimEnd('/'));
            var excel = excelPath || name.IndexOf("xlsx", StringComparison.OrdinalIgnoreCase) >= 0;
            var title = Path.GetFileNameWithoutExtension(name);
            var fields = request.Form.Where(f => f.Key.Length > 0 && f.Key != "document" && f.Key != "readonly").ToList();
            Layout(fields, out var single, out var columns, out var rows);
            var bytes = excel ? Xlsx(title, single, columns, rows) : Pdf(title, single, columns, rows);
            var copy = Path.GetFileName(name);
            if (copy.Length > 0)
                lock (gate)
                    File.WriteAllBytes(Path.Combine(Server.Folder("documents"), copy), bytes);
            return Response.Bytes(bytes, excel ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" : "application/pdf",
                (excel ? "xlsx " : "pdf ") + name + ": " + single.Count + " fields, " + rows.Count + " rows");
        }

        private static readonly Regex Indexed = new Regex(@"^(.+?)\.(\d+(?:\.\d+)*)$");

        /// <summary>
        /// Fields named like "Data.0", "Numero.0" (or "X.1.2") become rows keyed by their index, in
        /// index order, with one column per field name; the other fields stay single.
        /// </summary>
        private static void Layout(List<KeyValuePair<string, string>> fields, out List<KeyValuePair<string, string>> single,
            out List<string> columns, out List<Dictionary<string, string>> rows)
        {
            single = new List<KeyValuePair<string, string>>();
            columns = new List<string>();
            var byIndex = new Dictionary<string, Dictionary<string, string>>();
            foreach (var field in fields)
            {
                var m = Indexed.Match(field.Key);
                if (!m.Success)
                {
                    single.Add(field);
                    continue;
                }
                var column = m.Groups[1].Value;
                if (!columns.Contains(column)) columns.Add(column);
                if (!byIndex.TryGetValue(m.Groups[2].Value, out var row))
                    byIndex[m.Groups[2].Value] = row = new Dictionary<string, string>();
                row[column] = field.Value;
            }
            rows = byIndex.OrderBy(r => r.Key, Comparer<string>.Create(CompareIndex)).Select(r => r.Value).ToList();
        }

        private static int CompareIndex(string a, string b)
        {
            var x = a.Split('.').Select(int.Parse).ToArray();
            var y = b.Split('.').Select(int.Parse).ToArray();
            for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
                if (x[i] != y[i]) return x[i].CompareTo(y[i]);
            return x.Length.CompareTo(y.Length);
        }

        private static byte[] Pdf(string title, List<KeyValuePair<string, string>> single, List<string> columns,
            List<Dictionary<string, string>> rows)
        {
            var output = new MemoryStream();
            var document = new Document(columns.Count > 5 ? PageSize.A4.Rotate() : PageSize.A4, 36, 36, 36, 36);
            PdfWriter.GetInstance(document, output);
            document.AddTitle(title);
            document.Open();
            var font = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
            var bold = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1252, false);
            document.Add(new Paragraph(title, new Font(bold, 16)) { SpacingAfter = 10 });
            foreach (var field in single)
            {
                var line = new Paragraph();
                line.Add(new Chunk(field.Key + ": ", new Font(bold, 10)));
                line.Add(new Chunk(field.Value, new Font(font, 10)));
                document.Add(line);
            }
            if (columns.Count > 0)
            {
                var table = new PdfPTable(columns.Count) { WidthPercentage = 100, SpacingBefore = 10, HeaderRows = 1 };
                foreach (var column in columns)
                    table.AddCell(new PdfPCell(new Phrase(column, new Font(bold, 9))) { GrayFill = 0.9f });
                foreach (var row in rows)
                    foreach (var column in columns)
                        table.AddCell(new Phrase(row.TryGetValue(column, out var value) ? value : "", new Font(font, 9)));
                document.Add(table);
            }
            document.Close();
            return output.ToArray();
        }

        private static byte[] Xlsx(string title, List<KeyValuePair<string, string>> single, List<string> columns,
            List<Dictionary<string, string>> rows)
        {
            var width = Math.Max(2, columns.Count);
            Dictionary<string, object> Row(params string[] cells)
            {
                var row = new Dictionary<string, object>();
                for (var i = 0; i < width; i++)
                    row["C" + i] = i < cells.Length ? cells[i] ?? "" : "";
                return row;
            }
            var sheet = new List<Dictionary<string, object>> { Row(title), Row() };
            foreach (var field in single)
                sheet.Add(Row(field.Key, field.Value));
            if (columns.Count > 0)
            {
                if (single.Count > 0) sheet.Add(Row());
                sheet.Add(Row(columns.ToArray()));
                foreach (var row in rows)
                    sheet.Add(Row(columns.Select(c => row.TryGetValue(c, out var value) ? value : "").ToArray()));
            }
            var sheetName = new string(title.Where(c => "[]:*?/\\".IndexOf(c) < 0).Take(31).ToArray());
            var output = new MemoryStream();
            output.SaveAs(sheet, printHeader: false, sheetName: sheetName.Length > 0 ? sheetName : "Foglio1",
                configuration: new OpenXmlConfiguration { AutoFilter = false, FreezeRowCount = 0 });
            return output.ToArray();
        }
    }
}
