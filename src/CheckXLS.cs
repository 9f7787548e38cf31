using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using OfficeOpenXml;

namespace UK_GIS
{
    //Проверка файла задолженности (первый лист, заголовки в 1-й строке, должники со 2-й)
    public static class CheckXLS
    {
        public static RetVal CheckXLSFile(string path)
        {
            RetVal rv = new RetVal();
            StringBuilder errors = new StringBuilder();
            List<DolgInfoClass> rows;
            try
            {
                rows = ReadRows(path, errors);
            }
            catch (Exception ex)
            {
                rv.SetError("Не удалось открыть файл " + path + ": " + ex.Message);
                return rv;
            }

            if (rows.Count == 0 && errors.Length == 0)
            {
                errors.AppendLine("В файле нет ни одной строки с данными");
            }

            if (errors.Length > 0)
            {
                rv.SetError(errors.ToString());
                return rv;
            }

            rv.Message = "Всего записей: " + rows.Count;
            rv.Val = rows.Count.ToString();
            return rv;
        }

        //Количество строк с данными (без строки заголовков)
        public static int GetCountExcelFile(string path)
        {
            using (var excelPackage = new ExcelPackage(new FileInfo(path)))
            {
                var ws = excelPackage.Workbook.Worksheets.First();
                return ws.Dimension == null ? 0 : ws.Dimension.End.Row - 1;
            }
        }

        //Читает строки должников. Ошибки строк пишутся в errors (если задан), такие строки пропускаются
        public static List<DolgInfoClass> ReadRows(string path, StringBuilder errors)
        {
            List<DolgInfoClass> rows = new List<DolgInfoClass>();
            using (var excelPackage = new ExcelPackage(new FileInfo(path)))
            {
                var ws = excelPackage.Workbook.Worksheets.First();
                int rowCount = ws.Dimension == null ? 0 : ws.Dimension.End.Row;
                for (int i = 2; i <= rowCount; i++)
                {
                    DolgInfoClass dc = new DolgInfoClass();
                    dc.addrGUID = ws.Cells[i, 1].Text.Trim();
                    dc.addr = ws.Cells[i, 2].Text.Trim();
                    dc.addrKV = ws.Cells[i, 3].Text.Trim();
                    dc.famil = ws.Cells[i, 6].Text.Trim();
                    dc.imja = ws.Cells[i, 7].Text.Trim();
                    dc.otch = ws.Cells[i, 8].Text.Trim();
                    dc.SNILS = ws.Cells[i, 9].Text.Trim();
                    dc.dopInfo = ws.Cells[i, 10].Text.Trim();
                    dc.fName1 = ws.Cells[i, 11].Text.Trim();
                    dc.fName2 = ws.Cells[i, 12].Text.Trim();
                    dc.fName3 = ws.Cells[i, 13].Text.Trim();
                    dc.addrGUID_tr = DolgInfoClass.TransformGUID(dc.addrGUID);
                    dc.addrKV_tr = DolgInfoClass.TransformKV(dc.addrKV);

                    //пустые строки пропускаем
                    if (Enumerable.Range(1, 13).All(c => string.IsNullOrWhiteSpace(ws.Cells[i, c].Text)))
                        continue;

                    List<string> err = new List<string>();
                    string[] guidParts = dc.addrGUID_tr.Split('-');
                    if (guidParts.Length != 5 || guidParts.Any(p => p.Length == 0))
                        err.Add("не указан GUID дома по ФИАС (" + dc.addrGUID + ")");
                    bool ok1 = ReadDate(ws.Cells[i, 4], out dc.dt1);
                    bool ok2 = ReadDate(ws.Cells[i, 5], out dc.dt2);
                    if (!ok1)
                        err.Add("неверная дата начала периода (" + ws.Cells[i, 4].Text + ")");
                    if (!ok2)
                        err.Add("неверная дата окончания периода (" + ws.Cells[i, 5].Text + ")");
                    if (ok1 && ok2 && dc.dt2 < dc.dt1)
                        err.Add("окончание периода раньше его начала");
                    if (dc.famil == "" || dc.imja == "")
                        err.Add("не указаны фамилия или имя");

                    if (err.Count > 0)
                    {
                        if (errors != null)
                            errors.AppendLine("Строка " + i + ": " + string.Join("; ", err));
                        continue;
                    }
                    rows.Add(dc);
                }
            }
            return rows;
        }

        //Дата ячейки: дата Excel или текст дд.ММ.гггг
        static bool ReadDate(ExcelRange cell, out DateTime dt)
        {
            object v = cell.Value;
            if (v is DateTime)
            {
                dt = (DateTime)v;
                return true;
            }
            if (v is double)
            {
                dt = DateTime.FromOADate((double)v);
                return true;
            }
            return DateTime.TryParseExact(cell.Text.Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
        }
    }
}
