using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace UK_GIS
{
    //Журнал работы и списки результатов. Пишут сразу несколько потоков
    public class LogClass
    {
        public static StringBuilder sb_log = new StringBuilder();
        public static List<string> FindLstStr = new List<string>();  //ответ "задолженность есть"
        public static List<string> NotFoundLst = new List<string>(); //ответ "задолженности нет"
        public static List<string> ManualLst = new List<string>();   //на ручную обработку

        private static readonly object lockLog = new object();

        public string strStart = ""; //время запуска, входит в имена файлов

        //каталог logs рядом с программой
        public static string LogDir
        {
            get { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "logs"); }
        }

        public LogClass()
        {
            Directory.CreateDirectory(LogDir);
        }

        public void AppendToWorkLog(string msg)
        {
            lock (lockLog)
            {
                sb_log.AppendLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + msg);
            }
        }

        public void AppendToFound(string msg)
        {
            AppendToList(FindLstStr, "Задолженность найдена. ", msg);
        }

        public void AppendToNOTFound(string msg)
        {
            AppendToList(NotFoundLst, "Задолженность не найдена. ", msg);
        }

        public void AppendToManual(string msg)
        {
            AppendToList(ManualLst, "На ручную обработку. ", msg);
        }

        private void AppendToList(List<string> lst, string prefix, string msg)
        {
            lock (lockLog)
            {
                lst.Add(msg);
            }
            AppendToWorkLog(prefix + msg);
        }

        public string WriteTotalWorkLog()
        {
            lock (lockLog)
            {
                return WriteFile("log", sb_log.ToString());
            }
        }

        public string WriteTotalFound()
        {
            return WriteList("found", FindLstStr);
        }

        public string WriteTotalNotFound()
        {
            return WriteList("notfound", NotFoundLst);
        }

        public string WriteTotalManual()
        {
            return WriteList("manual", ManualLst);
        }

        private string WriteList(string name, List<string> lst)
        {
            lock (lockLog)
            {
                return WriteFile(name, string.Join("\r\n", lst) + "\r\n");
            }
        }

        //записывает текст в logs/<name>_<время запуска>.txt и возвращает путь к файлу
        private string WriteFile(string name, string text)
        {
            Directory.CreateDirectory(LogDir);
            string fn = Path.Combine(LogDir, name + "_" + strStart + ".txt");
            File.WriteAllText(fn, text, Encoding.UTF8);
            return fn;
        }
    }
}
