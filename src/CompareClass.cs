using System;
using System.Collections.Generic;
using System.Linq;

namespace UK_GIS
{
    //Поиск должника по запросу в файле задолженности
    public static class CompareClass
    {
        private static readonly object lockRead = new object();

        static List<DolgInfoClass> Rows(string file)
        {
            lock (lockRead)
            {
                return CheckXLS.ReadRows(file, null);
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
                if (r.addrGUID_tr == guid_tr)
                {
                    r.search_msg = "Не совпадает период задолженности";
                    return r;
                }
                if (r.addr != "" && (addr ?? "").ToLower().Contains(r.addr.ToLower()))
                {
                    r.search_msg = "Совпадает адрес, но другой GUID дома";
                    return r;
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
