using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UK_GIS
{
    //Поиск должника по запросу в файле задолженности
    public static class CompareClass
    {
        private static readonly object lockRead = new object();
        private static string cachedFile;
        private static DateTime cachedTime;
        private static List<DolgInfoClass> cachedRows;

        //Строки файла задолженности; файл читается заново, только если он другой или изменился
        static List<DolgInfoClass> Rows(string file)
        {
            lock (lockRead)
            {
                DateTime time = File.GetLastWriteTimeUtc(file);
                if (file != cachedFile || time != cachedTime)
                {
                    cachedRows = CheckXLS.ReadRows(file, null);
                    cachedFile = file;
                    cachedTime = time;
                }
                return cachedRows;
            }
        }

        //Строка с тем же домом и квартирой, чей период задолженности пересекается с dt1..dt2, иначе null
        public static DolgInfoClass FindRow(string file, DateTime dt1, DateTime dt2, string guid_tr, string kv_tr)
        {
            return Rows(file).FirstOrDefault(r => r.addrGUID_tr == guid_tr && r.addrKV_tr == kv_tr &&
                r.dt1 <= dt2 && r.dt2 >= dt1);
        }

        //Строка, почти совпадающая с запросом (search_msg - чем отличается), иначе null
        public static DolgInfoClass FindNonClearRow(string file, DateTime dt1, DateTime dt2, string guid_tr, string addr, string kv_tr)
        {
            foreach (DolgInfoClass r in Rows(file))
            {
                if (r.addrKV_tr != kv_tr)
                    continue;
                //строки общие для всех потоков: сообщение пишется в копию
                if (r.addrGUID_tr == guid_tr)
                {
                    DolgInfoClass c = r.Clone();
                    c.search_msg = "Не совпадает период задолженности";
                    return c;
                }
                if (r.addr != "" && (addr ?? "").ToLower().Contains(r.addr.ToLower()))
                {
                    DolgInfoClass c = r.Clone();
                    c.search_msg = "Совпадает адрес, но другой GUID дома";
                    return c;
                }
            }
            return null;
        }

        //Только цифры строки
        public static string GetDigit(string s)
        {
            return new string((s ?? "").Where(char.IsDigit).ToArray());
        }
    }
}
