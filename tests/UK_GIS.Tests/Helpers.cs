/*
 * Writes debtor spreadsheets, starts the external server process from a JSON data file and reads
 * that file back, and prepares a BusinessForm whose exchange is started through reflection. A test
 * opens a Stand in a using block, builds a sheet with Xls.Write and Xls.Row, calls Exchange.Run,
 * then inspects Stand.Req. The password and OGRN that Exchange.Form puts into the settings are the
 * same ones that Stand.User and Stand.Request give the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using OfficeOpenXml;

namespace UK_GIS.Tests
{
    static class Xls
    {
        // Debtor spreadsheet: row 1 headers, then the rows given (columns A..M)
        public static string Write(params object[][] rows)
        {
            string path = Path.Combine(Path.GetTempPath(), "dolg_" + Guid.NewGuid().ToString("N") + ".xlsx");
            using (var p = new ExcelPackage())
            {
                var ws = p.Workbook.Worksheets.Add("Должники");
                string[] head = { "GUID", "Адрес", "Кв", "С", "По", "Фамилия", "Имя", "Отчество", "СНИЛС", "Доп", "Док1", "Док2", "Док3" };
                for (int c = 0; c < head.Length; c++) ws.Cells[1, c + 1].Value = head[c];
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < rows[r].Length; c++)
                    {
                        ws.Cells[r + 2, c + 1].Value = rows[r][c];
                        // Date cells get a day.month.year number format so the sheet shows them as
                        // dates.
                        if (rows[r][c] is DateTime) ws.Cells[r + 2, c + 1].Style.Numberformat.Format = "dd.MM.yyyy";
                    }
                p.SaveAs(new FileInfo(path));
            }
            return path;
        }

        /// <summary>
        /// Eleven values fill columns A to K, leaving Док2 and Док3 empty; the defaults make a
        /// complete debtor.
        /// </summary>
        public static object[] Row(string guid, string addr, string kv, object dt1, object dt2, string famil = "Иванов", string imja = "Иван",
            string otch = "Иванович", string snils = "112-233-445 95", string dop = "", string doc = "")
            => new object[] { guid, addr, kv, dt1, dt2, famil, imja, otch, snils, dop, doc };
    }

    // The licence server and portal stand-in (stubs/GisServer), started with the data the test gives
    class Stand : IDisposable
    {
        public const string House1 = "5ad2b8e1-6b2c-4f3e-9a1d-0c1b2a3d4e5f", Addr1 = "г. Москва, ул. Ленина, д. 5";
        public const string Ogrn = "1027700000001";
        readonly Process proc;
        readonly string file;
        public readonly List<string> Output = new List<string>();

        /// <summary>
        /// The password is the one Exchange.Form sets, and the second of the two organisations
        /// carries the OGRN the settings use.
        /// </summary>
        public static object User(string login, bool sms = false, bool anomaly = false) => new
        {
            login, password = "Passw0rd", sms, anomaly,
            orgs = new[] { new { name = "ООО «Другая УК»", ogrn = "1027700000009" }, new { name = "ООО «УК Пример»", ogrn = Ogrn } }
        };

        public static Dictionary<string, object> Request(string id, string flat, string state = "new", string deadline = null)
        {
            var r = new Dictionary<string, object>
            {
                ["id"] = id, ["number"] = "2026-0" + id, ["ogrn"] = Ogrn, ["periodFrom"] = "01.01.2026", ["periodTo"] = "30.06.2026",
                ["houseGuid"] = House1, ["houseAddress"] = Addr1, ["flat"] = flat, ["state"] = state
            };
            if (deadline != null) r["deadline"] = deadline;
            // Requests in any state but new get a prior answer with no debt and no files, which
            // revoke mode can withdraw.
            if (state != "new") r["answer"] = new { debt = false, files = new string[0] };
            return r;
        }

        public Stand(object[] users, object[] requests)
        {
            file = Path.Combine(Path.GetTempPath(), "gis_" + Guid.NewGuid().ToString("N") + ".json");
            // The server reads users and requests from this file and writes request changes back
            // to it, which Req relies on.
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(new { users, requests }));
            string dll = Environment.GetEnvironmentVariable("GIS_SERVER");
            // The server assembly's path comes from the GIS_SERVER variable; it is run through
            // dotnet with the data file as its argument.
            proc = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" \"" + file + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Output lines arrive on another thread, so adding and reading them share a lock on
            // the list.
            proc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
            proc.BeginOutputReadLine();
            // Polls up to 100 times, 200 ms apart, about 20 seconds; if the port never opens, the
            // constructor still returns without throwing.
            for (int i = 0; i < 100 && !Listening(); i++) Thread.Sleep(200);
        }

        static bool Listening()
        {
            try { using (new TcpClient("127.0.0.1", 8443)) return true; }
            catch { return false; }
        }

        // the request as the stand-in has written it back
        public Dictionary<string, object> Req(string id)
        {
            // The file is read afresh on each call, so states show what the server wrote after the
            // exchange; First throws if no request has the id.
            var d = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file));
            return ((object[])d["requests"]).Cast<Dictionary<string, object>>().First(r => (string)r["id"] == id);
        }

        // waits for a line of the stand-in's console that starts with prefix and returns its last word
        public string WaitLine(string prefix)
        {
            // 600 tries 100 ms apart give about a minute. The latest matching line wins, so for
            // the line "code is 4821" the result is "4821".
            for (int i = 0; i < 600; i++)
            {
                lock (Output)
                {
                    string line = Output.LastOrDefault(l => l.StartsWith(prefix));
                    if (line != null) return line.Split(' ').Last();
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException(prefix);
        }

        public void Dispose()
        {
            // Errors from Kill are ignored, for instance when the process has already exited.
            try { proc.Kill(); proc.WaitForExit(5000); } catch { }
            // Waits up to 5 seconds for the port to close, so the next Stand's readiness check
            // doesn't connect to this server.
            for (int i = 0; i < 50 && Listening(); i++) Thread.Sleep(100);
        }
    }

    // The exchange as btnStartGIS_Click starts it, behind the licence check: the form without its Load
    static class Exchange
    {
        static readonly FieldInfo settField = typeof(BusinessForm).GetField("sett", BindingFlags.NonPublic | BindingFlags.Instance);

        public static BusinessForm Form(string login, string xls, bool onlyPositive = false)
        {
            // dict_links, the work log and the not-found list are static, so they are reset before
            // each exchange.
            SeleniumOperation.dict_links.Clear();
            LogClass.sb_log = new System.Text.StringBuilder();
            LogClass.NotFoundLst = new List<string>();
            var form = new BusinessForm();
            // the test drives the exchange itself: the form's timer would show its end message in later tests' dialogs
            ((System.Windows.Forms.Timer)typeof(BusinessForm).GetField("timer1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Enabled = false;
            // The password matches Stand.User and the OGRN is Stand.Ogrn.
            settField.SetValue(form, new Settings { login = login, passw = "Passw0rd", OGRN = Stand.Ogrn, XLSFileName = xls, OnlyPositive = onlyPositive });
            return form;
        }

        public static Settings Sett(BusinessForm form) => (Settings)settField.GetValue(form);

        public static void Call(BusinessForm form, string method, params object[] args)
            => typeof(BusinessForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);

        public static BusinessForm Run(string login, string xls, bool onlyPositive = false)
        {
            var form = Form(login, xls, onlyPositive);
            try
            {
                // Bw_StartWork runs synchronously on the test thread with two null arguments;
                // Invoke wraps any exception it throws in a TargetInvocationException.
                Call(form, "Bw_StartWork", null, null);
            }
            finally
            {
                ((SeleniumOperation)typeof(BusinessForm).GetField("op", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form))?.Close();
                // Together with the close above, which skips a null op, this runs even when the
                // exchange throws, leaving the work log in exchange.log under LogDir.
                File.WriteAllText(Path.Combine(LogClass.LogDir, "exchange.log"), LogClass.sb_log.ToString());
            }
            return form;
        }
    }
}
