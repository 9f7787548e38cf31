using System;
using System.Windows.Forms;

namespace UK_GIS
{
    static class Program
    {
        public static bool head = false;      //показывать окно браузера
        public static int limit = 0;          //ограничение количества запросов (0 - без ограничения)
        public static int thread = 0;         //количество дополнительных потоков отправки
        public static bool revoke = false;    //режим отзыва отправленных ответов
        public static bool auto = false;      //автоматический запуск обмена
        public static string settFile = null; //другой файл настроек

        /// <summary>
        /// Главная точка входа для приложения.
        /// UK_GIS.exe [head] [limit=N] [th=N] [revoke] [auto] [sett=FILE]
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                if (arg == "head")
                    head = true;
                else if (arg.StartsWith("limit="))
                    limit = int.Parse(arg.Substring("limit=".Length));
                else if (arg.StartsWith("th="))
                    thread = int.Parse(arg.Substring("th=".Length));
                else if (arg == "revoke")
                    revoke = true;
                else if (arg == "auto")
                    auto = true;
                else if (arg.StartsWith("sett="))
                    settFile = arg.Substring("sett=".Length);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new BusinessForm());
        }
    }
}
