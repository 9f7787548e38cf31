using System;
using System.Diagnostics;
using System.Reflection;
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
            BusinessForm form = new BusinessForm();
            bool exitOnLoad = false;
            // Mono: Application.Exit() при загрузке формы (отказ лицензии) закрывает её без события FormClosed
            // и не завершает цикл сообщений. Завершаем работу так же, как .NET Framework
            form.FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.ApplicationExitCall && Type.GetType("Mono.Runtime") != null)
                {
                    typeof(Form).GetMethod("OnFormClosed", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(form, new object[] { new FormClosedEventArgs(CloseReason.ApplicationExitCall) });
                    exitOnLoad = true;
                }
            };
            form.Load += (s, e) =>
            {
                if (exitOnLoad) Environment.Exit(0);
            };
            Application.Run(form);
        }

        //Открывает файл программой по умолчанию. Mono 6.6-6.8 не передаёт документы в xdg-open
        //(Process.Start даёт "Access denied"), поэтому под Mono xdg-open вызывается явно
        public static void StartFile(ProcessStartInfo si)
        {
            if (Type.GetType("Mono.Runtime") != null && Environment.OSVersion.Platform == PlatformID.Unix)
            {
                si.Arguments = "\"" + si.FileName + "\"";
                si.FileName = "xdg-open";
            }
            Process.Start(si);
        }
    }
}
