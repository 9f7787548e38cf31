/*
 * Checks two kinds of shared static state without any server: the settings file that
 * Program.settFile points at, and the LogClass lists that collect request outcomes. One test saves
 * every setting and loads it back. The other fills the found list from many threads and reads each
 * written log back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace UK_GIS.Tests
{
    public class CoreTests
    {
        [Fact]
        public void Settings_are_saved_and_loaded_through_settFile_without_the_plain_password()
        {
            // A fresh temp file keeps the round trip away from any real settings file. The finally
            // block deletes it and clears settFile so later tests don't inherit it.
            Program.settFile = Path.GetTempFileName();
            try
            {
                new Settings
                {
                    login = "uk_user", passw = "Пароль=42", OGRN = "1027700000001", proxy = "127.0.0.1:3128",
                    XLSFileName = "/tmp/dolg.xlsx", OnlyPositive = true, UseLastFile = true, server = "http://127.0.0.1:8085/service"
                }.Save();

                // The password must not appear as typed in the saved text, yet Load below still
                // returns it intact.
                Assert.DoesNotContain("Пароль", File.ReadAllText(Program.settFile));
                Settings s = Settings.Load();
                Assert.Equal(Program.settFile, Settings.fName);
                Assert.Equal(new object[] { "uk_user", "Пароль=42", "1027700000001", "127.0.0.1:3128", "/tmp/dolg.xlsx", true, true, "http://127.0.0.1:8085/service" },
                    new object[] { s.login, s.passw, s.OGRN, s.proxy, s.XLSFileName, s.OnlyPositive, s.UseLastFile, s.server });
            }
            finally
            {
                File.Delete(Program.settFile);
                Program.settFile = null;
            }
        }

        [Fact]
        public void LogClass_keeps_the_lists_from_many_threads_and_writes_them_into_logs()
        {
            var logs = new LogClass { strStart = "test_" + Guid.NewGuid().ToString("N") };
            // The lists are static and shared with every other test, so the counts below only hold
            // after clearing them.
            LogClass.FindLstStr.Clear();
            LogClass.NotFoundLst.Clear();
            LogClass.ManualLst.Clear();
            Parallel.For(0, 300, i => logs.AppendToFound("Запрос: " + i));
            logs.AppendToNOTFound("Запрос: нет");
            logs.AppendToManual("Запрос: вручную");

            // All 300 parallel appends must survive, none lost to a race.
            Assert.Equal(300, LogClass.FindLstStr.Count);
            string found = logs.WriteTotalFound();
            Assert.Equal(Path.Combine(LogClass.LogDir, Path.GetFileName(found)), found);
            Assert.Equal(300, File.ReadAllLines(found).Count(l => l.StartsWith("Запрос: ")));
            Assert.Contains("Запрос: нет", File.ReadAllText(logs.WriteTotalNotFound()));
            Assert.Contains("Запрос: вручную", File.ReadAllText(logs.WriteTotalManual()));
            Assert.Contains("Запрос: вручную", File.ReadAllText(logs.WriteTotalWorkLog()));
        }
    }
}
