using System;

namespace UK_GIS
{
    //Сведения о должнике (строка файла задолженности) или о запросе из ГИС ЖКХ
    public class DolgInfoClass
    {
        public DateTime dt1;              //начало периода задолженности
        public DateTime dt2;              //окончание периода задолженности
        public string addr = "";          //адрес дома
        public string addrKV = "";        //квартира
        public string addrKV_tr = "";     //квартира в едином виде (TransformKV)
        public string addrGUID = "";      //GUID дома по ФИАС
        public string addrGUID_tr = "";   //GUID в едином виде (TransformGUID)
        public string famil = "";         //фамилия
        public string imja = "";          //имя
        public string otch = "";          //отчество
        public string SNILS = "";
        public string dopInfo = "";       //дополнительная информация
        public string fName1 = "";        //документы, лежащие рядом с файлом задолженности
        public string fName2 = "";
        public string fName3 = "";
        public string search_msg = "";    //чем отличается неточное совпадение

        public DolgInfoClass Clone()
        {
            return (DolgInfoClass)MemberwiseClone();
        }

        //Описание должника и периода одной строкой
        public string GetOpis()
        {
            return (famil + " " + imja + " " + otch).Trim() + ", " + addr + ", кв. " + addrKV_tr +
                " [" + addrGUID + "], период " + dt1.ToString("dd.MM.yyyy") + "-" + dt2.ToString("dd.MM.yyyy");
        }

        //GUID в едином виде: без пробелов и фигурных скобок, в нижнем регистре
        public static string TransformGUID(string guid)
        {
            return (guid ?? "").Trim().Trim('{', '}').Trim().ToLower();
        }

        //Номер квартиры в едином виде: "кв. 12", "кв.12" и "12" дают "12"
        public static string TransformKV(string kv)
        {
            string s = (kv ?? "").ToLower().Replace(" ", "");
            if (s.StartsWith("квартира"))
                s = s.Substring("квартира".Length);
            else if (s.StartsWith("кв"))
                s = s.Substring(2);
            return s.TrimStart('.');
        }
    }
}
