/*
 * Main window of a desktop tool that answers requests through browser automation. On load it
 * restores saved settings, checks the license against up to three servers, checks for updates and
 * validates the chosen debtor spreadsheet. On start, a background worker optionally compares a
 * downloaded request list with that spreadsheet, then loops loading requests and sending answers;
 * extra threads share SeleniumOperation.dict_links and claim entries atomically. The worker only
 * writes the shared state field, and a one-second UI timer reads it to refresh labels and show
 * final messages. Closing the form sends statistics, shuts down browsers and threads, and releases
 * the single-instance mutex.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace UK_GIS
{
    public class BusinessForm : Form
    {
        /// <summary>
        /// Gives every request made through makeWebRequest a timeout on the underlying WebRequest.
        /// </summary>
        private class MyWebClient : WebClient //расширение класса WebClient
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest w = base.GetWebRequest(uri);
                // Timeout is in milliseconds, so 10000 is 10 seconds for each synchronous
                // DownloadString call.
                w.Timeout = 10000;
                return w;
            }
        }

        /// <summary>
        /// Serialized by fastJSON in SendStat and appended raw to the query string; every field is
        /// a string, so counts are converted with ToString before sending.
        /// </summary>
        public class StatItem
        {
            public string OGRN;
            public string XLSRec;
            public string GISRecTotal;
            public string RecFind;
            public string RecNotFound;
            public string RecPartial;
        }

        /// <summary>
        /// Null until BusinessForm_Load fills it; SendStat checks for null because the form can
        /// close before settings are loaded.
        /// </summary>
        Settings sett = null;
        /// <summary>
        /// Created fresh for each run in Bw_StartWork; the timer reads its lastAction and
        /// SendCntTotal, and it is closed on Finish and again in FormClosed.
        /// </summary>
        SeleniumOperation op = null;
        private static System.Threading.Mutex InstanceCheckMutex;
        /// <summary>
        /// The named mutex is requested as initially owned; ret is true only when this process
        /// created it, so a second copy gets false. The mutex is kept in a static field so it stays
        /// alive until FormClosed releases it.
        /// </summary>
        static bool InstanceCheck()
        {
            bool ret;
            InstanceCheckMutex = new System.Threading.Mutex(true, "UK_GIS", out ret);
            return ret;
        }

        /// <summary>
        /// Per-form logger; the found, not-found and manual lists it counts are static on LogClass
        /// and shared by all threads.
        /// </summary>
        public LogClass logs = new LogClass();

        /// <summary>
        /// Base address for every handler.ashx call; Load may replace it with sett.server, and
        /// CheckLicense may switch it to the second or third server.
        /// </summary>
        string serverName = "http://updates.example/service";
        string serverName2 = "http://203.0.113.10/service";
        string serverName3 = "http://203.0.113.11/service";

        /// <summary>
        /// Holds the success message from CheckXLSFile; SendStat sends only its first line, the
        /// text before the first '\r'.
        /// </summary>
        string totalXLSRec = "";
        /// <summary>
        /// Set by the worker just before it sets State.Error; the timer then shows it in a message
        /// box.
        /// </summary>
        public string downloadError = "";

        /// <summary>
        /// Kept so btnError can write the validation errors to a file later; cleared on every
        /// SetXLS call.
        /// </summary>
        RetVal checkError = null;

        /// <summary>
        /// Held as fields rather than locals so FormClosed can close the extra browsers and abort
        /// the threads even while a run is still going.
        /// </summary>
        List<SeleniumOperation> sel_lst = new List<SeleniumOperation>();
        List<Thread> th_lst = new List<Thread>();

        /// <summary>
        /// Written by the worker thread and read by the timer on the UI thread. The timer moves
        /// Finish and Error on to TotalFinish, so their one-off actions run only once.
        /// </summary>
        public enum State
        {
            Begin = 0,
            Download = 1,
            Compare = 2,
            SendAnsw = 3,
            Finish = 4,
            TotalFinish = 5,
            Error = 6
        }

        /// <summary>
        /// The timer calls SetThreadExecutionState on each tick while answers are sent. Without
        /// ES_CONTINUOUS each call only resets the idle timers once, which is why it is repeated.
        /// </summary>
        private static class Win32
        {
            [System.Flags]
            public enum EXECUTION_STATE : uint

            {

                ES_AWAYMODE_REQUIRED = 0x00000040,

                ES_CONTINUOUS = 0x80000000,

                ES_DISPLAY_REQUIRED = 0x00000002,

                ES_SYSTEM_REQUIRED = 0x00000001

            }

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

        }

        /// <summary>
        /// Written by FindPositivePredvar on the worker thread and shown by the timer in the
        /// Compare state.
        /// </summary>
        string compareProgress = "";
        /// <summary>
        /// Static counter of compared rows that have a request number; reset at the start of each
        /// run and again in FindPositivePredvar.
        /// </summary>
        public static int cntProcessed = 0;
        public State state = State.Begin;

        /// <summary>
        /// Colons in the start time are replaced, e.g. "12:30:05" becomes "12_30_05". The
        /// certificate callback is installed before any network call made in Load.
        /// </summary>
        public BusinessForm()
        {
            logs.strStart = DateTime.Now.ToString().Replace(":", "_");
            InitializeComponent();
            InitiateSSLTrust();
        }

        private void BusinessForm_Load(object sender, EventArgs e)
        {
            // The shared log buffer is reset before the first log line is written.
            LogClass.sb_log = new StringBuilder();
            logs.AppendToWorkLog("Инициализация...");

            string v = System.Windows.Forms.Application.ProductVersion;
            string[] v2 = v.Split('.');
            v = v2[0] + "." + v2[1];
            lbVers.Text = "Версия: " + v;
            if (v2[2] != "0") lbVers.Text += "." + v2[2];

            logs.AppendToWorkLog(lbVers.Text);
            // On a second copy the method returns before loading settings, so no server call is
            // made; Application.Exit only ends the message loop.
            if (!InstanceCheck())
            {
                MessageBox.Show("Одновременно можно запустить не более 1 копии программы");
                Application.Exit();
                return;
            }

            // Settings are copied into the controls here; SaveSett copies them back before each
            // run or file selection.
            sett = Settings.Load();
            logs.AppendToWorkLog("Получаем настройки: " + Settings.fName);
            tbLogin.Text = sett.login;
            tbPassword.Text = sett.passw;
            tbOGRN.Text = sett.OGRN;
            chbUseLastFile.Checked = sett.UseLastFile;
            tbProxy.Text = sett.proxy;
            chbPositiveOnly.Checked = sett.OnlyPositive;
            logs.AppendToWorkLog("ОГРН:" + sett.OGRN);
            // A non-empty sett.server overrides all three addresses, so the fallback in
            // CheckLicense then probes the same server three times.
            if (!string.IsNullOrEmpty(sett.server))
                serverName = serverName2 = serverName3 = sett.server;

            // The order matters: CheckLicense chooses serverName before CheckUpdates uses it, and
            // SetXLS reads lbLicense.Text, which CheckLicense fills.
            CheckLicense();

            CheckUpdates();

            SetXLS();

            // The title lists the active Program options so a running copy shows how it was
            // launched.
            if (Program.head)
            {
                Text += ", head";
            }

            if (Program.limit != 0)
            {
                Text += ", limit=" + Program.limit.ToString();
            }

            if (Program.thread > 0)
            {
                Text += ", th=" + Program.thread.ToString();
            }

            if (Program.revoke)
            {
                Text += ", revoke";
            }

            if(Program.auto)
            {
                Text += ", auto";
            }

            if(Program.settFile != null)
            {
                Text += ", sett=" + Program.settFile;
            }

            // In auto mode the run starts as if the button had been clicked, with a null sender
            // and null arguments.
            if(Program.auto)
            {
                btnStartGIS_Click(null, null);
            }
        }

        /// <summary>
        /// The callback is process-wide, so it covers every ServicePointManager connection made
        /// afterwards, including WebClient calls; any exception while installing it is ignored.
        /// </summary>
        public static void InitiateSSLTrust()
        {
            try
            {
                //Accept only certificates that pass validation
                ServicePointManager.ServerCertificateValidationCallback =
                    new System.Net.Security.RemoteCertificateValidationCallback(
                        delegate (object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
                        { return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; }
                    );
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Performs a GET and returns the body as UTF-8 text, or an empty string when the call
        /// fails. Failures are only logged, so callers must handle "".
        /// </summary>
        private string makeWebRequest(string strURL)
        {
            string strResponse = string.Empty;
            using (MyWebClient client = new MyWebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.UseDefaultCredentials = true;

                // Uses the system default proxy with the current user's credentials when one is
                // configured.
                IWebProxy wp = System.Net.WebRequest.DefaultWebProxy;
                if (wp != null)
                {
                    wp.Credentials = CredentialCache.DefaultCredentials;
                    client.Proxy = wp;
                }


                if (!client.IsBusy)
                {
                    try
                    {
                        strResponse = client.DownloadString(new Uri(strURL));
                    }
                    catch (WebException ex)
                    {
                        logs.AppendToWorkLog("WebException^" + ex.Message);
                    }
                    catch (Exception e)
                    {
                        logs.AppendToWorkLog("Exception^" + e.Message);
                    }
                }
                else
                {
                    logs.AppendToWorkLog("Busy please try again");
                }
            }
            return strResponse;
        }


        /// <summary>
        /// The JSON object is appended unencoded after "act=getVersion&amp;". Only the first two
        /// version parts are compared: label "2.5.3" against server "2.6" differs in the second
        /// part and triggers getUpdate, while "2.5.3" against "2.5.7" does not. Any exception,
        /// including a missing key or a failed parse, ends in the catch with a message box, and the
        /// program keeps running.
        /// </summary>
        void CheckUpdates()
        {
            try
            {
                string sPost = "{\"OGRN\":\"" + sett.OGRN + "\"}";
                var strURL = serverName + "/handler.ashx?" + "act=getVersion&" + sPost;
                var res = makeWebRequest(strURL);
                var ResultDict = (Dictionary<string, object>)fastJSON.JSON.Parse(res);
                var HasError = bool.Parse(ResultDict["HasError"].ToString());
                var ver = ResultDict["Message"].ToString();
                logs.AppendToWorkLog("Версия на сервере:" + ver);
                if (HasError)
                {
                    MessageBox.Show("Ошибка связи с сервером обновлений " + ver);
                    return;
                }
                // lbVers.Text is "Версия: x.y[.z]", so the part after the first space is the
                // dotted version.
                var arv = lbVers.Text.Split(' ')[1].Split('.');
                var arserv = ver.Split('.');
                if (arv[0] != arserv[0] || arv[1] != arserv[1])
                {
                    strURL = serverName + "/handler.ashx?" + "act=getUpdate&" + sPost;
                    res = makeWebRequest(strURL);
                    ResultDict = (Dictionary<string, object>)fastJSON.JSON.Parse(res);
                    HasError = bool.Parse(ResultDict["HasError"].ToString());
                    if (HasError)
                    {
                        logs.AppendToWorkLog("Ваша версия программы устарела, скачайте с сайта актуальную версию: " + ver);
                        MessageBox.Show("Ваша версия программы устарела, скачайте с сайта updates.example актуальную версию: " + ver);
                        // A getUpdate error means no automatic update is offered, so the program
                        // exits.
                        Application.Exit();
                    }
                    else
                    {
                        logs.AppendToWorkLog("Автообновление до версии:" + ver);
                        Byte[] upd = Convert.FromBase64String(ResultDict["Result"].ToString());
                        string apppath = Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), "update", "update.zip");
                        if (File.Exists(apppath))
                        {
                            File.Delete(apppath);
                        }
                        File.WriteAllBytes(apppath, upd);
                        var si = new ProcessStartInfo();
                        string updaterPath = Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), "_updater.exe");
                        si.FileName = updaterPath;
                        // The archive path is quoted so a path containing spaces reaches the
                        // updater as one argument.
                        si.Arguments = "\"" + apppath + "\"";
                        Process.Start(si);
                        Application.Exit();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка связи с сервером обновлений " + ex.Message);
            }
        }

        /// <summary>
        /// Probes the three servers in order, and the first reply containing the literal text
        /// `HasError":true` becomes serverName. If none does, or a request throws, the program
        /// exits. Then, if an OGRN is set, it fetches the license text, shows it and warns when the
        /// parsed end date has passed. It is called from Load and again at each start click, so a
        /// run can end the program here.
        /// </summary>
        void CheckLicense()
        {
            string res = "";
            try
            {
                var strURL = serverName + "/handler.ashx";
                res = makeWebRequest(strURL);
                if (!res.Contains("HasError\":true"))
                {
                    strURL = serverName2 + "/handler.ashx";
                    res = makeWebRequest(strURL);
                    if (!res.Contains("HasError\":true"))
                    {
                        strURL = serverName3 + "/handler.ashx";
                        res = makeWebRequest(strURL);
                        if (!res.Contains("HasError\":true"))
                        {
                            logs.AppendToWorkLog("Ошибка связи с серверами лицензий ");
                            MessageBox.Show("Ошибка связи с серверами лицензий ");
                            Application.Exit();
                            return;
                        }
                        else
                        {
                            serverName = serverName3;
                        }
                    }
                    else
                    {
                        serverName = serverName2;
                    }
                }
            }
            catch (Exception ex)
            {
                logs.AppendToWorkLog("Ошибка связи с сервером лицензий " + ex.ToString() + " msg=" + res);
                MessageBox.Show("Ошибка связи с сервером лицензий " + ex.Message + " msg=" + res);
                Application.Exit();
                return;
            }
            try
            {
                if (!string.IsNullOrEmpty(sett.OGRN))
                {
                    string sPost = "{\"OGRN\":\"" + sett.OGRN + "\"}";
                    var strURL = serverName + "/handler.ashx?" + "act=getLoginToken&" + sPost;
                    res = makeWebRequest(strURL);
                    // An empty reply is rejected before parsing, because makeWebRequest returns ""
                    // on any network failure.
                    if(string.IsNullOrEmpty(res))
                    {
                        string msg1 = "Сервер лицензий " + serverName + " вернул пустую строку";
                        logs.AppendToWorkLog(msg1);
                        MessageBox.Show(msg1);
                        Application.Exit();
                        return;
                    }
                    var ResultDict = (Dictionary<string, object>)fastJSON.JSON.Parse(res);
                    var HasError = bool.Parse(ResultDict["HasError"].ToString());
                    string lic = ResultDict["Message"].ToString();
                    if (HasError)
                    {
                        logs.AppendToWorkLog("Ограничения лицензии: " + lic);
                        MessageBox.Show("Ограничения лицензии: " + lic);
                        Application.Exit();
                        return;
                    }
                    lbLicense.Text = lic;
                    logs.AppendToWorkLog("Лицензия: " + lic);
                    //Лицензия: РСО 145; на 2016г до 01.01.2017
                    string lic1 = lic.Substring(lic.IndexOf(" до") + 3).Trim();
                    if (lic.IndexOf(") до") > 0)
                    {
                        lic1 = lic.Substring(lic.IndexOf(") до") + 4).Trim();
                    }
                    
                    // DateTime.Parse uses the current culture; if the text does not parse, it
                    // throws into the catch below, which shows the error and exits.
                    var dt = DateTime.Parse(lic1);
                    // A past end date only shows a warning; the program continues.
                    if (DateTime.Now > dt)
                    {
                        MessageBox.Show("Лицензия на программу действовала до " + lic1 + "\r\nДля продолжения работы необходимо продлить лицензию, в противном случае функциональность программы будет ограничена.\r\nПрограмма в ближайшее время перестанет работать\r\nБлагодарим за использование нашего продукта!", "Проверка срока действия лицензии");
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = ex.ToString() + "; str=" + res;
                logs.AppendToWorkLog(msg);
                MessageBox.Show(msg);
                Application.Exit();
            }
        }

        /// <summary>
        /// Runs from FormClosed. sett is null if the form closes before Load finishes, so nothing
        /// is sent then. Any exception shows a message and calls Exit.
        /// </summary>
        void SendStat()
        {
            try
            {
                if (sett == null) return;
                if (!string.IsNullOrEmpty(sett.OGRN))
                {
                    StatItem si = new StatItem();
                    si.OGRN = sett.OGRN;
                    // Example: message "Записей: 120\r\n..." and label "Версия: 2.5" give
                    // "Записей: 120 Версия: 2.5".
                    si.XLSRec = totalXLSRec.Split('\r')[0] + " " + lbVers.Text;
                    si.GISRecTotal = cntProcessed.ToString();
                    si.RecFind = LogClass.FindLstStr.Count.ToString();
                    si.RecNotFound = LogClass.NotFoundLst.Count.ToString();
                    si.RecPartial = LogClass.ManualLst.Count.ToString();
                    string sPost = fastJSON.JSON.ToJSON(si);
                    var strURL = serverName + "/handler.ashx?" + "act=setStatistics&" + sPost;
                    makeWebRequest(strURL);
                    logs.AppendToWorkLog("Статистика подсчитана");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка связи с сервером лицензий " + ex.Message);
                Application.Exit();
            }
        }


        /// <summary>
        /// Re-validates sett.XLSFileName each time it is called. On errors it disables panel2,
        /// which holds the start button, so no run can begin, and it shows btnError. On success it
        /// re-enables panel2 and warns about file size for the license tier. With no file name set,
        /// it only clears the previous results.
        /// </summary>
        void SetXLS()
        {
            checkError = null;
            totalXLSRec = "";
            if (!string.IsNullOrEmpty(sett.XLSFileName))
            {
                tbXLSFile.Text = sett.XLSFileName;
                lbXLSCheck.Visible = true;
                var res = CheckXLS.CheckXLSFile(sett.XLSFileName);
                if (res.HasError)
                {
                    panel2.Enabled = false;
                    btnError.Visible = true;
                    checkError = res;
                    lbXLSCheck.Text = "В файле содержатся ошибки, продолжение невозможно:\r\n " + res.Message;
                }
                else
                {
                    btnError.Visible = false;
                    panel2.Enabled = true;
                    lbXLSCheck.Text = res.Message;
                    totalXLSRec = res.Message;
                    // Size warnings are skipped for licenses containing "РСО". With "1000" in the
                    // text and Val 1200, the first warning shows unless the OGRN box holds the one
                    // exempt value. With Val 800, it falls to the "50" check instead.
                    if (!lbLicense.Text.Contains("РСО"))
                    {
                        if (lbLicense.Text.Contains("1000") && int.Parse(res.Val) > 1000)
                        {
                            if (tbOGRN.Text.Trim() != "1000000000000")
                            {
                                MessageBox.Show("В вашем файле должников свыше 1000 записей, рекомендуем использовать версию \"для РСО\"", "Предупрежение");
                            }
                        }
                        else
                            if (lbLicense.Text.Contains("50") && int.Parse(res.Val) > 50)
                        {
                            MessageBox.Show("В вашем файле должников свыше 50 записей, рекомендуем использовать версию (лицензию) для УК (до 1000 записей)", "Предупрежение");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// SaveSett runs first so unsaved edits in the text boxes are not lost when sett.Save
        /// writes the new file name. FilterIndex is 1-based, so 2 preselects the xlsx filter.
        /// </summary>
        private void btnSelXLS_Click(object sender, EventArgs e)
        {
            SaveSett();
            using (OpenFileDialog openFileDialog1 = new OpenFileDialog())
            {
                openFileDialog1.Filter = "xls files (*.xls)|*.xls|xlsx files (*.xlsx)|*.xlsx|All files (*.*)|*.*";
                openFileDialog1.FilterIndex = 2;
                openFileDialog1.RestoreDirectory = true;
                if (openFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    string nm = openFileDialog1.FileName;
                    sett.XLSFileName = nm.Trim();
                    sett.Save();
                    SetXLS();

                }

            }
        }

        /// <summary>
        /// The button stays disabled until the worker completes. The completion handler runs on the
        /// UI thread because the BackgroundWorker is created there. The license is checked again
        /// before every run and may exit the program.
        /// </summary>
        private void btnStartGIS_Click(object sender, EventArgs e)
        {
            btnStartGIS.Enabled = false;
            lbGISProgress.Visible = true;
            SaveSett();
            CheckLicense();
            lbGISProgress.Text = "Начинаем проверку, устанавливаем соединение\r\n";

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += Bw_StartWork;
            //кнопка снова доступна, когда обмен закончен
            bw.RunWorkerCompleted += (s, a) => btnStartGIS.Enabled = true;
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Trims the text fields and persists all options, so the worker always reads the values
        /// last shown in the form.
        /// </summary>
        void SaveSett()
        {
            sett.login = tbLogin.Text.Trim();
            sett.passw = tbPassword.Text.Trim();
            sett.OGRN = tbOGRN.Text.Trim();
            sett.UseLastFile = chbUseLastFile.Checked;
            sett.proxy = tbProxy.Text.Trim();
            sett.OnlyPositive = chbPositiveOnly.Checked;

            sett.Save();
        }

        /// <summary>
        /// Maps a request number to its matching debtor row; filled by FindPositivePredvar. In
        /// positive-only mode SendPass sends only entries whose dict_links value is a key here.
        /// </summary>
        public Dictionary<string, DolgInfoClass> Predvar_FindLstNumbers = new Dictionary<string, DolgInfoClass>();

        /// <summary>
        /// Runs on a worker thread. It resets every shared list and counter, then moves state
        /// through Download, an optional Compare, and SendAnsw to Finish, or stops at Error with
        /// downloadError set. Revoke mode forces reuse of the last file and turns positive-only
        /// off, so the download and compare block is skipped.
        /// </summary>
        void Bw_StartWork(object sender, DoWorkEventArgs e)
        {
            state = State.Begin;
            op = new SeleniumOperation(this);
            sel_lst = new List<SeleniumOperation>();
            th_lst = new List<Thread>();
            LogClass.FindLstStr = new List<string>();
            LogClass.NotFoundLst = new List<string>();
            LogClass.ManualLst = new List<string>();
            downloadError = "";

            cntProcessed = 0;
            compareProgress = "";
            Predvar_FindLstNumbers = new Dictionary<string, DolgInfoClass>();

            logs.AppendToWorkLog("Запуск работы:" + DateTime.Now.ToString());
            logs.AppendToWorkLog("Лимит:" + Program.limit.ToString());
            logs.AppendToWorkLog("Поток:" + Program.thread.ToString());
            logs.AppendToWorkLog("Отладка (head):" + Program.head.ToString());

            state = State.Download;
            if (Program.revoke)
            {
                sett.UseLastFile = true;
                sett.OnlyPositive = false;
            }
            // Positive-only mode downloads a fresh list unless the last file is reused, then
            // compares it. The 1200 ms pause is longer than the 1000 ms timer interval, so at
            // least one tick shows the final compare counts.
            if (sett.OnlyPositive)
            {
                if (!sett.UseLastFile)
                {
                    var res2 = op.DownLoadFile(sett);
                    if (res2.HasError)
                    {                        
                        downloadError = res2.Message;
                        state = State.Error;
                        return;
                    }
                }
                state = State.Compare;
                try
                {
                    FindPositivePredvar();
                }
                catch (Exception ex)
                {
                    downloadError = "Ошибка при сравнении файла: " + ex.Message;
                    logs.AppendToWorkLog(downloadError);
                    state = State.Error;
                    return;
                }
                Thread.Sleep(1200);
            }

            state = State.SendAnsw;
            // dt_Start is reset here; the timer measures elapsed sending time from it, and the
            // 23-hour auto-close also counts from it.
            dt_Start = DateTime.Now;

            var selLst = new List<SeleniumOperation>();

            // When nothing matched, the run finishes without starting any sender threads or
            // loading lists.
            if (sett.OnlyPositive && Predvar_FindLstNumbers.Count == 0)
            {
                logs.AppendToWorkLog("Не найдено ни одного положительного ответа, обработано записей:" + cntProcessed.ToString());
                state = State.Finish;
                return;
            }

            //дополнительные потоки отправки, у каждого свой SeleniumOperation (и свой браузер)
            isSelection = true;
            // Program.thread extra threads are started, none when it is 0. Each has its own
            // SeleniumOperation and runs SendPass every second while isSelection is set. sel is
            // declared inside the loop, so each lambda captures its own instance.
            for (int nt = 1; nt <= Program.thread; nt++)
            {
                SeleniumOperation sel = new SeleniumOperation(this) { numThread = nt };
                sel_lst.Add(sel);
                selLst.Add(sel);
                Thread th = new Thread(() =>
                {
                    while (isSelection)
                    {
                        SendPass(sel);
                        Thread.Sleep(1000);
                    }
                });
                th_lst.Add(th);
                th.Start();
            }

            // The outer loop is capped at 100000 passes. In positive-only mode it makes one pass:
            // it loads each matched request, then runs up to 100 send rounds 10 s apart until
            // every dict_links value is "-". That is at most about 1000 s plus a final 10 s before
            // the break.
            for (int ml = 0; ml < 100000; ml++)
            {
                if (sett.OnlyPositive)
                {

                    foreach (var items in Predvar_FindLstNumbers)
                    {
                        RetVal res_ll = op.LoadList(sett, items.Key);
                        if (res_ll.HasError)
                        {
                            logs.AppendToWorkLog("Ошибка получения списка:" + res_ll.Message);
                        }

                    }
                    //дожидаемся окончания загрузки всх файлов - line=-
                    for (int tt = 0; tt < 100; tt++)
                    {
                        SendPass(op);
                        bool isRemain = false;
                        foreach (var items in SeleniumOperation.dict_links)
                        {
                            if(items.Value != "-")
                            {
                                isRemain = true;
                                break;
                            }
                        }
                        System.Threading.Thread.Sleep(10000);
                        if (!isRemain) break;
                    }
                    System.Threading.Thread.Sleep(10000);

                    break;
                }

                // Normal mode loads the next list each pass. A load error sets Error and returns
                // from the worker at once.
                RetVal res_l = op.LoadList(sett, "");
                if (res_l.HasError)
                {
                    downloadError = "Ошибка работы: " + res_l.Message;
                    logs.AppendToWorkLog(downloadError);
                    state = State.Error;
                    return;
                }
                //если Лимит работы установлен и превышен
                //или также неотвеченных запросов не осталось
                //тогда выходим из потока и переходим к отключению от работы
                if (Program.limit != 0 && (SeleniumOperation.SendThreadCnt > Program.limit))
                {
                    break;
                }
                // An empty Val ends the loop. "0" waits 10 s before the next send pass, and any
                // other value sends at once.
                if(res_l.Val=="")
                {
                    break;
                }
                if (res_l.Val == "0")
                {
                    Thread.Sleep(10000);
                }
                SendPass(op);
            }
            logs.AppendToWorkLog("Цикл отбора запросов завершен, больше не осталось ни одного запроса (получено подтверждение от ГИС ЖКХ)");
            //потоки отправки заканчивают запрос в работе, дожидаемся их
            isSelection = false;
            // Join waits for each thread to finish its current SendPass and 1 s sleep after
            // isSelection was cleared.
            foreach (Thread th in th_lst)
            {
                th.Join();
            }

            // Only the extra operations are closed here; op stays open so the timer can read it,
            // and it is closed in the Finish case.
            foreach (SeleniumOperation sel in selLst)
            {
                sel.Close();
            }
            state = State.Finish;
        }

        //признак продолжения отбора запросов: потоки отправки берут запросы, пока он установлен
        volatile bool isSelection = false;

        //Проход по загруженным запросам: берет ожидающие и отправляет ответы (у каждого потока свой SeleniumOperation)
        void SendPass(SeleniumOperation op)
        {
            // Counts consecutive error replies within this pass; a success resets it. After 11 in
            // a row it logs the message and starts counting again.
            int cntError = 0;
            // ConcurrentDictionary enumeration does not throw when other threads update entries;
            // it may or may not see those updates.
            foreach (var items in SeleniumOperation.dict_links)
            {
                if (!isSelection) break; //отбор завершен - новые запросы не берем
                // "-" marks an entry that is taken or done; any other value is waiting to be sent.
                if (items.Value != "-")
                {
                    string key = items.Key;
                    string val = items.Value;
                    // TryUpdate succeeds only if the value still equals val, so when several
                    // threads see the same entry, exactly one claims it.
                    if (SeleniumOperation.dict_links.TryUpdate(key, "-", val))
                    {
                        // A claimed entry whose value is not a matched request number is skipped
                        // but stays "-", so no thread picks it again.
                        if (sett.OnlyPositive)
                        {
                            if (!Predvar_FindLstNumbers.ContainsKey(items.Value))
                            {
                                continue;
                            }
                        }
                        // The reply counts as an error when it contains "ошибка" in any letter
                        // case. The original value is then restored, so any thread can retry the
                        // entry in a later pass.
                        string ret = op.SendOne(sett, key, val);
                        if (ret.ToLower().Contains("ошибка"))
                        {
                            cntError++;
                            SeleniumOperation.dict_links.TryUpdate(key, val, "-");
                            if (cntError > 10)
                            {
                                logs.AppendToWorkLog("Свыше 10 ошибок подряд в потоке №" + op.numThread.ToString() + ", рестарт потока");
                                cntError = 0;
                            }
                        }
                        else
                        {
                            cntError = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares the newest .xlsx in the logs folder, by last write time, with the debtor file.
        /// If the folder has no .xlsx, Last throws, and the worker's catch turns that into
        /// State.Error. Rows whose request number is found go into Predvar_FindLstNumbers; the
        /// others go to the manual list when a looser match exists, or to the not-found list
        /// otherwise.
        /// </summary>
        void FindPositivePredvar()
        {
            compareProgress = "Проводим сверку";
            logs.AppendToWorkLog(compareProgress);
            string selected_file_path = Directory.GetFiles(Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), "logs"), "*.xlsx")
                            .OrderBy(f => File.GetLastWriteTime(f))
                            .Last();
            var sr_rec = CheckXLS.GetCountExcelFile(selected_file_path).ToString();

            int cntPrc = 0;
            cntProcessed = 0;
            Predvar_FindLstNumbers = new Dictionary<string, DolgInfoClass>();
            using (var excelPackage = new OfficeOpenXml.ExcelPackage(new System.IO.FileInfo(selected_file_path)))
            {
                var ws = excelPackage.Workbook.Worksheets.First();

                // Row 1 is treated as a header, so reading starts at row 2. For an empty sheet
                // Dimension is null and this line throws into the worker's catch.
                int rowCount = ws.Dimension.End.Row;
                for (int i = 2; i <= rowCount; i++)
                {
                    // Post-increment shows "0 / N" on the first row, and N counts the header row
                    // too.
                    compareProgress = "Проводим сверку: " + (cntPrc++).ToString() + " / " + rowCount.ToString();

                    // Rows with an empty column 7 or an answer already marked sent in column 6 are
                    // skipped.
                    var dt1 = ws.Cells[i, 7].Text;
                    if (string.IsNullOrEmpty(dt1)) continue;

                    var GISExec = ws.Cells[i, 6].Text;
                    if (GISExec == "Ответ отправлен") continue;

                    // Both dates come from column 7, so start and end are the same day.
                    // Convert.ToDateTime uses the current culture and throws on text it cannot
                    // read.
                    DateTime date_start = Convert.ToDateTime(dt1);
                    DateTime date_end = Convert.ToDateTime(ws.Cells[i, 7].Text);
                    string reqNumb = ws.Cells[i, 1].Text;
                    string locName = ws.Cells[i, 9].Text;
                    string locGUID = ws.Cells[i, 8].Text;
                    // GUID and apartment are normalized only for matching; the log lines show the
                    // original cell text.
                    string locGUID_trans = DolgInfoClass.TransformGUID(locGUID);
                    string locKV = ws.Cells[i, 10].Text;
                    string locKV_trans = DolgInfoClass.TransformKV(locKV);
                    if (!string.IsNullOrEmpty(reqNumb))
                    {
                        var rowOne = CompareClass.FindRow(sett.XLSFileName, date_start, date_end, locGUID_trans, locKV_trans);
                        if (rowOne == null)
                        {//если не найден в сводках задолженностей
                            var dict_extra = CompareClass.FindNonClearRow(sett.XLSFileName, date_start, date_end, locGUID_trans, locName, locKV_trans);
                            if (dict_extra != null)
                            {
                                logs.AppendToManual("Запрос: " + reqNumb + " " + (dict_extra.search_msg + ":").PadRight(30) + dict_extra.GetOpis());
                            }
                            else
                            {
                                logs.AppendToNOTFound("Запрос: " + reqNumb + " " + date_start.ToShortDateString() + "-" + date_end.ToShortDateString() + "     " + locGUID + "  " + locName.PadRight(60) + " [" + locKV + "]");
                            }
                        }
                        else
                        {
                            // Dictionary.Add throws on a repeated request number, which ends the
                            // compare with State.Error.
                            Predvar_FindLstNumbers.Add(reqNumb, rowOne);
                        }
                        cntProcessed++;
                    }
                }
                logs.AppendToWorkLog("Обработано записей:" + cntProcessed.ToString());

            }
        }


        /// <summary>
        /// Runs on the UI thread every 1000 ms and only reads state set by the worker. Finish and
        /// Error switch state to TotalFinish before showing a message box: the timer keeps ticking
        /// while the modal box is open, and setting state first stops repeated boxes.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            System.Windows.Forms.Application.DoEvents();
            switch (state)
            {
                case State.Begin: break;
                case State.Download:
                    lbGISProgress.Text = op.lastAction;
                    break;
                case State.Compare:
                    panel3.Enabled = true;
                    lbGISProgress.Text = compareProgress;
                    lbTotalRec.Text = "Принято запросов: " + cntProcessed.ToString();
                    btnTotalOpen.Enabled = (LogClass.sb_log.Length > 0);
                    btnFindOpen.Enabled = (LogClass.FindLstStr.Count > 0);
                    btnNotFoundOpen.Enabled = (LogClass.NotFoundLst.Count > 0);
                    btnPartialOpen.Enabled = (LogClass.ManualLst.Count > 0);
                    lbFind.Text = "Найдено: " + LogClass.FindLstStr.Count.ToString();
                    lbNotFound.Text = "Не найдено: " + LogClass.NotFoundLst.Count.ToString();
                    lbPartial.Text = "Возможные ошибки: " + LogClass.ManualLst.Count.ToString();
                    break;
                case State.SendAnsw:
                    // Uses the time components, not totals: 3725 s shows as "1 ч. 2 мин. 5 сек",
                    // and whole days are dropped.
                    TimeSpan ts = DateTime.Now - dt_Start;
                    string timeSpan = ts.Seconds.ToString() + " сек";
                    if (ts.Minutes >= 1) timeSpan = ts.Minutes.ToString() + " мин. " + timeSpan;
                    if (ts.Hours >= 1) timeSpan = ts.Hours.ToString() + " ч. " + timeSpan;
                    // Repeated on each tick so the system and display do not go idle during a long
                    // send.
                    Win32.SetThreadExecutionState(Win32.EXECUTION_STATE.ES_DISPLAY_REQUIRED |
                                        Win32.EXECUTION_STATE.ES_SYSTEM_REQUIRED);
                    panel3.Enabled = true;
                    lbTotalRec.Text = "Загружено запросов: " + SeleniumOperation.dict_links.Count.ToString();
                    btnTotalOpen.Enabled = (LogClass.sb_log.Length > 0);
                    btnFindOpen.Enabled = (LogClass.FindLstStr.Count > 0);
                    btnNotFoundOpen.Enabled = (LogClass.NotFoundLst.Count > 0);
                    btnPartialOpen.Enabled = (LogClass.ManualLst.Count > 0);
                    lbFind.Text = "Ответ «ЕСТЬ задолженность»: " + LogClass.FindLstStr.Count.ToString();
                    lbNotFound.Text = "Ответ «Задолженности НЕТ»: " + LogClass.NotFoundLst.Count.ToString();
                    lbPartial.Text = "Не отвечено/Ошибки: " + LogClass.ManualLst.Count.ToString();
                    lbGISProgress.Text = "Прошло времени: " + timeSpan + "\r\nЗагружено/отвечено: " +
                        op.SendCntTotal.ToString() +" / " + SeleniumOperation.SendThreadCnt.ToString();
                    Application.DoEvents();

                    // The last action is shown only while no links have been loaded yet.
                    if(SeleniumOperation.dict_links.Count==0)
                    lbGISProgress.Text += "\r\n" + op.lastAction;
                    break;
                case State.Finish:
                    btnTotalOpen.Enabled = (LogClass.sb_log.Length > 0);
                    lbGISProgress.Text = "Работа программы завершена";
                    state = State.TotalFinish;

                    MessageBox.Show(this, "Работа программы завершена", "Сообщение");
                    // op is closed only after the user dismisses the box; the extra operations
                    // were already closed by the worker.
                    op.Close();
                    break;
                case State.TotalFinish:
                    lbGISProgress.Text = "Операция завершена";
                    break;
                case State.Error:
                    state = State.TotalFinish;
                    MessageBox.Show(downloadError);
                    break;
            }
            // The 23-hour auto-close is checked only while idle, before the first run or after one
            // ends. Close raises FormClosed, which sends statistics.
            if(state == State.Begin || state == State.TotalFinish)
            {
                if(DateTime.Now.Subtract(dt_Start).TotalHours >= 23)
                {
                    logs.AppendToWorkLog("Автоматическое закрытие приложения спустя 23 часа с момента запуска");
                    Close();
                }
            }
        }

        /// <summary>
        /// Set when the form is created and reset when sending starts, so the 23-hour limit counts
        /// from whichever came last.
        /// </summary>
        DateTime dt_Start = DateTime.Now;
        /// <summary>
        /// Statistics are sent first, while the counters still hold the final values. Extra
        /// browsers are closed before their threads are aborted. ReleaseMutex throws when the
        /// calling thread does not own the mutex, as in a second copy, and the empty catch absorbs
        /// that.
        /// </summary>
        private void BusinessForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            SendStat();
            logs.AppendToWorkLog("Закрыли приложение");
            logs.AppendToWorkLog("------------------------------");
            logs.AppendToWorkLog("Загружено запросов: " + SeleniumOperation.dict_links.Count.ToString());
            logs.AppendToWorkLog("Ответ 'найдено': " + LogClass.FindLstStr.Count.ToString());
            logs.AppendToWorkLog("Ответ 'Не найдено': " + LogClass.NotFoundLst.Count.ToString());
            logs.AppendToWorkLog("Возможные ошибки: " + LogClass.ManualLst.Count.ToString());
            logs.AppendToWorkLog("------------------------------");
            foreach(SeleniumOperation sel in sel_lst)
            {
                sel.Close();
            }
            foreach (Thread th in th_lst)
            {
                th.Abort();
            }
            if (op != null) op.Close();

            try
            {
                InstanceCheckMutex.ReleaseMutex();
                InstanceCheckMutex.Close();
                InstanceCheckMutex = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The button stays disabled while the log file is written and opened; if there is no log
        /// it returns early and stays disabled.
        /// </summary>
        private void btnTotalOpen_Click(object sender, EventArgs e)
        {
            btnTotalOpen.Enabled = false;
            if (LogClass.sb_log == null || LogClass.sb_log.Length == 0) return;
            var si = new ProcessStartInfo();
            si.FileName = logs.WriteTotalWorkLog();
            Program.StartFile(si);
            btnTotalOpen.Enabled = true;
        }

        /// <summary>
        /// Writes the found list to a file through LogClass and opens it with Program.StartFile;
        /// the same pattern follows for the not-found and manual lists.
        /// </summary>
        private void btnFindOpen_Click(object sender, EventArgs e)
        {
            var si = new ProcessStartInfo();
            si.FileName = logs.WriteTotalFound();
            Program.StartFile(si);
        }

        private void btnNotFoundOpen_Click(object sender, EventArgs e)
        {
            var si = new ProcessStartInfo();
            si.FileName = logs.WriteTotalNotFound();
            Program.StartFile(si);
        }

        private void btnPartialOpen_Click(object sender, EventArgs e)
        {
            var si = new ProcessStartInfo();
            si.FileName = logs.WriteTotalManual();
            Program.StartFile(si);
        }

        /// <summary>
        /// Overwrites logs\res_error.txt with a header plus the stored validation message, then
        /// opens it; it does nothing when there is no stored error.
        /// </summary>
        private void btnError_Click(object sender, EventArgs e)
        {
            if(checkError==null || string.IsNullOrEmpty(checkError.Message))return;
            string fn = Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), "logs", "res_error.txt");
            File.WriteAllText(fn, "Ошибки в исходном файле\r\n");
            File.AppendAllText(fn, checkError.Message);
            var si = new ProcessStartInfo();
            si.FileName = fn;
            Program.StartFile(si);
        }

        private void btnLog_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Opens the schedule window modally, centred over this form.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            var f = new SheduleForm()
            {
                StartPosition=FormStartPosition.CenterParent
            };
            f.ShowDialog();
        }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposes the designer's component container, which owns the timer and tooltip, before
        /// the base form cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. timer1 is enabled here with a 1000 ms interval, so ticks begin as soon
        /// as the message loop runs, before any run starts. panel3 starts disabled, and the
        /// progress label, error button and check label start hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BusinessForm));
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnError = new System.Windows.Forms.Button();
            this.tbXLSFile = new System.Windows.Forms.TextBox();
            this.btnSelXLS = new System.Windows.Forms.Button();
            this.lbXLSCheck = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.lbVers = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel();
            this.button1 = new System.Windows.Forms.Button();
            this.tbProxy = new System.Windows.Forms.TextBox();
            this.chbPositiveOnly = new System.Windows.Forms.CheckBox();
            this.label6 = new System.Windows.Forms.Label();
            this.chbUseLastFile = new System.Windows.Forms.CheckBox();
            this.lbGISProgress = new System.Windows.Forms.Label();
            this.btnStartGIS = new System.Windows.Forms.Button();
            this.tbOGRN = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.tbPassword = new System.Windows.Forms.TextBox();
            this.tbLogin = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.panel3 = new System.Windows.Forms.Panel();
            this.btnTotalOpen = new System.Windows.Forms.Button();
            this.btnPartialOpen = new System.Windows.Forms.Button();
            this.btnNotFoundOpen = new System.Windows.Forms.Button();
            this.btnFindOpen = new System.Windows.Forms.Button();
            this.lbPartial = new System.Windows.Forms.Label();
            this.lbNotFound = new System.Windows.Forms.Label();
            this.lbFind = new System.Windows.Forms.Label();
            this.lbTotalRec = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.lbLicense = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel3.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.btnError);
            this.panel1.Controls.Add(this.tbXLSFile);
            this.panel1.Controls.Add(this.btnSelXLS);
            this.panel1.Controls.Add(this.lbXLSCheck);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new System.Drawing.Point(24, 21);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(630, 105);
            this.panel1.TabIndex = 0;
            // 
            // btnError
            // 
            this.btnError.Location = new System.Drawing.Point(358, 53);
            this.btnError.Name = "btnError";
            this.btnError.Size = new System.Drawing.Size(75, 23);
            this.btnError.TabIndex = 14;
            this.btnError.Text = "открыть";
            this.btnError.UseVisualStyleBackColor = true;
            this.btnError.Visible = false;
            this.btnError.Click += new System.EventHandler(this.btnError_Click);
            // 
            // tbXLSFile
            // 
            this.tbXLSFile.Location = new System.Drawing.Point(18, 28);
            this.tbXLSFile.Name = "tbXLSFile";
            this.tbXLSFile.ReadOnly = true;
            this.tbXLSFile.Size = new System.Drawing.Size(557, 20);
            this.tbXLSFile.TabIndex = 3;
            // 
            // btnSelXLS
            // 
            this.btnSelXLS.Location = new System.Drawing.Point(581, 28);
            this.btnSelXLS.Name = "btnSelXLS";
            this.btnSelXLS.Size = new System.Drawing.Size(29, 22);
            this.btnSelXLS.TabIndex = 2;
            this.btnSelXLS.Text = "...";
            this.btnSelXLS.UseVisualStyleBackColor = true;
            this.btnSelXLS.Click += new System.EventHandler(this.btnSelXLS_Click);
            // 
            // lbXLSCheck
            // 
            this.lbXLSCheck.AutoSize = true;
            this.lbXLSCheck.Location = new System.Drawing.Point(15, 58);
            this.lbXLSCheck.Name = "lbXLSCheck";
            this.lbXLSCheck.Size = new System.Drawing.Size(118, 13);
            this.lbXLSCheck.TabIndex = 1;
            this.lbXLSCheck.Text = "Результаты проверки";
            this.lbXLSCheck.Visible = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(16, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(254, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Укажите файл с информацией о задолженности";
            // 
            // lbVers
            // 
            this.lbVers.AutoSize = true;
            this.lbVers.Location = new System.Drawing.Point(568, 470);
            this.lbVers.Name = "lbVers";
            this.lbVers.Size = new System.Drawing.Size(77, 13);
            this.lbVers.TabIndex = 2;
            this.lbVers.Text = "Версия: 00.00";
            // 
            // panel2
            // 
            this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel2.Controls.Add(this.button1);
            this.panel2.Controls.Add(this.tbProxy);
            this.panel2.Controls.Add(this.chbPositiveOnly);
            this.panel2.Controls.Add(this.label6);
            this.panel2.Controls.Add(this.chbUseLastFile);
            this.panel2.Controls.Add(this.lbGISProgress);
            this.panel2.Controls.Add(this.btnStartGIS);
            this.panel2.Controls.Add(this.tbOGRN);
            this.panel2.Controls.Add(this.label5);
            this.panel2.Controls.Add(this.tbPassword);
            this.panel2.Controls.Add(this.tbLogin);
            this.panel2.Controls.Add(this.label4);
            this.panel2.Controls.Add(this.label3);
            this.panel2.Controls.Add(this.label2);
            this.panel2.Location = new System.Drawing.Point(24, 145);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(630, 174);
            this.panel2.TabIndex = 3;
            // 
            // button1
            // 
            this.button1.BackgroundImage = global::UK_GIS.Properties.Resources.stopwatch_start;
            this.button1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.button1.Location = new System.Drawing.Point(572, 12);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(48, 40);
            this.button1.TabIndex = 15;
            this.toolTip1.SetToolTip(this.button1, "Запуск по расписанию");
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // tbProxy
            // 
            this.tbProxy.Location = new System.Drawing.Point(108, 99);
            this.tbProxy.Name = "tbProxy";
            this.tbProxy.Size = new System.Drawing.Size(153, 20);
            this.tbProxy.TabIndex = 17;
            // 
            // chbPositiveOnly
            // 
            this.chbPositiveOnly.AutoSize = true;
            this.chbPositiveOnly.Location = new System.Drawing.Point(108, 148);
            this.chbPositiveOnly.Name = "chbPositiveOnly";
            this.chbPositiveOnly.Size = new System.Drawing.Size(375, 17);
            this.chbPositiveOnly.TabIndex = 16;
            this.chbPositiveOnly.Text = "Отправлять только найденные задолженности (Задолженность=Да)";
            this.chbPositiveOnly.UseVisualStyleBackColor = true;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(51, 102);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(48, 13);
            this.label6.TabIndex = 15;
            this.label6.Text = "Прокси:";
            // 
            // chbUseLastFile
            // 
            this.chbUseLastFile.AutoSize = true;
            this.chbUseLastFile.Location = new System.Drawing.Point(108, 126);
            this.chbUseLastFile.Name = "chbUseLastFile";
            this.chbUseLastFile.Size = new System.Drawing.Size(243, 17);
            this.chbUseLastFile.TabIndex = 9;
            this.chbUseLastFile.Text = "Использовать последний скачанный файл";
            this.chbUseLastFile.UseVisualStyleBackColor = true;
            this.chbUseLastFile.Visible = false;
            // 
            // lbGISProgress
            // 
            this.lbGISProgress.AutoSize = true;
            this.lbGISProgress.Location = new System.Drawing.Point(333, 70);
            this.lbGISProgress.Name = "lbGISProgress";
            this.lbGISProgress.Size = new System.Drawing.Size(103, 13);
            this.lbGISProgress.TabIndex = 8;
            this.lbGISProgress.Text = "прогресс загрузки\r\n";
            this.lbGISProgress.Visible = false;
            // 
            // btnStartGIS
            // 
            this.btnStartGIS.Location = new System.Drawing.Point(336, 12);
            this.btnStartGIS.Name = "btnStartGIS";
            this.btnStartGIS.Size = new System.Drawing.Size(149, 55);
            this.btnStartGIS.TabIndex = 7;
            this.btnStartGIS.Text = "Запустить обмен информацией";
            this.btnStartGIS.UseVisualStyleBackColor = true;
            this.btnStartGIS.Click += new System.EventHandler(this.btnStartGIS_Click);
            // 
            // tbOGRN
            // 
            this.tbOGRN.Location = new System.Drawing.Point(108, 73);
            this.tbOGRN.Name = "tbOGRN";
            this.tbOGRN.Size = new System.Drawing.Size(153, 20);
            this.tbOGRN.TabIndex = 6;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(60, 73);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(39, 13);
            this.label5.TabIndex = 5;
            this.label5.Text = "ОГРН:";
            // 
            // tbPassword
            // 
            this.tbPassword.Location = new System.Drawing.Point(108, 47);
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.PasswordChar = '*';
            this.tbPassword.Size = new System.Drawing.Size(153, 20);
            this.tbPassword.TabIndex = 4;
            // 
            // tbLogin
            // 
            this.tbLogin.Location = new System.Drawing.Point(108, 21);
            this.tbLogin.Name = "tbLogin";
            this.tbLogin.Size = new System.Drawing.Size(153, 20);
            this.tbLogin.TabIndex = 3;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(51, 50);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(48, 13);
            this.label4.TabIndex = 2;
            this.label4.Text = "Пароль:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(58, 24);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(41, 13);
            this.label3.TabIndex = 1;
            this.label3.Text = "Логин:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(20, 4);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(241, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Укажите реквизиты подключения к ГИС ЖКХ";
            // 
            // panel3
            // 
            this.panel3.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel3.Controls.Add(this.btnTotalOpen);
            this.panel3.Controls.Add(this.btnPartialOpen);
            this.panel3.Controls.Add(this.btnNotFoundOpen);
            this.panel3.Controls.Add(this.btnFindOpen);
            this.panel3.Controls.Add(this.lbPartial);
            this.panel3.Controls.Add(this.lbNotFound);
            this.panel3.Controls.Add(this.lbFind);
            this.panel3.Controls.Add(this.lbTotalRec);
            this.panel3.Enabled = false;
            this.panel3.Location = new System.Drawing.Point(24, 325);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(630, 134);
            this.panel3.TabIndex = 4;
            // 
            // btnTotalOpen
            // 
            this.btnTotalOpen.Location = new System.Drawing.Point(182, 4);
            this.btnTotalOpen.Name = "btnTotalOpen";
            this.btnTotalOpen.Size = new System.Drawing.Size(155, 23);
            this.btnTotalOpen.TabIndex = 13;
            this.btnTotalOpen.Text = "полный лог работы";
            this.btnTotalOpen.UseVisualStyleBackColor = true;
            this.btnTotalOpen.Click += new System.EventHandler(this.btnTotalOpen_Click);
            // 
            // btnPartialOpen
            // 
            this.btnPartialOpen.Location = new System.Drawing.Point(221, 100);
            this.btnPartialOpen.Name = "btnPartialOpen";
            this.btnPartialOpen.Size = new System.Drawing.Size(75, 23);
            this.btnPartialOpen.TabIndex = 12;
            this.btnPartialOpen.Text = "открыть";
            this.btnPartialOpen.UseVisualStyleBackColor = true;
            this.btnPartialOpen.Click += new System.EventHandler(this.btnPartialOpen_Click);
            // 
            // btnNotFoundOpen
            // 
            this.btnNotFoundOpen.Location = new System.Drawing.Point(221, 72);
            this.btnNotFoundOpen.Name = "btnNotFoundOpen";
            this.btnNotFoundOpen.Size = new System.Drawing.Size(75, 23);
            this.btnNotFoundOpen.TabIndex = 11;
            this.btnNotFoundOpen.Text = "открыть";
            this.btnNotFoundOpen.UseVisualStyleBackColor = true;
            this.btnNotFoundOpen.Click += new System.EventHandler(this.btnNotFoundOpen_Click);
            // 
            // btnFindOpen
            // 
            this.btnFindOpen.Location = new System.Drawing.Point(221, 43);
            this.btnFindOpen.Name = "btnFindOpen";
            this.btnFindOpen.Size = new System.Drawing.Size(75, 23);
            this.btnFindOpen.TabIndex = 10;
            this.btnFindOpen.Text = "открыть";
            this.btnFindOpen.UseVisualStyleBackColor = true;
            this.btnFindOpen.Click += new System.EventHandler(this.btnFindOpen_Click);
            // 
            // lbPartial
            // 
            this.lbPartial.AutoSize = true;
            this.lbPartial.Location = new System.Drawing.Point(74, 105);
            this.lbPartial.Name = "lbPartial";
            this.lbPartial.Size = new System.Drawing.Size(115, 13);
            this.lbPartial.TabIndex = 9;
            this.lbPartial.Text = "Не отвечено/Ошибки";
            // 
            // lbNotFound
            // 
            this.lbNotFound.AutoSize = true;
            this.lbNotFound.Location = new System.Drawing.Point(32, 77);
            this.lbNotFound.Name = "lbNotFound";
            this.lbNotFound.Size = new System.Drawing.Size(157, 13);
            this.lbNotFound.TabIndex = 8;
            this.lbNotFound.Text = "Ответ «Задолженности НЕТ»";
            // 
            // lbFind
            // 
            this.lbFind.AutoSize = true;
            this.lbFind.Location = new System.Drawing.Point(27, 48);
            this.lbFind.Name = "lbFind";
            this.lbFind.Size = new System.Drawing.Size(162, 13);
            this.lbFind.TabIndex = 7;
            this.lbFind.Text = "Ответ «ЕСТЬ задолженность»";
            // 
            // lbTotalRec
            // 
            this.lbTotalRec.AutoSize = true;
            this.lbTotalRec.Location = new System.Drawing.Point(20, 9);
            this.lbTotalRec.Name = "lbTotalRec";
            this.lbTotalRec.Size = new System.Drawing.Size(85, 13);
            this.lbTotalRec.TabIndex = 6;
            this.lbTotalRec.Text = "Всего записей:";
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // lbLicense
            // 
            this.lbLicense.Location = new System.Drawing.Point(10, 471);
            this.lbLicense.Name = "lbLicense";
            this.lbLicense.Size = new System.Drawing.Size(374, 15);
            this.lbLicense.TabIndex = 5;
            this.lbLicense.Text = "Лицензия";
            // 
            // BusinessForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(675, 492);
            this.Controls.Add(this.lbLicense);
            this.Controls.Add(this.panel3);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.lbVers);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "BusinessForm";
            this.Text = "Предоставление ответов в ГИС ЖКХ";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.BusinessForm_FormClosed);
            this.Load += new System.EventHandler(this.BusinessForm_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Controls created in InitializeComponent. panel2 groups the login fields and the start
        /// button, and SetXLS enables or disables it as a whole.
        /// </summary>
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.TextBox tbXLSFile;
        private System.Windows.Forms.Button btnSelXLS;
        private System.Windows.Forms.Label lbXLSCheck;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lbVers;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btnStartGIS;
        private System.Windows.Forms.TextBox tbOGRN;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox tbPassword;
        private System.Windows.Forms.TextBox tbLogin;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label lbGISProgress;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.Label lbPartial;
        private System.Windows.Forms.Label lbNotFound;
        private System.Windows.Forms.Label lbFind;
        private System.Windows.Forms.Label lbTotalRec;
        private System.Windows.Forms.Button btnTotalOpen;
        private System.Windows.Forms.Button btnPartialOpen;
        private System.Windows.Forms.Button btnNotFoundOpen;
        private System.Windows.Forms.Button btnFindOpen;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Button btnError;
        private System.Windows.Forms.Label lbLicense;
        private System.Windows.Forms.CheckBox chbUseLastFile;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.CheckBox chbPositiveOnly;
        private System.Windows.Forms.TextBox tbProxy;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.ToolTip toolTip1;
    }
}
