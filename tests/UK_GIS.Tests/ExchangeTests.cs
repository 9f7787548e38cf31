/*
 * Runs the whole exchange against a separate server process that Stand starts with chosen users
 * and requests, then reads back the request states that process wrote to its data file. Each test
 * builds a one-row debtor spreadsheet and drives BusinessForm through Exchange. It then checks the
 * form's state, the server's requests and the static LogClass lists. Static switches such as
 * Program.revoke and Program.thread are set only around a run and restored in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace UK_GIS.Tests
{
    /// <summary>
    /// Puts the class in the xUnit collection "portal", so it doesn't run in parallel with other
    /// classes of that collection; every Stand probes the same local port.
    /// </summary>
    [Collection("portal")]
    public class ExchangeTests
    {
        static string Spreadsheet()
        {
            // The single row covers flat 12 of House1 and names a document file, which the next
            // line creates beside the spreadsheet in the temp directory.
            string xls = Xls.Write(Xls.Row(Stand.House1, Stand.Addr1, "кв. 12", new DateTime(2025, 1, 1), new DateTime(2026, 3, 31),
                "Петров", "Пётр", "Петрович", "112-233-445 95", "долг за ЖКУ", "расчёт.txt"));
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(xls), "расчёт.txt"), "акт сверки");
            return xls;
        }

        [Fact]
        public void A_wrong_password_ends_the_exchange_with_its_error()
        {
            // The server knows only uk_user, so logging in as nobody must end in the Error state.
            using (new Stand(new[] { Stand.User("uk_user") }, new[] { Stand.Request("101", "12") }))
            {
                BusinessForm form = Exchange.Run("nobody", Spreadsheet());
                Assert.Equal(BusinessForm.State.Error, form.state);
                Assert.Contains("Некорректный логин/пароль", form.downloadError);
            }
        }

        [Fact]
        public void Normal_mode_answers_found_not_found_and_saved_requests()
        {
            // Request 101 matches the spreadsheet row, 102 has a flat missing from it, and 103 is
            // already saved; all three must end as sent.
            using (var stand = new Stand(new[] { Stand.User("uk_user") },
                new[] { Stand.Request("101", "12"), Stand.Request("102", "14"), Stand.Request("103", "20", state: "saved") }))
            {
                BusinessForm form = Exchange.Run("uk_user", Spreadsheet());
                Assert.Equal(BusinessForm.State.Finish, form.state);

                var found = (System.Collections.Generic.Dictionary<string, object>)stand.Req("101")["answer"];
                Assert.Equal("sent", stand.Req("101")["state"]);
                Assert.Equal(new object[] { true, "Петров", "Пётр", "Петрович", "112-233-445 95", "долг за ЖКУ", "расчёт.txt" },
                    new[] { found["debt"], found["lastName"], found["firstName"], found["middleName"], found["snils"], found["description"], ((object[])found["files"]).Single() });
                Assert.Equal("sent", stand.Req("102")["state"]);
                Assert.Equal(false, ((System.Collections.Generic.Dictionary<string, object>)stand.Req("102")["answer"])["debt"]);
                Assert.Equal("sent", stand.Req("103")["state"]);
                // Stand.Request builds each number from the prefix plus the id, so these strings
                // belong to requests 101 and 102.
                Assert.Contains(LogClass.FindLstStr, l => l.Contains("2026-0101"));
                Assert.Contains(LogClass.NotFoundLst, l => l.Contains("2026-0102"));
            }
        }

        [Fact]
        public void Revoke_mode_withdraws_a_sent_answer()
        {
            using (var stand = new Stand(new[] { Stand.User("uk_user") }, new[] { Stand.Request("104", "16", state: "sent") }))
            {
                Program.revoke = true;
                try
                {
                    Assert.Equal(BusinessForm.State.Finish, Exchange.Run("uk_user", Spreadsheet()).state);
                }
                finally
                {
                    Program.revoke = false;
                }
                // The prior answer that Stand.Request attached to the sent request is withdrawn,
                // putting the request back to new.
                Assert.Equal("new", stand.Req("104")["state"]);
            }
        }

        [Fact]
        public void DownLoadFile_brings_the_export_into_logs_and_FindPositivePredvar_finds_the_debtor()
        {
            using (new Stand(new[] { Stand.User("uk_user") }, new[] { Stand.Request("101", "12"), Stand.Request("102", "14") }))
            {
                // Form is used instead of Run so the download and the search can be called one at
                // a time; op is closed in finally even if the download throws.
                BusinessForm form = Exchange.Form("uk_user", Spreadsheet());
                var op = new SeleniumOperation(form);
                RetVal rv;
                try
                {
                    rv = op.DownLoadFile(Exchange.Sett(form));
                }
                finally
                {
                    op.Close();
                }
                Assert.False(rv.HasError, rv.Message);
                // FindPositivePredvar is private and is reached by reflection after the download;
                // only 101 must be listed as found.
                Exchange.Call(form, "FindPositivePredvar");
                Assert.Equal(new[] { "2026-0101" }, form.Predvar_FindLstNumbers.Keys.ToArray());
                Assert.Contains(LogClass.NotFoundLst, l => l.Contains("2026-0102"));
            }
        }

        [Fact]
        public void Positive_only_mode_answers_just_the_found_requests_from_the_export()
        {
            using (var stand = new Stand(new[] { Stand.User("uk_user") }, new[] { Stand.Request("101", "12"), Stand.Request("102", "14") }))
            {
                BusinessForm form = Exchange.Run("uk_user", Spreadsheet(), onlyPositive: true);
                Assert.Equal(BusinessForm.State.Finish, form.state);
                Assert.Equal("sent", stand.Req("101")["state"]);
                Assert.Equal(true, ((System.Collections.Generic.Dictionary<string, object>)stand.Req("101")["answer"])["debt"]);
                // In positive-only mode the unmatched request 102 stays unanswered but is still
                // logged as not found.
                Assert.Equal("new", stand.Req("102")["state"]);
                Assert.Contains(LogClass.NotFoundLst, l => l.Contains("2026-0102"));
            }
        }

        [Fact]
        public void Extra_sending_threads_answer_every_request()
        {
            // Six requests, ids 111 to 116 with flats 11 to 16; only flat 12 is in the
            // spreadsheet.
            var requests = new[] { "11", "12", "13", "14", "15", "16" }.Select(f => Stand.Request("1" + f, f)).ToArray();
            using (var stand = new Stand(new[] { Stand.User("uk_user") }, requests))
            {
                Program.thread = 2;
                try
                {
                    Assert.Equal(BusinessForm.State.Finish, Exchange.Run("uk_user", Spreadsheet()).state);
                }
                finally
                {
                    Program.thread = 0;
                }
                Assert.All(requests, r => Assert.Equal("sent", stand.Req((string)r["id"])["state"]));
                // Takes the one character after the first '[' in each request line of the work
                // log. More than one distinct value shows that more than one thread sent answers.
                var threads = LogClass.sb_log.ToString().Split('\n').Where(l => l.Contains("] Запрос №"))
                    .Select(l => l.Substring(l.IndexOf('[') + 1, 1)).Distinct();
                Assert.True(threads.Count() > 1, string.Join(",", threads));
            }
        }
    }
}
