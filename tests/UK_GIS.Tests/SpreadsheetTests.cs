/*
 * Writes small spreadsheets with Xls and checks how CheckXLS validates them, how CompareClass
 * finds a row by GUID, flat and period or loosely by address, and how flats and GUIDs are
 * normalised before comparing. Each row holds a GUID, an address, a flat, a period start and end,
 * and a famil value.
 */
using System;
using System.IO;
using Xunit;

namespace UK_GIS.Tests
{
    public class SpreadsheetTests
    {
        const string G1 = "5ad2b8e1-6b2c-4f3e-9a1d-0c1b2a3d4e5f", G2 = "7f3c9d20-1e4a-4b5c-8d6e-9f0a1b2c3d4e";
        static readonly DateTime Jan = new DateTime(2026, 1, 1), Jun = new DateTime(2026, 6, 30);

        [Fact]
        public void CheckXLSFile_counts_a_good_spreadsheet_with_dates_and_date_texts()
        {
            // The second row has its GUID uppercased in braces and its dates as dd.MM.yyyy text,
            // so both forms must pass.
            string f = Xls.Write(Xls.Row(G1, "ул. Ленина, д. 5", "кв. 12", Jan, Jun),
                                 Xls.Row("{" + G2.ToUpper() + "}", "ул. Мира, д. 7", "3", "01.03.2026", "31.08.2026"));
            RetVal rv = CheckXLS.CheckXLSFile(f);
            Assert.False(rv.HasError, rv.Message);
            // The first line of the message, up to '\r', holds the record count.
            Assert.Equal("Всего записей: 2", rv.Message.Split('\r')[0]);
            Assert.Equal("2", rv.Val);
            Assert.Equal(2, CheckXLS.GetCountExcelFile(f));
        }

        [Fact]
        public void CheckXLSFile_names_each_faulty_row_and_refuses_what_it_cannot_open()
        {
            // Every row but the first has one fault: a cut GUID, day 32, a start after the end, an
            // empty famil. Data row n is reported as row n+1, so the faults show as rows 3 to 6.
            string f = Xls.Write(Xls.Row(G1, "ул. Ленина, д. 5", "1", Jan, Jun),
                                 Xls.Row("5ad2b8e1-6b2c", "ул. Ленина, д. 5", "2", Jan, Jun),
                                 Xls.Row(G1, "ул. Ленина, д. 5", "3", "32.01.2026", Jun),
                                 Xls.Row(G1, "ул. Ленина, д. 5", "4", Jun, Jan),
                                 Xls.Row(G1, "ул. Ленина, д. 5", "5", Jan, Jun, famil: ""));
            RetVal rv = CheckXLS.CheckXLSFile(f);
            Assert.True(rv.HasError);
            string[] lines = rv.Message.Trim().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            Assert.Equal(new[] { "Строка 3", "Строка 4", "Строка 5", "Строка 6" }, Array.ConvertAll(lines, l => l.Split(':')[0]));

            // An empty workbook and a plain text file are both refused.
            Assert.True(CheckXLS.CheckXLSFile(Xls.Write()).HasError);
            string xls = Path.GetTempFileName();
            File.WriteAllText(xls, "не книга Excel");
            Assert.True(CheckXLS.CheckXLSFile(xls).HasError);
        }

        [Fact]
        public void FindRow_and_FindNonClearRow_tell_a_match_a_near_match_and_none()
        {
            string f = Xls.Write(Xls.Row(G1, "г. Москва, ул. Ленина, д. 5", "кв.12", Jan, Jun, famil: "Петров"),
                                 Xls.Row(G2, "г. Москва, ул. Мира, д. 7", "3", Jan, Jun, famil: "Сидоров"));
            DateTime mar = new DateTime(2026, 3, 1), dec = new DateTime(2026, 12, 31);

            // A query period that overlaps the row's period matches; one starting after the row
            // ends, or a different flat, gives null.
            Assert.Equal("Петров", CompareClass.FindRow(f, mar, dec, G1, "12").famil);
            Assert.Null(CompareClass.FindRow(f, new DateTime(2026, 7, 1), dec, G1, "12"));
            Assert.Null(CompareClass.FindRow(f, mar, dec, G1, "3"));

            // The loose search still finds the row by GUID and flat across a non-overlapping
            // period, and the next one by address when no row has the GUID; search_msg tells the
            // two ways apart.
            DolgInfoClass period = CompareClass.FindNonClearRow(f, new DateTime(2026, 7, 1), dec, G1, "г. Москва, ул. Ленина, д. 5, кв. 12", "12");
            Assert.Equal("Петров", period.famil);
            DolgInfoClass guid = CompareClass.FindNonClearRow(f, mar, dec, "00000000-0000-0000-0000-000000000000", "г. Москва, ул. Мира, д. 7, кв. 3", "3");
            Assert.Equal("Сидоров", guid.famil);
            Assert.NotEqual(period.search_msg, guid.search_msg);
            Assert.Null(CompareClass.FindNonClearRow(f, mar, dec, "00000000-0000-0000-0000-000000000000", "г. Москва, ул. Садовая, д. 1, кв. 3", "3"));
        }

        [Fact]
        public void Flat_and_GUID_are_compared_in_one_form()
        {
            Assert.Equal(new[] { "12", "12", "12" },
                new[] { DolgInfoClass.TransformKV("кв. 12"), DolgInfoClass.TransformKV("кв.12"), DolgInfoClass.TransformKV("12") });
            Assert.Equal(G1, DolgInfoClass.TransformGUID(" {" + G1.ToUpper() + "} "));
            // Keeps only the digits, dropping letters, dot and slash.
            Assert.Equal("125", CompareClass.GetDigit("д.12/5"));
        }
    }
}
