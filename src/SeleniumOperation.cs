/*
 * Drives one Chrome browser per worker thread through the GIS ZhKKh portal to answer the debt
 * requests an organization has received. CreateWebDriver starts the browser, and Login and
 * CheckLogin bring it to a signed-in session for the organization whose OGRN is in the settings;
 * LoadList, SendOne and DownLoadFile create the browser when none exists and log in as needed.
 * LoadList scrapes the received-requests registry into the static dict_links shared by all
 * instances. SendOne opens one request, parses its debt period and address, and hands them to
 * PERFORM_ZAYV, which matches them against the spreadsheet through CompareClass and then adds,
 * sends or revokes the answer. When PERFORM_ZAYV gets no confirmation or a technical message,
 * TryUpdate on dict_links makes the request pending again, and LoadList does the same for a
 * request it has seen as taken five times; the private finders poll with one-second pauses and
 * turn driver exceptions into null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Support.UI;

namespace UK_GIS
{
    //Для каждого потока - свой oSelenium класс
    public class SeleniumOperation
    {
        /// <summary>
        /// Worker number set by the caller; it appears only in log lines and in SendOne's result
        /// texts, to tell the threads apart.
        /// </summary>
        public int numThread;
        public int page = -1;
        /// <summary>
        /// Shared by all threads and keyed by request href. The value is the request number while
        /// the request waits and "-" while some thread has taken it. SendThreadCnt counts the "-"
        /// entries, and TryUpdate(href, num, "-") turns one back into a pending entry.
        /// </summary>
        public static ConcurrentDictionary<string, string> dict_links = new ConcurrentDictionary<string, string>();//href - num

        /// <summary>
        /// Owning form, used for its logs, its state and its Predvar_FindLstNumbers map, and closed
        /// on fatal login outcomes. Login sets this field to null on its first captcha exit and on
        /// its failed-SMS-dialog exit, just before Application.Exit.
        /// </summary>
        public BusinessForm frm;
        /// <summary>
        /// Null until CreateWebDriver succeeds and again after Close. The finders return null while
        /// it is null, and LoadList, SendOne and DownLoadFile start a new browser when they find it
        /// null, so a closed instance can be used again.
        /// </summary>
        public ChromeDriver _webDriver;
        /// <summary>
        /// Human-readable name of the step in progress. It is written to the log at several points
        /// and prefixed to exception messages in the catch blocks of DownLoadFile and SendOne, so a
        /// reported error tells where the run stopped.
        /// </summary>
        public string lastAction = "";
        public DateTime dtStart;
        /// <summary>
        /// Per-instance count of how many times LoadList has met an href whose shared entry is
        /// still "-" (taken). On the fifth sighting the count goes back to 0 and the request is
        /// made pending again, so a request held by a stalled thread is offered once more.
        /// </summary>
        private Dictionary<string, int> dict_povtor = new Dictionary<string, int>();
        /// <summary>
        /// Running total of new requests found by LoadList on this instance; each call adds its
        /// cntNew, including a call whose parsing failed part way.
        /// </summary>
        public int SendCntTotal = 0; //кол-во новых запросов

        private Dictionary<string, string> dict_num_href = new Dictionary<string, string>();
        /// <summary>
        /// Maps a full address string to the first request number SendOne read it from. Because it
        /// lives in the instance, it only compares requests opened by the same worker; a second,
        /// different number for the same address stops SendOne before any answer is made.
        /// </summary>
        private Dictionary<string, string> dict_addr_num = new Dictionary<string, string>();
        
        public SeleniumOperation(BusinessForm f)
        {
            this.frm = f;
        }

        /// <summary>
        /// Ends the browser and tolerates a repeat call, which only logs because the field is
        /// already null. Any exception, including one from logging, is swallowed.
        /// </summary>
        public void Close()
        {
            try
            {
                frm.logs.AppendToWorkLog("Остановка потока:" + numThread);

                if (_webDriver != null)
                {
                    try
                    {
                        _webDriver.Close();
                    }
                    finally
                    {
                        // Quit runs in the finally block, so the driver process and browser end
                        // even when closing the window throws.
                        _webDriver.Quit();
                        _webDriver = null;
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Starts Chrome through chromedriver and stores it in _webDriver. Both executables come
        /// from the application's directory: chromedriver.exe beside the executable and chrome.exe
        /// under a chrometesting subfolder. Failure does not throw; the exception text goes into
        /// the returned RetVal and _webDriver stays null, which callers that ignore the result meet
        /// later as a failed login.
        /// </summary>
        public RetVal CreateWebDriver(Settings sett)
        {
            RetVal rv = new RetVal();
            lastAction = "Запуск DriverManager";

            ChromeDriverService defaultService = ChromeDriverService.CreateDefaultService();
            defaultService.DriverServiceExecutableName = "chromedriver.exe";
            defaultService.DriverServicePath =
                Path.GetDirectoryName(Application.ExecutablePath);

            defaultService.HideCommandPromptWindow = true;



            lastAction = "Создание ChromeOptions";
            ChromeOptions chromeOptions = new ChromeOptions();

            // Chrome saves downloads into a logs folder next to the executable. DownLoadFile
            // builds the same path to look for the exported file, so both places have to agree.
            // The folder is created beforehand so the preference points at an existing directory.
            string downloadsDir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "logs");
            if (!Directory.Exists(downloadsDir))
            {
                Directory.CreateDirectory(downloadsDir);
            }

            // Program.head set to true keeps a visible window; otherwise Chrome runs headless with
            // the GPU turned off.
            if (!Program.head)
            {
                chromeOptions.AddArguments("headless");
                chromeOptions.AddArguments("disable-gpu");
            }

            // Incognito gives each browser a fresh profile with no cookies from earlier runs, so
            // every thread has to sign in on its own.
            chromeOptions.AddArguments("no-sandbox");
            chromeOptions.AddArguments("incognito");
            chromeOptions.AddArguments("disable-dev-shm-usage");
            chromeOptions.AddArguments("log-level=3");//информация о состоянии протоколирования для системных сообщений Chrome: INFO=0,WARNING=1,LOG_ERROR=2,LOG_FATAL=3

            // Downloads go straight to the logs folder without a Save dialog. This is what lets
            // DownLoadFile find the file by name after merely navigating to its link.
            chromeOptions.AddUserProfilePreference("download.default_directory", downloadsDir);
            chromeOptions.AddUserProfilePreference("download.prompt_for_download", false);
            chromeOptions.AddUserProfilePreference("download.directory_upgrade", true);
            // Value 2 blocks image loading; the automation reads only text and attributes.
            chromeOptions.AddUserProfilePreference("profile.default_content_setting_values.images", 2);
            chromeOptions.AddUserProfilePreference("safebrowsing.enabled", true);

            // A non-empty sett.proxy is used for both plain and TLS traffic; when it is null or
            // empty the browser connects directly.
            if (!string.IsNullOrEmpty(sett.proxy))
            {
                OpenQA.Selenium.Proxy proxy = new OpenQA.Selenium.Proxy();
                proxy.Kind = OpenQA.Selenium.ProxyKind.Manual;
                proxy.HttpProxy = sett.proxy;
                proxy.SslProxy = sett.proxy;

                chromeOptions.Proxy = proxy;
            }
            lastAction = "Старт _webDriver";
            chromeOptions.BinaryLocation = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "chrometesting", "chrome.exe");

            try
            {
                // The third argument is the command timeout: a single driver command may block up
                // to 120 seconds before failing. The browserVersion reported in the capabilities
                // is logged.
                _webDriver = new ChromeDriver(defaultService, chromeOptions, TimeSpan.FromSeconds(120));
                object version = _webDriver.Capabilities.GetCapability("browserVersion");
                frm.logs.AppendToWorkLog("support browserVersion:" + version);
            }
            catch (Exception ex) {
                // An error whose message mentions the Chrome binary is reported as Chrome not
                // being installed; every other error keeps its own message.
                if (ex.Message.Contains("Chrome binary"))
                {
                    rv.SetError("Не установлен браузер Chrome");
                }
                else
                {
                    rv.SetError(ex.Message);
                }
            }

            

            return rv;
        }

        /// <summary>
        /// Checks, without typing credentials, that the browser holds a signed-in session, and
        /// nudges the portal through its intermediate screens on the way. It makes up to 20 rounds.
        /// Each round accepts the connection-protection dialog, fails at once if the password login
        /// button is shown, succeeds as soon as an account-logout element exists, opens the
        /// requests registry when the company header shows, and clicks the organization block
        /// holding sett.OGRN when a list is offered. Each round ends with at least a one-second
        /// pause, so a session that never appears fails after at least 20 seconds.
        /// </summary>
        public RetVal CheckLogin(Settings sett)
        {
            RetVal rv = new RetVal();

            //проверка, что логин был выполнен успешно
            IWebElement element_logout = null;
            string err_txt = "";
            for (int i = 0; i < 20; i++)
            {
                try
                {
                    lastAction = "Устанавливаем подключение к ГИС ЖКХ";
                    //при первом входе может появиться диалоговое окно "Защита соединения"
                    IWebElement element4 = FindElementById("saveCookie", 1);
                    if (element4 != null)
                    {
                        lastAction = "Защита соединения";
                        element4.Click();

                        System.Threading.Thread.Sleep(300);
                        IWebElement element0 = FindElementById("bContinue", 1);
                        lastAction = "Продолжаем подключение";
                        element0.Click();

                    }


                    //это признак что логин/пароль неверный
                    IWebElement element11 = FindElementById("loginByPwdButton", 1);
                    if (element11 != null)
                    {
                        rv.SetError("Не удалось войти");
                        return rv;
                    }

                    //по этому классу понимаем что логин прошел успешно
                    element_logout = FindElementByClass("account-logout", 1);
                    if (element_logout != null)
                    {
                        break; //если успешно, то просто выходим
                    }


                    // After this navigation the round goes on; the next round looks for
                    // account-logout again on the registry page.
                    if (FindElementByClass("account-company", 1) != null)
                    {
                        _webDriver.Navigate().GoToUrl("https://my.dom.gosuslugi.ru/organization-cabinet/#!/debts/received-requests");
                    }


                    //проба найти список организаций чтобы сделать клик на нужную
                    IReadOnlyCollection<IWebElement> wes = FindElementsByClass("sub-info", 10);
                    if (wes != null && wes.Count > 0)
                    {
                        foreach (IWebElement we in wes)
                        {
                            string txt = we.GetAttribute("innerHTML").Trim();
                            // A block is chosen only when its markup holds both the word ОГРН and
                            // the configured OGRN. After clicking it, the submit button and, if
                            // present, the grantAuthorization button are pressed, and the other
                            // blocks are not examined.
                            if (txt.Contains("ОГРН") && txt.Contains(sett.OGRN))
                            {
                                we.Click();

                                IWebElement element5 = FindElementByClass("submit", 1);
                                element5.Click();

                                System.Threading.Thread.Sleep(1000);

                                IWebElement element8 = FindElementById("grantAuthorization", 1);
                                // This marker is set before the button check. It becomes the
                                // failure detail unless a later exception message replaces it.
                                err_txt = "кнопка Продолжить";
                                if (element8 != null)
                                {
                                    element8.Click();
                                    System.Threading.Thread.Sleep(1000);
                                }

                                break;
                            }

                        }
                    }

                    System.Threading.Thread.Sleep(1000);

                }
                catch (Exception ex)
                {
                    // An exception from any step, such as clicking a dialog button that was not
                    // found, ends only the current round; its message is kept as the failure
                    // detail.
                    err_txt = ex.Message;
                    System.Threading.Thread.Sleep(1000);
                }
            }

            // element_logout is non-null only at the moment the loop takes its success break, so
            // this test reflects whether any round succeeded.
            if (element_logout != null)
            {
                return rv; //все ок
            }
            else
            {
                rv.SetError("login fail:" + err_txt);
                return rv;
            }
        }

        /// <summary>
        /// Signs in with sett.login and sett.passw and selects the organization. It returns an
        /// empty string on success or a reason text. It makes up to five attempts. Each attempt
        /// loads the portal home page, jumps straight to CheckLogin if a session already exists,
        /// and otherwise opens the sign-in form, fills it, waits for the outcome, handles code,
        /// anomaly and captcha screens, picks the organization and finally runs CheckLogin. Wrong
        /// credentials return at once, while captcha and failed code entry close the browser and
        /// the form and exit the application before returning.
        /// </summary>
        public string Login(Settings sett)
        {
            // реализация по https://dom.gosuslugi.ru/#!/auth/login 

            for (int numTry = 0; numTry < 5; numTry++)
            {
                try
                {
                    lastAction = "Переход на ГИС ЖКХ";
                    frm.logs.AppendToWorkLog("Подключение к ГИС ЖКХ..." + "[" + (numTry + 1) + "]");
                    if (_webDriver == null)
                    {
                        // With no browser there is nothing to retry. The text is returned at once
                        // and becomes the caller's authorization error.
                        return "_webDriver=null";
                    }
                    _webDriver.Navigate().GoToUrl("https://dom.gosuslugi.ru");
                    System.Threading.Thread.Sleep(2000);

                    //выбор авторизации "через госуслуги" если мы попали на начальную страницу
                    lastAction = "Поиск подключений";
                    frm.logs.AppendToWorkLog("Поиск подключений");

                    // An existing session skips every form step and jumps to the label, which
                    // still runs CheckLogin.
                    if (FindElementByClass("account-logout", 1) != null)
                    {
                        frm.logs.AppendToWorkLog("видим успешный логин");
                        goto checkLogin;
                    }
                    else
                    {
                        try
                        {
                            // FindElement throws when the sign-in link is missing, so a page that
                            // has not loaded uses up one of the five attempts after a two-second
                            // pause.
                            _webDriver.FindElement(By.ClassName("portal-header__signin-action")).Click();
                        }
                        catch
                        {
                            frm.logs.AppendToWorkLog("Ошибка загрузки страницы логина ");
                            System.Threading.Thread.Sleep(2000);
                            continue;
                        }
                    }

                    System.Threading.Thread.Sleep(1000);
                    lastAction = "Выполняется процедура авторизации";
                    frm.logs.AppendToWorkLog(lastAction);
                    // Both fields are optional. A missing password field is skipped after one
                    // lookup. The login field is waited for over up to 10 lookups a second apart,
                    // because FindElementById retries while FindElement throws.
                    IWebElement element2 = FindElementById("password", 1);
                    if (element2 != null)
                    {
                        element2.SendKeys(sett.passw);
                    }

                    System.Threading.Thread.Sleep(1000);
                    IWebElement element3 = FindElementById("login", 10);
                    if (element3 != null)
                    {

                        try
                        {
                            element3.SendKeys(sett.login);
                        }
                        catch
                        {
                        }
                    }



                    IReadOnlyCollection<IWebElement> wes = FindElementsByClass("sub-info", 10);
                    // An empty organization list means the credentials still have to be submitted,
                    // so the first plain button whose text contains "войти" is clicked. When such
                    // buttons exist but none matches, this attempt is abandoned and the next one
                    // starts; with no plain buttons at all the flow goes on.
                    if (wes != null && wes.Count == 0)//кликаем на Авторизоваться
                    {
                        lastAction = "Авторизация";
                        frm.logs.AppendToWorkLog(lastAction);
                        ReadOnlyCollection<IWebElement> welems = _webDriver.FindElements(By.ClassName("plain-button"));
                        if (welems.Count > 0)
                        {
                            bool flAuth = false;
                            foreach (var v_we in welems)
                            {
                                if (v_we.GetAttribute("innerHTML").Trim().ToLower().Contains("войти"))
                                {
                                    v_we.Click();
                                    flAuth = true;
                                    break;
                                }
                            }

                            //если не удалось нажать - пробуем заново
                            if (!flAuth)
                            {
                                System.Threading.Thread.Sleep(500);
                                continue;
                            }
                        }
                    }
                    else //браузер выдал выбор организации
                    {
                        frm.logs.AppendToWorkLog("Получены блоки sub-info:" + wes.Count);
                    }

                    // The connection-protection dialog can appear here as well as in CheckLogin.
                    // Clicking bContinue throws if that button is missing, which ends this attempt
                    // through the outer catch.
                    IWebElement element4 = FindElementById("saveCookie", 1);
                    if (element4 != null)
                    {
                        lastAction = "Защита соединения";
                        element4.Click();

                        System.Threading.Thread.Sleep(1000);
                        IWebElement element0 = FindElementById("bContinue", 1);
                        lastAction = "Продолжаем подключение";
                        element0.Click();

                    }

                    string err_login_txt = "";
                    // Waits up to 10 rounds for the portal to react. An error message ends the
                    // wait with the wrong-credentials text. A page title, captcha, code input,
                    // anomaly text or organization list ends it quietly so the handlers below can
                    // deal with it. Otherwise a "подключить" button is tried and the round pauses
                    // a second.
                    for (int i = 0; i < 10; i++)
                    {
                        lastAction = "Ждем подтверждения логина";
                        frm.logs.AppendToWorkLog(lastAction);

                        IWebElement element5_0 = FindElementByClass("ui-message-error-detail", 1);
                        if (element5_0 != null)
                        {
                            err_login_txt = "Некорректный логин/пароль";
                            break;
                        }

                        IWebElement element5_2 = FindElementByClass("ui-message-error", 1);
                        if (element5_2 != null)
                        {
                            err_login_txt = "Некорректный логин/пароль";
                            break;
                        }

                        IWebElement element5_3 = FindElementByClass("base-title", 1);
                        if (element5_3 != null)
                        {
                            break;
                        }

                        IWebElement element5_4 = FindElementByClass("epgu-captcha__image-label", 1);
                        if (element5_4 != null)
                        {
                            break;
                        }

                        IReadOnlyCollection<IWebElement> element6_0 = FindElementsByClass("code-input", 1);
                        if (element6_0 != null && element6_0.Count > 0)
                        {
                            break;
                        }

                        IReadOnlyCollection<IWebElement> element6_1 = FindElementsByClass("anomaly__plain-text", 1);
                        if (element6_1 != null && element6_1.Count > 0)
                        {
                            break;
                        }

                        IReadOnlyCollection<IWebElement> wes3 = FindElementsByClass("sub-info", 10);
                        if (wes3 != null && wes3.Count > 0)
                        {
                            break;
                        }

                        // try_cnt 1 makes a single pass with no pause. ClickOnBtnWithText also
                        // runs CheckUvedoml first, which may close notification dialogs.
                        ClickOnBtnWithText("plain-button", "подключить", null, 1);

                        System.Threading.Thread.Sleep(1000);
                    }

                    // Wrong credentials are not retried: the text goes straight back to the
                    // caller.
                    if (!string.IsNullOrEmpty(err_login_txt))
                    {
                        frm.logs.AppendToWorkLog("err login check=" + err_login_txt);
                        return err_login_txt;
                    }

                    System.Threading.Thread.Sleep(1000);

                    {
                        //дополнительная навигация. Упрощенная сессия входа. если показывается какое то доп. окошко, то жмем позже/Не сейчас
                        ClickOnBtnWithText("plain-button-inline", "позже");
                    }



                    // The anomaly text is shown in a modal InputForm that receives the driver, so
                    // this thread blocks until the user closes the dialog.
                    IWebElement element6 = FindElementByClass("anomaly__plain-text", 1);
                    if (element6 != null)
                    {
                        new InputForm() { _webDriver = _webDriver, MessageTxt = element6.GetAttribute("innerHTML"), frm = this.frm}
                            .ShowDialog();
                        System.Threading.Thread.Sleep(1000);
                    }

                    // A captcha is not handled here. The user gets a message box, then the browser
                    // is closed, the form is marked TotalFinish and closed, and the application is
                    // told to exit. The method still returns the text after Application.Exit.
                    IWebElement element7 = FindElementByClass("epgu-captcha__image-label", 1);
                    if (element7 != null)
                    {
                        string err1 = "Требуется подтвердить капчу. Закройте приложение, войдите в вашу ЕСИА вручную и затем повторите еще раз";
                        frm.logs.AppendToWorkLog("err=" + err1);

                        System.Windows.Forms.MessageBox.Show(err1);
                        Close();
                        frm.state = BusinessForm.State.TotalFinish;
                        frm.Close();
                        frm = null;
                        Application.Exit();
                        return err1;
                    }


                    {
                        //тут введем СМС-код от госуслуг
                        IReadOnlyCollection<IWebElement> wes2 = FindElementsByClass("code-input", 1);
                        // When a code input is visible, SMSForm is shown modally with the driver
                        // and seconds set to 300. Its isOk decides between going on and the same
                        // exit path as the captcha.
                        if (wes2.Count > 0)
                        {
                            System.Threading.Thread.Sleep(1000);


                            frm.logs.AppendToWorkLog("SMS code-input(1), start smsForm");
                            SMSForm frm_sms = new SMSForm() { _webDriver = _webDriver, seconds = 300, frm = this.frm };
                            frm_sms.ShowDialog();

                            if (!frm_sms.isOk)
                            {
                                string err1 = "Ввод СМС-кода закончился неуспешно(0). Закройте приложение и повторите еще раз";
                                frm.logs.AppendToWorkLog("err=" + err1);

                                System.Windows.Forms.MessageBox.Show(err1);
                                frm.state = BusinessForm.State.TotalFinish;
                                Close();
                                frm.Close();
                                frm = null;

                                Application.Exit();
                                return err1;
                            }
                            System.Threading.Thread.Sleep(1000);

                        }
                    }

                    //проверка что все прошло успешно
                    {
                        // A code input still on the page after the dialog is treated as a rejected
                        // code. This exit closes everything like the captcha case but shows no
                        // message box.
                        IReadOnlyCollection<IWebElement> wes2 = FindElementsByClass("code-input", 1);
                        if (wes2.Count > 0)
                        {
                            frm.logs.AppendToWorkLog("code-input(1)");
                            string err1 = "Ввод СМС-кода закончился неуспешно (1). Закройте приложение и повторите еще раз";
                            frm.logs.AppendToWorkLog("err=" + err1);
                            Close();
                            frm.state = BusinessForm.State.TotalFinish;
                            frm.Close();
                            Application.Exit();
                            return err1;
                        }
                    }

                    {
                        // An error label is treated the same way, and its first element's markup
                        // is appended to the returned text.
                        IReadOnlyCollection<IWebElement> wes2 = FindElementsByClass("error-label", 1);
                        if (wes2.Count > 0)
                        {
                            string txt_err = wes2.First().GetAttribute("innerHTML");

                            string err1 = "Ввод СМС-кода закончился неуспешно (2)." + txt_err + " Закройте приложение и повторите еще раз";
                            frm.logs.AppendToWorkLog("err=" + err1);
                            Close();
                            frm.state = BusinessForm.State.TotalFinish;
                            frm.Close();
                            Application.Exit();
                            return err1;
                        }
                    }

                    //проверка что все прошло успешно
                    {


                        // A visible button offering to send a new code also marks the code step as
                        // failed.
                        bool got_new_code = false;
                        IReadOnlyCollection<IWebElement> wes2 = FindElementsByClass("plain-button", 1);
                        foreach (IWebElement we in wes2)
                        {
                            string txt = we.GetAttribute("innerHTML");
                            if (txt != null && txt.ToLower().Contains("отправить новый код"))
                            {
                                got_new_code = true;
                                break;
                            }
                        }

                        if (got_new_code)
                        {
                            string err1 = "Ввод СМС-кода закончился неуспешно (3). Закройте приложение и повторите еще раз";
                            frm.logs.AppendToWorkLog("err=" + err1);
                            Close();
                            frm.state = BusinessForm.State.TotalFinish;
                            frm.Close();
                            Application.Exit();
                            return err1;
                        }
                    }

                    System.Threading.Thread.Sleep(500);
                    {
                        // The captcha check is repeated after the code steps, with the same exit
                        // as before.
                        IWebElement element7_1 = FindElementByClass("epgu-captcha__image-label", 1);
                        if (element7_1 != null)
                        {
                            string err1 = "Требуется подтвердить капчу. Закройте приложение, войдите в вашу ЕСИА вручную и затем повторите еще раз";
                            frm.logs.AppendToWorkLog("err=" + err1);

                            System.Windows.Forms.MessageBox.Show(err1);
                            Close();
                            frm.state = BusinessForm.State.TotalFinish;
                            frm.Close();
                            Application.Exit();
                            return err1;
                        }
                    }
                    {

                        //дополнительная навигация. Упрощенная сессия входа. если показывается какое то доп. окошко, то жмем пропустить
                        IReadOnlyCollection<IWebElement> wes2 = FindElementsByClass("plain-button-inline", 1);
                        foreach (IWebElement we in wes2)
                        {
                            string txt = we.GetAttribute("innerHTML");
                            if (txt != null && txt.ToLower().Contains("пропустить"))
                            {
                                we.Click();
                                System.Threading.Thread.Sleep(500);

                                break;
                            }
                        }
                    }

                    bool flOgrnPresent = false;
                    lastAction = "Получаем список организаций";
                    frm.logs.AppendToWorkLog(lastAction);

                    // Selects the organization in up to 10 rounds. Each round grants extra
                    // authorization if asked and clicks the sub-info block holding sett.OGRN; if
                    // the protection dialog follows, it confirms it and stops scanning that list.
                    // It then accepts a "принимаю" notice and tries the item-org list the same
                    // way. A match sets flOgrnPresent and ends the loop after the round; otherwise
                    // a "next" button is pressed if present.
                    for (int z = 0; z < 10; z++)
                    {
                        IWebElement element8 = FindElementById("grantAuthorization", 1);
                        if (element8 != null)
                        {
                            frm.logs.AppendToWorkLog("grantAuthorization - ДОПОЛНИТЕЛЬНОЕ ПОДТВЕРЖДЕНИЕ ПРАВ");
                            element8.Click();
                            System.Threading.Thread.Sleep(1000);
                        }

                        //проба найти список организаций чтобы сделать клик на нужную
                        wes = FindElementsByClass("sub-info", 10);
                        // FindElementsByClass with timeout 10 still returns at once with an empty
                        // collection when no list is shown, so this check does not wait.
                        if (wes != null && wes.Count > 0)
                        {
                            frm.logs.AppendToWorkLog("Получили список организаций:" + wes.Count);
                            foreach (IWebElement we in wes)
                            {
                                string sub_info_Str = we.GetAttribute("innerHTML").Trim();
                                frm.logs.AppendToWorkLog("Видим организацию:" + sub_info_Str);
                                if (sub_info_Str.Contains("ОГРН") && sub_info_Str.Contains(sett.OGRN))
                                {
                                    flOgrnPresent = true;
                                    we.Click();


                                    System.Threading.Thread.Sleep(500);

                                    //кликаем на кнопку дополнительных прав, но только если она есть
                                    IWebElement element88 = FindElementById("saveCookie", 1);
                                    if (element88 != null)
                                    {
                                        lastAction = "Защита соединения";
                                        element88.Click();

                                        System.Threading.Thread.Sleep(1000);
                                        IWebElement element0 = FindElementById("bContinue", 1);
                                        lastAction = "Продолжаем подключение";
                                        element0.Click();
                                        System.Threading.Thread.Sleep(2000);
                                        break;
                                    }
                                }
                            }

                        }
                        System.Threading.Thread.Sleep(1000);

                        //при любом входе может появиться новое окно Уведомление
                        ClickOnBtnWithText("btn-prime", "принимаю", null, 1);

                        //последний шанс, может проскочим
                        IReadOnlyCollection<IWebElement> elsCompany = FindElementsByClass("item-org", 10);
                        foreach (IWebElement elCompany in elsCompany)
                        {
                            string sub_info_Str = elCompany.GetAttribute("innerHTML").Trim();
                            if (sub_info_Str.Contains("ОГРН") && sub_info_Str.Contains(sett.OGRN))
                            {
                                frm.logs.AppendToWorkLog("нашли список организаций");
                                flOgrnPresent = true;
                                // The matching item is clicked through a fresh lookup by its own
                                // id attribute.
                                FindElementById(elCompany.GetAttribute("id"), 1).Click();
                                break;
                            }
                        }

                        if (flOgrnPresent) break;
                        //пробуем перейти дальше
                        IWebElement _btn = FindElementByClass("next", 1);
                        if (_btn != null)
                        {
                            _btn.Click();
                            System.Threading.Thread.Sleep(1000);
                        }
                    }

                    // Every path, including the early jump for an existing session, ends with
                    // CheckLogin. A failed check retries the whole login.
                    checkLogin:
                    RetVal rv = CheckLogin(sett);//проверка что все ок (уже без логина/пароля)
                    // The failure is logged with numThread and CheckLogin's detail and counts as
                    // one of the five attempts; after the fifth, the loop ends and the generic
                    // error text is returned.
                    if (rv.HasError)
                    {
                        frm.logs.AppendToWorkLog("Ошибка логина [" + numThread + "] " + rv.Message);
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }
                    else
                    {
                        frm.logs.AppendToWorkLog("Процедура логина выполенена без замечаний, проверка проведена успешно");
                    }

                    return "";
                }
                catch (Exception ex)
                {
                    // Any unexpected exception, such as a missing element during a click, costs
                    // one attempt after a one-second pause.
                    frm.logs.AppendToWorkLog("Ошибка логина " + ex.ToString());
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
            }

            return "ошибка логина";
        }

        /// <summary>
        /// Asks the portal to export the requests whose answer is not sent from the last month, and
        /// downloads the resulting file into the logs folder. After login it filters the registry,
        /// searches and presses the export button. It then polls the file registry until the export
        /// leaves the processing and queued states, and finally opens the download link until the
        /// file appears. Failures return a RetVal with an error text; success returns one with no
        /// error set.
        /// </summary>
        public RetVal DownLoadFile(Settings sett)
        {
            RetVal rv = new RetVal();

            if (_webDriver == null)
            {
                // The creation result is not checked. If creation failed, Login returns its
                // no-driver text and the method stops with an authorization error.
                CreateWebDriver(sett);
            }
            string login_err = Login(sett);
            if (!string.IsNullOrEmpty(login_err))
            {
                rv.SetError("Ошибка авторизации: " + login_err);
                return rv;
            }

            try
            {
                // Up to 10 attempts to open and filter the registry. A pass that throws, for
                // instance because the number field is missing, pauses a second and retries. A
                // pass that completes breaks out whether or not the status filter was confirmed.
                for (int numTry = 0; numTry < 10; numTry++)
                {
                    try
                    {
                        lastAction = "Обращение к реестру запросов";
                        _webDriver.Navigate().GoToUrl("https://my.dom.gosuslugi.ru/organization-cabinet/#!/debts/received-requests");
                        System.Threading.Thread.Sleep(1000);

                        CheckUvedoml();

                        lastAction = "Фильтрация...";
                        for (int i1 = 0; i1 < 10; i1++)
                        {
                            // Indexing [0] throws when the number field is absent, which sends
                            // control to the outer catch.
                            ReadOnlyCollection<IWebElement> _busyInput = _webDriver.FindElements(By.XPath("//input[@ng-model='vm.searchParameters.number']"));
                            if (!string.IsNullOrEmpty(_busyInput[0].GetAttribute("innerHTML")))
                            {
                                _busyInput[0].Clear();
                            }

                            //фильтр по статусу "Ответ не отправлен" и ограничение в 1 месяц
                            ReadOnlyCollection<IWebElement> _busyInput2 = _webDriver.FindElements(By.XPath("//multiselect2[@ng-model='vm.searchParameters.statuses']/div/ul/li/input"));
                            if (_busyInput2.Count == 1)
                            {
                                // The status input is used only when it is the single match and
                                // its id starts with "s2". When the match count differs from one,
                                // the round just pauses a second.
                                if (_busyInput2[0].GetAttribute("id").StartsWith("s2"))
                                {
                                    lastAction = "Выполняем фильтрацию";
                                    System.Threading.Thread.Sleep(300);
                                    _busyInput2[0].SendKeys("Ответ не отправлен");
                                    System.Threading.Thread.Sleep(300);
                                    _busyInput2[0].SendKeys(OpenQA.Selenium.Keys.Enter);
                                    System.Threading.Thread.Sleep(500);

                                    // The chip list is read right after Enter and before the date
                                    // is typed; this text is what confirms the filter at the end
                                    // of the round.
                                    string s2 = _webDriver.FindElements(By.XPath("//multiselect2[@ng-model='vm.searchParameters.statuses']/div/ul"))[0].GetAttribute("innerHTML");

                                    // The start date is typed as separate day, month and year keys
                                    // after Home moves the caret to the start of the field. Day 5
                                    // becomes "05" through PadLeft, and month 11 stays "11".
                                    DateTime dt1 = DateTime.Now.AddMonths(-1);

                                    ReadOnlyCollection<IWebElement> _busyInput3 = _webDriver.FindElements(By.XPath("//input[@ng-model='startAsString']"));
                                    if (_busyInput3.Count > 0)
                                    {
                                        _busyInput3[0].Click();
                                        System.Threading.Thread.Sleep(100);
                                        _busyInput3[0].SendKeys(OpenQA.Selenium.Keys.Home);
                                        System.Threading.Thread.Sleep(100);

                                        _busyInput3[0].SendKeys(dt1.Day.ToString().PadLeft(2, '0'));
                                        System.Threading.Thread.Sleep(100);

                                        _busyInput3[0].SendKeys(dt1.Month.ToString().PadLeft(2, '0'));
                                        System.Threading.Thread.Sleep(100);

                                        _busyInput3[0].SendKeys(dt1.Year.ToString());
                                        System.Threading.Thread.Sleep(500);
                                    }

                                    if (s2.Contains("Ответ не отправлен"))
                                    {
                                        //если фильтр прошел успешно - заходим
                                        frm.logs.AppendToWorkLog("Получение файла с запросами: фильтр установлен");
                                        break;
                                    }
                                }

                            }
                            else
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                        }

                        break;
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }



                //вводим значения в полях и нажимаем поиск
                lastAction = "Поиск";
                // This check is true whenever a browser exists, since FindElementsByClass returns
                // an empty collection rather than null when nothing matches; the click itself
                // retries up to 10 times.
                if (FindElementsByClass("btn-action-lg", 10) != null)
                {
                    lastAction = "Проводим поиск";
                    System.Threading.Thread.Sleep(1000);
                    ClickOnBtnWithText("btn-action-lg", "Найти");
                }

                try
                {
                    System.Threading.Thread.Sleep(1500);
                    ReadOnlyCollection<IWebElement> _busyInput = _webDriver.FindElements
                        (By.XPath("//div[@ng-show='vm.requests.length === 0']"));

                    // Only an exact "Отсутствуют результаты поиска" text in the empty-results
                    // block ends the method. Any exception while looking is ignored and the export
                    // goes on.
                    foreach (IWebElement _busyElement1 in _busyInput)
                    {
                        if (_busyElement1 != null && _busyElement1.Text == "Отсутствуют результаты поиска")
                        {
                            rv.SetError("В ГИС ЖКХ сейчас нет запросов для Вас. Попробуйте завтра, может пришлют новые запросы");
                            return rv;
                        }
                    }

                }
                catch
                {
                }



                //кнопка выгрузки
                lastAction = "Выгрузка запросов";
                if (FindElementsByClass("btn-action", 10) != null)
                {
                    lastAction = "Проводим выгрузку запросов";
                    ClickOnBtnWithText("btn-action", "выгрузить");
                }

                //проверка прав на выгрузку
                try
                {
                    // FindElement throws when no such span exists, so the error is reached only
                    // when a "недостаточно прав" message is on the page; the empty catch covers
                    // the normal case.
                    IWebElement elem = _webDriver.FindElement(By.XPath("//span[contains(text(), 'недостаточно прав')]"));
                    if (elem != null)
                    {
                        rv.SetError("У вашей учетной записи нет прав для получения списка запросов");
                        return rv;
                    }
                }
                catch
                {

                }

                System.Threading.Thread.Sleep(5000);


                lastAction = "Получаем файл с запросами";
                frm.logs.AppendToWorkLog(lastAction);
                for (int numTry = 0; numTry < 5; numTry++)//одна попытка = 0.5 часа
                {

                    string downItem = "";
                    DateTime dt0 = DateTime.Now;
                    // Each polling pass makes up to 180 rounds with about 11.5 seconds of pauses
                    // each (1.5 s after loading plus 10 s at the end). That is about 34.5 minutes
                    // before page-load time, which is the half hour noted on the outer loop.
                    for (int i = 0; i < 180; i++)
                    {
                        _webDriver.Navigate().GoToUrl("https://my.dom.gosuslugi.ru/organization-cabinet/#!/file/registry");
                        _webDriver.Navigate().Refresh();

                        CheckUvedoml();

                        System.Threading.Thread.Sleep(1500);

                        foreach (IWebElement webel in FindElementsByClass("btn-prime", 1))
                        {
                            // Any dialog whose prime button reads Закрыть is closed before the
                            // list is read; both the markup and the searched fragment are
                            // lowercased for the comparison.
                            if (webel.GetAttribute("innerHTML").ToLower().Contains("<span class=\"ng-binding\">Закрыть</span>".ToLower()))
                            {
                                webel.Click();
                                System.Threading.Thread.Sleep(1000);
                            }
                        }

                        //   <div class="" ng-show="!$parentScope.showProgress(rowData.guid)">ОРГАНИЗАЦИЯ</div>
                        {
                            // Only the first row of the file registry is read. A status without "в
                            // обработке" or "в очереди" ends the polling. An empty list leaves
                            // downItem unchanged, and the round pauses.
                            ReadOnlyCollection<IWebElement> _downItems = _webDriver.FindElements(By.XPath("//div[@ng-show='!$parentScope.showProgress(rowData.guid)']"));
                            if (_downItems.Count > 0)
                            {
                                downItem = _downItems[0].GetAttribute("innerHTML");
                                if (!downItem.ToLower().Contains("в обработке") && !downItem.ToLower().Contains("в очереди"))
                                {
                                    break; //файл найден
                                }
                                else
                                {

                                    DateTime dt1 = DateTime.Now;
                                    TimeSpan dtSpan = dt1 - dt0;

                                    // Only the minutes and seconds parts of the elapsed time are
                                    // shown: after 125 seconds, Minutes is 2 and Seconds is 5,
                                    // giving "2 мин. 5 сек".
                                    string txt = dtSpan.Seconds + " сек";
                                    if (dtSpan.Minutes >= 1)
                                        txt = dtSpan.Minutes + " мин. " + txt;

                                    lastAction = "Формируется выгрузка на стороне ГИС ЖКХ" +
                                        "\r\n" + "Ожидание составляет: " + txt + "." +
                                        "\r\n" + "Ожидаем ответ, таймаут не более 30 минут";
                                    frm.logs.AppendToWorkLog(lastAction);
                                    //файл формируется
                                    if (i % 10 == 0)
                                    {
                                        _webDriver.Navigate().GoToUrl("https://my.dom.gosuslugi.ru/organization-cabinet/#!/file/registry");
                                        _webDriver.Navigate().Refresh();
                                    }
                                }
                            }
                            System.Threading.Thread.Sleep(10000);
                        }

                    }
                    // After polling, a status with "ошибка" is a portal-side failure. Any status
                    // without "обработан", including an empty one when no row ever appeared, means
                    // the wait ran out.
                    if (downItem.ToLower().Contains("ошибка"))
                    {
                        rv.SetError("Не был получен файл, ошибка на стороне ГИС ЖКХ");
                        return rv;
                    }
                    else if (!downItem.ToLower().Contains("обработан"))
                    {
                        rv.SetError("Не был получен файл за ожидаемое время");
                        return rv;
                    }
                    else
                    {
                        lastAction = "Получаем реквизиты загрузки";
                        {
                            // All anchors are scanned for the export title. A match whose href
                            // contains "undefined" is kept, but the scan goes on, so a usable
                            // later link replaces it. The anchor text itself becomes the expected
                            // file name.
                            IReadOnlyCollection<IWebElement> _busyInput = _webDriver.FindElements(By.XPath("//a"));
                            string downloadLink = "";
                            string fileName = "";
                            foreach (IWebElement webel in _busyInput)
                            {
                                string txt = webel.GetAttribute("innerHTML");
                                if (txt.ToLower().Contains("выгрузка ответов на полученные запросы о наличии задолженности"))
                                {
                                    downloadLink = webel.GetAttribute("href");
                                    fileName = txt;
                                    if (!downloadLink.Contains("undefined"))
                                        break;
                                }
                            }

                            // Must match the download directory set in CreateWebDriver, because
                            // success is judged only by a file named after the link text appearing
                            // there.
                            string downloadedFullName = Path.Combine(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "logs"), fileName);
                            {
                                //каталог загрузок пользователя по умолчанию
                                string path_downloads_default = Environment.GetEnvironmentVariable("USERPROFILE") + @"\Downloads";

                                if (!string.IsNullOrEmpty(downloadLink))
                                {
                                    Thread.Sleep(1000);
                                    lastAction = "Скачиваем файл";
                                    // Removing an older copy first means the File.Exists checks
                                    // below can only succeed for the new download.
                                    if (File.Exists(downloadedFullName))
                                    {
                                        //старый файл сначала удаляем
                                        File.Delete(downloadedFullName);
                                    }


                                    // Up to 10 navigations to the link, each followed by about two
                                    // seconds of pauses, stopping as soon as the file exists in
                                    // the logs folder; exceptions during a try are ignored.
                                    for (int i_link_cnt = 0; i_link_cnt < 10; i_link_cnt++)
                                    {
                                        try
                                        {
                                            lastAction = "Загружаем файл:\r\n " + downloadLink;
                                            frm.logs.AppendToWorkLog(lastAction);


                                            _webDriver.Navigate().GoToUrl(downloadLink);
                                            System.Threading.Thread.Sleep(1000);
                                            //если попытка удачна - выходим
                                            if (File.Exists(downloadedFullName))
                                            {
                                                break;
                                            }


                                            string path_downloads = Path.Combine(path_downloads_default, fileName);
                                            if (File.Exists(path_downloads))
                                            {
                                                string err_str = "ссылка на файл найдена, но не в том каталоге: " + path_downloads;
                                                frm.logs.AppendToWorkLog(err_str);
                                            }
                                        }
                                        catch
                                        {
                                           
                                        }
                                        Thread.Sleep(1000);
                                    }
                                }
                                else
                                {
                                    lastAction = "ссылка на файл не найдена: " + _busyInput.Count;
                                    frm.logs.AppendToWorkLog(lastAction);
                                }

                                if (File.Exists(downloadedFullName))
                                {
                                    frm.logs.AppendToWorkLog("Файл получен успешно:" + Path.GetFileName(downloadedFullName));
                                    return rv; //ВЫХОД ОК (БЕЗ ОШИБОК)
                                }


                                rv.SetError("Ошибка: файл не загружен ");
                                return rv;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // lastAction is prefixed so the message says which step threw.
                rv.SetError("Ошибка: " + lastAction + " " + ex.Message);
            }
            return rv;
        }

        /// <summary>
        /// Clicks the first element of the class whose markup contains v_Txt, comparing in lower
        /// case, and reports whether anything was clicked. It makes up to try_cnt passes, each
        /// starting with CheckUvedoml, and pauses a second between empty passes but not after the
        /// last; a thrown exception also costs a pass and a second. When alt_Txt is given it is
        /// tried first, but the v_Txt scan still runs in the same pass, so two elements can be
        /// clicked. Example: try_cnt 1 gives one pass with no pause, and the default 10 waits up to
        /// about nine seconds.
        /// </summary>
        private bool ClickOnBtnWithText(string v_className, string v_Txt, string alt_Txt = null, int try_cnt = 10)
        {
            bool flClicked = false;
            for (int numTry = 0; numTry < try_cnt; numTry++)
            {
                CheckUvedoml();
                try
                {
                    // Passing try_cnt on as the timeout changes little: the collection normally
                    // comes back at once, possibly empty.
                    IReadOnlyCollection<IWebElement> btns = FindElementsByClass(v_className, try_cnt);

                    //сначала альтернативный текст, если задан
                    if (alt_Txt != null)
                    {
                        foreach (IWebElement btn in btns)
                        {
                            if (btn.GetAttribute("innerHTML").ToLower().Contains(alt_Txt.ToLower()))
                            {
                                flClicked = true;
                                btn.Click();
                                break;
                            }
                        }
                    }

                    foreach (IWebElement btn in btns)
                    {
                        if (btn.GetAttribute("innerHTML").ToLower().Contains(v_Txt.ToLower()))
                        {
                            flClicked = true;
                            btn.Click();
                            break;
                        }
                    }

                    if (flClicked) break;

                    if (numTry != try_cnt - 1)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                catch
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
            return flClicked;
        }

        /// <summary>
        /// Returns the element with this id, or null. FindElement throws when nothing matches, so
        /// each miss is swallowed and retried, with a one-second pause between tries but none after
        /// the last. Timeout 1 means a single immediate lookup; timeout 10 waits about nine
        /// seconds. A timeout of zero or less, or a null driver, gives null without a lookup.
        /// </summary>
        private IWebElement FindElementById(string id, int timeout = 1)
        {
            IWebElement element = null;
            for (int numTry = 0; numTry < timeout; numTry++)
            {
                if (_webDriver == null)
                {
                    return null;
                }

                try
                {
                    element = _webDriver.FindElement(By.Id(id));
                }
                catch
                {
                }

                if (element != null)
                {
                    return element;
                }

                if (numTry != timeout - 1)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike the single-element finders, FindElements returns an empty collection when nothing
        /// matches, so this normally returns on the first try, and timeout only matters when the
        /// call throws. It gives null only for a null driver, a timeout of zero or less, or a run
        /// of exceptions, so a caller that reads Count must also allow for null.
        /// </summary>
        private IReadOnlyCollection<IWebElement> FindElementsByClass(string className, int timeout = 1)
        {
            IReadOnlyCollection<IWebElement> elements = null;
            for (int numTry = 0; numTry < timeout; numTry++)
            {
                if (_webDriver == null)
                {
                    return null;
                }

                try
                {
                    elements = _webDriver.FindElements(By.ClassName(className));
                }
                catch
                {
                }

                if (elements != null)
                {
                    return elements;
                }

                if (numTry != timeout - 1)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
            return null;
        }

        /// <summary>
        /// Same retry pattern as FindElementById, matching by class name and returning the first
        /// matching element in document order.
        /// </summary>
        private IWebElement FindElementByClass(string className, int timeout = 1)
        {
            IWebElement element = null;
            for (int numTry = 0; numTry < timeout; numTry++)
            {
                if (_webDriver == null)
                {
                    return null;
                }

                try
                {
                    element = _webDriver.FindElement(By.ClassName(className));
                }
                catch
                {
                }

                if (element != null)
                {
                    return element;
                }

                if (numTry != timeout - 1)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
            return null;
        }

        //кол-во запросов, взятых в обработку
        public static int SendThreadCnt
        {
            // Counts entries whose value is "-" by walking the shared dictionary. Enumerating a
            // ConcurrentDictionary does not block other threads, so the figure may already be
            // stale when returned. Example: values "-", "417" and "-" give 2.
            get
            {
                int cnt = 0;
                foreach (KeyValuePair<string, string> kv in dict_links)
                {
                    if (kv.Value == "-")
                    {
                        cnt++;
                    }
                }
                return cnt;
            }
        }

        /// <summary>
        /// Загрузка списка полученных запросов
        /// </summary>
        /// <param name="sett"></param>
        /// <param name="filter">номер запроса для фильтра</param>
        /// <returns>в Val - кол-во новых запросов</returns>
        public RetVal LoadList(Settings sett, string filter = "")
        {
            // Refreshes the shared request list from the received-requests registry and returns
            // the number of newly seen hrefs in Val. It makes sure a browser and session exist,
            // then sets the status filter: answer not sent normally, answer sent in revoke mode.
            // It then searches, switches the page to 100 cards and reads their titles. New hrefs
            // enter dict_links as pending with their number, and hrefs already taken are counted
            // in dict_povtor. An empty search result returns Val as an empty string and no error.
            RetVal rv = new RetVal();
            IReadOnlyCollection<IWebElement> titles;
            int cntNew;
            try
            {
                if (_webDriver == null)
                {
                    // A browser that cannot be started ends the call with the creation error. The
                    // Login result here is not checked; the CheckLogin below decides whether to
                    // sign in again.
                    RetVal rvCreate = CreateWebDriver(sett);
                    if (rvCreate.HasError)
                    {
                        return rvCreate;
                    }
                    Login(sett);
                }

                //Если нужно, то входим в систему
                if (CheckLogin(sett).HasError)
                {
                    string login_err = Login(sett);
                    if (!string.IsNullOrEmpty(login_err))
                    {
                        rv.SetError("Ошибка авторизации: " + login_err);
                        return rv;
                    }
                }

                lastAction = "Обращение к реестру запросов";
                frm.logs.AppendToWorkLog(lastAction);
                _webDriver.Navigate().GoToUrl("https://my.dom.gosuslugi.ru/organization-cabinet/#!/debts/received-requests");
                _webDriver.Navigate().Refresh();
                System.Threading.Thread.Sleep(1000);

                CheckUvedoml();

                // Only logged: a page source containing this route is noted, and the run goes on.
                if (_webDriver.PageSource.Contains("#!/agreements/provider"))
                {
                    frm.logs.AppendToWorkLog("!!Содержит переход на уведомления agreements/provider");
                }

                // Up to 10 passes set the filter. A pass that throws, typically from indexing a
                // missing field, pauses and retries; a pass that finishes leaves the loop at once.
                for (int numTry = 0; numTry < 10; numTry++)
                {
                    try
                    {
                        lastAction = "Фильтрация...";
                        // With a filter, the request number is typed into the number field and
                        // submitted with Enter before the status filter is set.
                        if (!string.IsNullOrEmpty(filter))
                        {
                            ReadOnlyCollection<IWebElement> numInput = _webDriver.FindElements(By.XPath("//input[@ng-model='vm.searchParameters.number']"));
                            if (!string.IsNullOrEmpty(numInput[0].GetAttribute("innerHTML")))
                            {
                                numInput[0].Clear();
                            }
                            numInput[0].SendKeys(filter);
                            System.Threading.Thread.Sleep(100);
                            numInput[0].SendKeys(OpenQA.Selenium.Keys.Enter);
                            System.Threading.Thread.Sleep(500);
                        }

                        for (int i = 0; i < 10; i++)
                        {
                            ReadOnlyCollection<IWebElement> _busyInput = _webDriver.FindElements(By.XPath("//input[@ng-model='vm.searchParameters.number']"));
                            if (!string.IsNullOrEmpty(_busyInput[0].GetAttribute("innerHTML")))
                            {
                                _busyInput[0].Clear();
                            }

                            ReadOnlyCollection<IWebElement> _busyInput2 = _webDriver.FindElements(By.XPath("//multiselect2[@ng-model='vm.searchParameters.statuses']/div/ul/li/input"));
                            if (_busyInput2.Count == 1)
                            {
                                if (_busyInput2[0].GetAttribute("id").StartsWith("s2"))
                                {
                                    lastAction = "Выполняем фильтрацию";
                                    string statuses = _webDriver.FindElements(By.XPath("//multiselect2[@ng-model='vm.searchParameters.statuses']/div/ul"))[0].GetAttribute("innerHTML");

                                    // Normal mode first clears any status chip containing "ответ":
                                    // it presses End and then 20 backspaces 300 ms apart, six
                                    // seconds in all. It then selects "Ответ не отправлен" and
                                    // leaves the inner loop. Revoke mode adds "Ответ отправлен"
                                    // only when it is missing and does not break, so later rounds
                                    // see it present and only repeat the check.
                                    if (!Program.revoke)
                                    {
                                        frm.logs.AppendToWorkLog(lastAction + " [Ответ не отправлен]");
                                        if (statuses.ToLower().Contains("ответ"))
                                        {
                                            //стираем ранее выбранный статус
                                            _busyInput2[0].SendKeys(OpenQA.Selenium.Keys.End);
                                            for (int b = 0; b < 20; b++)
                                            {
                                                _busyInput2[0].SendKeys(OpenQA.Selenium.Keys.Backspace);
                                                System.Threading.Thread.Sleep(300);
                                            }
                                        }

                                        System.Threading.Thread.Sleep(300);
                                        _busyInput2[0].SendKeys("Ответ не отправлен");
                                        System.Threading.Thread.Sleep(1000);
                                        _busyInput2[0].SendKeys(OpenQA.Selenium.Keys.Enter);
                                        System.Threading.Thread.Sleep(1000);
                                        _busyInput2[0].SendKeys(OpenQA.Selenium.Keys.Tab);
                                        System.Threading.Thread.Sleep(500);
                                        break;
                                    }

                                    //режим отзыва - смотрим только отправленные ответы
                                    if (!statuses.Contains("Ответ отправлен"))
                                    {
                                        _busyInput2[0].SendKeys("Ответ отправлен");
                                        System.Threading.Thread.Sleep(300);
                                        _busyInput2[0].SendKeys(OpenQA.Selenium.Keys.Enter);
                                        System.Threading.Thread.Sleep(1000);
                                        _busyInput2[0].SendKeys(OpenQA.Selenium.Keys.Tab);
                                        System.Threading.Thread.Sleep(500);
                                    }
                                }
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                        }

                        break;
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }

                titles = null;
                // Up to 10 rounds of search and page-size change until the card count settles. A
                // count below 10, or exactly 100, is accepted; counts from 10 to 99 start another
                // round, so 7 cards are taken at once while 10 or 37 are retried. After the last
                // round, whatever titles were read are used.
                for (int numTry = 0; numTry < 10; numTry++)
                {
                    lastAction = "Поиск";
                    if (FindElementsByClass("btn-action-lg", 10) != null)
                    {
                        lastAction = "Проводим поиск " + (numTry + 1) + "/10";
                        frm.logs.AppendToWorkLog(lastAction);
                        System.Threading.Thread.Sleep(1000);
                        ClickOnBtnWithText("btn-action-lg", "Найти");
                    }

                    try
                    {
                        System.Threading.Thread.Sleep(1500);
                        ReadOnlyCollection<IWebElement> noResults = _webDriver.FindElements(By.XPath("//div[@ng-show='vm.requests.length === 0']"));
                        foreach (IWebElement noResult in noResults)
                        {
                            if (noResult != null && noResult.Text == "Отсутствуют результаты поиска")
                            {
                                // No results is a normal outcome here: Val becomes empty, the
                                // export button is pressed and notifications are closed before
                                // returning without an error.
                                rv.Val = "";
                                ClickOnBtnWithText("btn-action", "Выгрузить");
                                CheckUvedoml();
                                return rv;
                            }
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        lastAction = "Устанавливаем размер списка";
                        // Any exception while building the select or looking up the count element
                        // goes to the outer catch, which waits half a second and starts the next
                        // round.
                        SelectElement selCount = new SelectElement(FindElementById("count", 1));
                        try
                        {
                            selCount.SelectByText("100");
                        }
                        catch (Exception ex)
                        {
                            // A failure other than "element not interactable" takes the current
                            // cards as they are: exactly 10 starts another round, and any other
                            // count ends the rounds. A select that is not interactable falls
                            // through to the normal wait below.
                            if (!ex.Message.Contains("element not interactable"))
                            {
                                System.Threading.Thread.Sleep(1000);
                                titles = FindElementsByClass("register-card__header-title", 1);
                                if (titles.Count == 10)
                                {
                                    continue;
                                }
                                break;
                            }
                        }
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(500);
                        continue;
                    }

                    System.Threading.Thread.Sleep(1000);
                    // Re-reads the cards up to 10 times and stops at 100. A count of exactly 10
                    // adds a 200 ms pause; other counts are re-read at once.
                    for (int i = 0; i < 10; i++)
                    {
                        titles = FindElementsByClass("register-card__header-title", 1);
                        if (titles.Count == 10)
                        {
                            System.Threading.Thread.Sleep(200);
                        }
                        if (titles.Count == 100)
                        {
                            break;
                        }
                    }

                    if (titles.Count < 10 || titles.Count == 100)
                    {
                        break;
                    }
                }

                // titles stays null only when no round got as far as reading cards; the method
                // then returns without Val or an error set.
                if (titles == null)
                {
                    frm.logs.AppendToWorkLog("Пропускаем неверно сформированный список запросов, делаем повторную попытку");
                    return rv;
                }

                cntNew = 0;
                lastAction = "Проводим поиск запросов";
                frm.logs.AppendToWorkLog(lastAction);
                try
                {
                    foreach (IWebElement title in titles)
                    {
                        // Cards without an href, or whose href lacks "debt", are logged and
                        // skipped.
                        string href = title.GetAttribute("href");
                        if (string.IsNullOrWhiteSpace(href) || !href.Contains("debt"))
                        {
                            frm.logs.AppendToWorkLog("Пропускаем неверную ссылку:" + href);
                        }
                        else
                        {
                            string inner = title.GetAttribute("innerHTML");
                            if (!string.IsNullOrEmpty(inner))
                            {
                                // The number is the text between "№" and the next "<", trimmed:
                                // markup "Запрос № 4711 <span>" gives "4711". Without "№", IndexOf
                                // gives -1, posStart becomes 0, and the card is skipped.
                                int posStart = inner.IndexOf("№") + 1;
                                if (posStart > 0)
                                {
                                    int posEnd = inner.IndexOf("<", posStart);
                                    string num = inner.Substring(posStart, posEnd - posStart).Trim();

                                    // Only an href not yet in the shared map counts as new and is
                                    // added with its number as the pending value. An href that is
                                    // already pending (value not "-") is left alone and not
                                    // counted.
                                    if (!dict_links.ContainsKey(href))
                                    {
                                        cntNew++;
                                        dict_links.TryAdd(href, num);

                                        // dict_num_href is per instance and only feeds the debug log.
                                        // It records the first href seen for each number, so one
                                        // number arriving under two links gets logged.
                                        if (!dict_num_href.ContainsKey(num))
                                        {
                                            dict_num_href.Add(num, href);
                                        }
                                        else if (dict_num_href[num] != href)
                                        {
                                            frm.logs.AppendToWorkLog("отладка! пришла одна и та же заявка с несколькими разными ссылками. Заявка:" + num +
                                                ", была ссылка " + dict_num_href[num] + ", а пришла ссылка: " + href);
                                        }
                                    }
                                    else if (dict_links[href] == "-")
                                    {
                                        //запрос уже взят в обработку - считаем повторы
                                        if (!dict_povtor.ContainsKey(href))
                                        {
                                            dict_povtor.Add(href, 0);
                                        }
                                        dict_povtor[href] = dict_povtor[href] + 1;

                                        // On the fifth sighting as taken, the counter resets.
                                        // TryUpdate puts the number back only if the value is
                                        // still "-"; any other value is left unchanged.
                                        if (dict_povtor[href] >= 5)
                                        {
                                            dict_povtor[href] = 0;
                                            dict_links.TryUpdate(href, num, "-");
                                            frm.logs.AppendToWorkLog("Вернули на переобработку запрос после 10 попыток:" + num);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    frm.logs.AppendToWorkLog("Подгружено запросов:" + titles.Count +
                        (string.IsNullOrEmpty(filter) ? "" : " фильтр=" + filter) +
                        ", из них новых: " + cntNew);
                }
                catch (Exception ex)
                {
                    // A parsing failure records the error, but the count gathered so far still
                    // goes into Val and SendCntTotal below.
                    rv.SetError("ошибка парсинга:" + ex.Message);
                }

                SendCntTotal += cntNew;
                rv.Val = cntNew.ToString();
            }
            catch (Exception ex)
            {
                rv.SetError(ex.Message);
            }
            return rv;
        }

        //Закрывает уведомления и диалоги ГИС ЖКХ
        private void CheckUvedoml()
        {
            // Runs before each pass of ClickOnBtnWithText and after several page loads. It presses
            // at most one "просмотреть сообщения" action button, then at most one cancel button
            // reading "закрыть" or "не сохранять", pausing 1.5 s and 0.5 s after the respective
            // clicks.
            foreach (IWebElement webel in FindElementsByClass("btn-action"))
            {
                if (webel.GetAttribute("innerHTML").ToLower().Contains("просмотреть сообщения"))
                {
                    webel.Click();
                    System.Threading.Thread.Sleep(1500);
                    break;
                }
            }

            foreach (IWebElement webel in FindElementsByClass("btn-cancel"))
            {
                string txt = webel.GetAttribute("innerHTML");
                if (txt.ToLower().Contains("закрыть") || txt.ToLower().Contains("не сохранять"))
                {
                    webel.Click();
                    System.Threading.Thread.Sleep(500);
                    break;
                }
            }
        }

        /// <summary>
        /// Отправка одного ответа
        /// </summary>
        /// <param name="sett"></param>
        /// <param name="href"></param>
        /// <param name="num"></param>
        /// <returns>Текст с причиной завершения заявки</returns>
        public string SendOne(Settings sett, string href, string num)
        {
            // Processes one request and returns a text describing the outcome. It makes sure a
            // session exists and opens href until a cell with the request number shows. It then
            // reads the debt period and address cells into a DolgInfoClass and passes them to
            // PERFORM_ZAYV, retrying that call up to three times on exceptions.
            string txt = "";
            if (_webDriver == null)
            {
                // The creation result is ignored. With no browser, CheckLogin fails after its 20
                // rounds, and Login returns its no-driver text, which is reported as an
                // authorization error.
                CreateWebDriver(sett);
            }

            //Если нужно, то входим в систему
            if (CheckLogin(sett).HasError)
            {
                //перевхожу
                string login_err = Login(sett);
                if (!string.IsNullOrEmpty(login_err))
                {
                    txt += "Ошибка авторизации [" + numThread + "]: " + login_err + "\r\n";
                    return txt;
                }
            }

            try
            {
                // Up to 10 loads of the request page, each waiting up to 10 × 300 ms for a cell
                // containing num. If none appears, the run goes on with the page as loaded.
                for (int i = 0; i < 10; i++)
                {
                    _webDriver.Navigate().GoToUrl(href);
                    System.Threading.Thread.Sleep(500);

                    CheckUvedoml();

                    //Закрываем не сохраненные заявки
                    ReadOnlyCollection<IWebElement> _busyInput = _webDriver.FindElements(By.XPath("//span[contains(text(), 'Не сохранять')]"));
                    // When more than one "Не сохранять" span is present, the last one is clicked.
                    if (_busyInput.Count > 1)
                    {
                        _busyInput.Last().Click();
                    }
                    bool fl = false;
                    for (int it = 0; it < 10; it++)
                    {
                        // num is placed inside a single-quoted XPath literal, so it must not
                        // contain an apostrophe.
                        ReadOnlyCollection<IWebElement> zayvN = _webDriver.FindElements(By.XPath("//td[contains(text(), '" + num + "')]"));
                        if (zayvN.Count > 0)
                        {
                            fl = true;
                            break;
                        }
                        System.Threading.Thread.Sleep(300);
                    }
                    if (fl) break;
                }


                DolgInfoClass dc_gis = new DolgInfoClass();
                {
                    //получим информацию о запросе

                    //Получение периода задолженности
                    for (int i = 0; i < 10; i++)
                    {
                        // The period cell is split on spaces, and words 1 and 3 are parsed as
                        // dates in the current culture: a text shaped "с D1 по D2" yields D1 and
                        // D2. Without the cell, the round pauses and retries; after 10 such
                        // rounds, dt1 and dt2 stay as the new DolgInfoClass left them.
                        ReadOnlyCollection<IWebElement> elems = _webDriver.FindElements(By.XPath("//td[@ng-if='::vm.request.debtReq.debtPeriod']"));
                        if (elems.Count > 0)
                        {
                            string[] txt_splited = elems[0].Text.Trim().Split(' ');
                            string txt1 = txt_splited[1];
                            string txt2 = txt_splited[3];
                            dc_gis.dt1 = DateTime.Parse(txt1);
                            dc_gis.dt2 = DateTime.Parse(txt2);
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(500);
                            continue;
                        }

                        //Получение адреса (записывает в DC_GIS)
                        IReadOnlyCollection<IWebElement> elems2 = _webDriver.FindElements(By.XPath("//td[@class='ng-binding']"));
                        // Address cells are read only in a round where the period was found; an
                        // empty cell list waits and retries.
                        if (elems2 == null || elems2.Count == 0)
                        {
                            //контент не прогрузился
                            System.Threading.Thread.Sleep(500);
                            continue;
                        }
                        else
                        {
                            foreach (IWebElement el in elems2)
                            {
                                //Разделяем входящее значение - адрес на составные части
                                string txt00 = el.GetAttribute("innerHTML");
                                // A cell with at least four comma-separated parts is taken as the
                                // house address; cells with a comma but fewer parts are ignored.
                                if (txt00.Contains(','))//запятая только у адреса дома
                                {
                                    string[] txt_splited = txt00.Split(',');
                                    if (txt_splited.Length >= 4)//обязательно чтобы было определено и ул и дом
                                    {
                                        dc_gis.addr = txt00;
                                        frm.logs.AppendToWorkLog("Запрос:" + num + " Адрес:" + dc_gis.addr);
                                        // The same address under a different number ends SendOne
                                        // with an error text before any answer is given; the same
                                        // number again is accepted.
                                        if (!dict_addr_num.ContainsKey(dc_gis.addr))
                                        {
                                            dict_addr_num.Add(dc_gis.addr, num);
                                        }
                                        else if (dict_addr_num[dc_gis.addr] != num)
                                        {
                                            frm.logs.AppendToWorkLog("ошибка! один адрес в разных заявках. Адрес:" + dc_gis.addr +
                                            ", был в заявке " + dict_addr_num[dc_gis.addr] + ", а пришла заявка: " + num);
                                            txt = "ошибка! один адрес в разных заявках. Адрес:" + dc_gis.addr +
                                            ", был в заявке " + dict_addr_num[dc_gis.addr] + ", а пришла заявка: " + num;
                                            return txt;
                                        }


                                        string _quartNomer = "";
                                        // The flat part is derived from the last one to three
                                        // parts. If the last part carries a house marker (д., к.,
                                        // стр., литер), the spaces after the markers are removed
                                        // and the last space-separated token is kept when it
                                        // equals CompareClass.GetDigit of itself. For example, "д.
                                        // 7 12" becomes "д.7 12" and yields "12"; otherwise the
                                        // flat is empty.
                                        string quartNow = txt_splited[txt_splited.Length - 1].Trim();


                                        if (quartNow.Contains("д.") ||
                                            quartNow.Contains("к.") ||
                                            quartNow.Contains("стр.") ||
                                            quartNow.Contains("литер"))
                                        {
                                            //последняя часть адреса - дом, квартира может быть только в виде числа в конце
                                            string s1 = quartNow.Replace("д. ", "д.")
                                                    .Replace("к. ", "к.")
                                                    .Replace("стр. ", "стр.")
                                                    .Replace("литер ", "литер")
                                                    .Split(' ').Last();

                                            if (s1 == CompareClass.GetDigit(s1))
                                                _quartNomer = s1;
                                            else
                                                _quartNomer = "";
                                        }
                                        else
                                        {
                                            // Otherwise the flat is built from text. After a house
                                            // part, "…, д. 7, 12" gives quartNow "12", and the
                                            // prefix step below turns it into "кв.12", replacing
                                            // the assignment made inside this branch. A separate
                                            // flat part joins as "кв. 3" + "," + "ком. 2" into
                                            // "кв. 3,ком. 2". A room part whose predecessor has no
                                            // marker pulls in the part before that as well.
                                            if (!quartNow.Contains("кв."))
                                            {
                                                string quartPrev = txt_splited[txt_splited.Length - 2].Trim();
                                                if (quartPrev.Contains("д.") ||
                                                    quartPrev.Contains("к.") ||
                                                    quartPrev.Contains("стр.") ||
                                                    quartPrev.Contains("литер"))
                                                {
                                                    //квартира записана через запятую после дома
                                                    _quartNomer = quartNow;
                                                }
                                                else if (!quartPrev.Contains("кв."))
                                                {
                                                    if (quartPrev.Contains("ком"))//ком.12
                                                    {
                                                        string quartPrePrev = txt_splited[txt_splited.Length - 3].Trim();
                                                        quartNow = quartPrePrev + ", " + quartPrev + ", " + quartNow;
                                                    }
                                                }
                                                else
                                                {
                                                    //номер квартиры в отдельной ячейке
                                                    quartNow = quartPrev + "," + quartNow;
                                                }
                                            }

                                            // Any result not already starting with "кв" gets the
                                            // "кв." prefix, so a last part "12" becomes "кв.12"
                                            // while "кв. 12" is kept as it is.
                                            if (!quartNow.StartsWith("кв"))
                                            {
                                                quartNow = "кв." + quartNow;
                                            }
                                            _quartNomer = quartNow;
                                        }

                                        dc_gis.addrKV = _quartNomer;
                                        // The TransformKV form of the flat is what the spreadsheet
                                        // lookup in PERFORM_ZAYV compares.
                                        dc_gis.addrKV_tr = DolgInfoClass.TransformKV(dc_gis.addrKV);
                                    }
                                }
                                else if (!txt00.Contains('(') && txt00.Contains('-') && txt00.Split('-').Length == 5)//guid не содержит открывающей скобки
                                {
                                    dc_gis.addrGUID = txt00;
                                    dc_gis.addrGUID_tr = DolgInfoClass.TransformGUID(dc_gis.addrGUID);
                                }
                            }
                            // The first round that reaches the cell list ends the loop, whether or
                            // not an address or GUID was found.
                            break;
                        }
                    }
                }

                // Up to three calls. Only an exception leads to another try, and if all three
                // throw, the result stays empty.
                for (int l = 0; l < 3; l++)
                {
                    try
                    {
                        txt = PERFORM_ZAYV(href, num, sett, dc_gis);
                        frm.logs.AppendToWorkLog("[" + numThread + "] Запрос №" + num + ": " + txt);
                        break;
                    }
                    catch (Exception ex)
                    {
                        frm.logs.AppendToWorkLog("[" + numThread + "] Запрос №" + num + ": необходима повторная обработка " + ex.Message);
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                txt += "[" + numThread + "] Ошибка: " + lastAction + " " + ex.Message + "\r\n";
            }

            return txt;
        }

        /// <summary>
        /// Decides what the request page allows, acts on it and returns a text for the log. It
        /// waits for one of four markers: the add, send or revoke button, or an auto-answer notice.
        /// It then checks in order: no markers and no sent label gives "кнопки не найдены"; an
        /// auto-answer or an expired deadline ends the request; an answer already sent is revoked
        /// in revoke mode or else reported; and revoke mode skips everything else. Only then is the
        /// request looked up in the spreadsheet and counted, after which a prepared answer is sent
        /// and a new answer is added.
        /// </summary>
        private string PERFORM_ZAYV(string href, string num, Settings sett, DolgInfoClass dc_gis)
        {
            //Основная процедура обработки запроса

            string txt = "";

            //определяем действие на странице
            bool fl_send = false;//ответ сформирован, но не отправлен
            bool fl_find = false;//есть возможность добавить ответ
            bool fl_old = false; //ответ уже отправлен (можно отозвать)
            bool fl_Auto = false;//ответ был сформирован системой

            CheckUvedoml();
            // Up to 20 checks 500 ms apart, about ten seconds, for any of the four markers; the
            // sent label is read once afterwards without waiting.
            for (int i = 0; i < 20; i++)
            {
                ReadOnlyCollection<IWebElement> _busyInput = _webDriver.FindElements(By.XPath("//button[contains(text(), 'Добавить ответ')]"));
                ReadOnlyCollection<IWebElement> _busyInput2 = _webDriver.FindElements(By.XPath("//button[contains(text(), 'Отправить ответ')]"));
                ReadOnlyCollection<IWebElement> _busyInput3 = _webDriver.FindElements(By.XPath("//button[contains(text(), 'Отозвать ответ')]"));
                ReadOnlyCollection<IWebElement> _busyInput4 = _webDriver.FindElements(By.XPath("//div[contains(text(), 'Вашей организацией в установленный срок ответа на запрос')]"));

                fl_find = _busyInput.Count > 0;
                fl_send = _busyInput2.Count > 0;
                fl_old = _busyInput3.Count > 0;
                fl_Auto = _busyInput4.Count > 0;

                if (fl_find || fl_send || fl_old || fl_Auto)
                {
                    break;
                }
                System.Threading.Thread.Sleep(500);
            }

            ReadOnlyCollection<IWebElement> _busyInput5 = _webDriver.FindElements(By.XPath("//b[contains(text(), 'Ответ отправлен')]"));
            bool fl_Auto2 = _busyInput5.Count > 0;


            // No buttons, no sent label and no auto-answer notice means the page did not load as expected.
            if (!fl_find && !fl_send && !fl_old && !fl_Auto2 && !fl_Auto)
            {
                txt = "кнопки не найдены";
                return txt;
            }
            // The auto-answer notice takes precedence over any buttons that are also present.
            if (fl_Auto)
            {
                txt = "ГИС ЖКХ дала авто-ответ";
                return txt;
            }

            // A sent label with no buttons at all is reported as the answer deadline having
            // passed.
            if (!fl_find && !fl_send && !fl_old && fl_Auto2)
            {
                txt = "срок ответа вышел";
                return txt;
            }

            if (fl_old)
            {
                // In revoke mode, the first revoke button is pressed and confirmed with "Да", and
                // a possible OK notice is closed. The revoked text is returned even if the button
                // list is empty at this second look.
                if (Program.revoke)
                {
                    //если режим отозванных заявок - смотрим только их
                    ReadOnlyCollection<IWebElement> _busyInput6 = _webDriver.FindElements(By.XPath("//button[contains(text(), 'Отозвать ответ')]"));
                    if (_busyInput6.Count > 0)
                    {
                        _busyInput6[0].Click();
                        ClickOnBtnWithText("btn-action", "Да");

                        //после отзыва может появиться служебное окно, его надо подтвердить
                        ClickOnBtnWithText("btn-prime", "<span class=\"ng-binding\">ОК</span>", null, 1);
                    }
                    return "ответ отозван";
                }

                //получаем результат ранее отправленного ответа
                IWebElement webel_result_type = FindElementByClass("debtreq__result-type", 1);
                // Outside revoke mode, an earlier answer is only reported, with the portal's
                // result type when that element is present.
                if (webel_result_type != null)
                {
                    string s1 = webel_result_type.GetAttribute("innerHTML").Replace("Результат запроса:", "").Trim();
                    txt = "ответ был отправлен ранее - " + s1;
                }
                else
                {
                    txt = "ответ был отправлен ранее";
                }
                return txt;
            }


            if (Program.revoke)
            {
                return "пропускаем запрос";
            }

            //ищем запрос в файле с данными о задолженности
            bool fl_found = false;
            // FindRow looks for an exact match on period, transformed GUID and flat. When it
            // fails, FindNonClearRow searches again with the plain address as well. A hit there
            // goes to the manual log with its search message; no hit goes to the not-found log
            // with the portal's data.
            DolgInfoClass dc_found = CompareClass.FindRow(sett.XLSFileName, dc_gis.dt1, dc_gis.dt2, dc_gis.addrGUID_tr, dc_gis.addrKV_tr);
            if (dc_found == null)
            {
                DolgInfoClass dc_manual = CompareClass.FindNonClearRow(sett.XLSFileName, dc_gis.dt1, dc_gis.dt2, dc_gis.addrGUID_tr, dc_gis.addr, dc_gis.addrKV_tr);
                if (dc_manual != null)
                {
                    //найдено неоднозначное совпадение - на ручную обработку
                    frm.logs.AppendToManual("Запрос: " + num + " " + (dc_manual.search_msg + ":").PadRight(30) + dc_manual.GetOpis());
                }
                else
                {
                    frm.logs.AppendToNOTFound("Запрос: " + num + " " + dc_gis.dt1.ToShortDateString() + "-" + dc_gis.dt2.ToShortDateString() +
                        "     " + dc_gis.addrGUID + "  " + dc_gis.addr.PadRight(60) + ", [" + dc_gis.addrKV_tr + "]");
                }
            }
            else
            {
                fl_found = true;
                // The first match for a number is kept in the form's Predvar_FindLstNumbers; a
                // repeat leaves the stored match as it was but is still logged.
                if (!frm.Predvar_FindLstNumbers.ContainsKey(num))
                {
                    frm.Predvar_FindLstNumbers.Add(num, dc_found);
                }
                frm.logs.AppendToFound("Запрос: " + num + " " + dc_found.GetOpis());
            }

            // The shared processed counter is raised for every request that reaches the lookup,
            // found or not; Interlocked keeps increments from parallel workers from being lost.
            Interlocked.Increment(ref BusinessForm.cntProcessed);

            // A prepared but unsent answer is sent with the button sequence below and then
            // confirmed for up to 10 rounds. The sent label or a revoke button means success; a
            // Закрыть dialog means a portal fault and re-queues the request; otherwise the send is
            // tried again. No confirmation after 10 rounds also re-queues it. Execution then still
            // reaches the add-answer branch when that button was seen.
            if (fl_send)
            {
                //ответ был сформирован ранее, но не отправлен - отправляем
                IWebElement webel_result_type = FindElementByClass("debtreq__result-type", 1);
                string s_result = "";
                if (webel_result_type != null)
                {
                    string s1 = webel_result_type.GetAttribute("innerHTML").Replace("Результат запроса:", "").Trim();
                    s_result = "(" + s1 + ")";
                }
                txt = "ответ " + s_result + " был сформирован (и не отправлен) ранее, произвели отправку";

                ClickOnBtnWithText("btn-prime", "<span class=\"ng-binding\">ОК</span>", null, 1);
                ClickOnBtnWithText("btn-prime", "<span class=\"ng-binding\">Закрыть</span>", null, 1);
                ClickOnBtnWithText("btn-action", "Отправить ответ");
                System.Threading.Thread.Sleep(300);
                ClickOnBtnWithText("btn-prime", "<span class=\"ng-binding\">ОК</span>", null, 1);
                ClickOnBtnWithText("btn-action", "Да");
                System.Threading.Thread.Sleep(300);
                ClickOnBtnWithText("btn-prime", "<span class=\"ng-binding\">ОК</span>", "<span class=\"ng-binding\">Закрыть</span>");
                System.Threading.Thread.Sleep(500);

                bool fl_revokeBtn = false;
                fl_Auto2 = false;
                for (int i = 0; i < 10; i++)
                {
                    fl_Auto2 = _webDriver.FindElements(By.XPath("//b[contains(text(), 'Ответ отправлен')]")).Count > 0;
                    if (fl_Auto2) break;

                    //появление кнопки "Отозвать ответ" - признак успешной отправки
                    foreach (IWebElement webel in FindElementsByClass("btn-action", 10))
                    {
                        if (webel.GetAttribute("innerHTML").ToLower().Contains("Отозвать ответ".ToLower()))
                        {
                            fl_revokeBtn = true;
                            break;
                        }
                    }
                    if (fl_revokeBtn) break;

                    System.Threading.Thread.Sleep(500);

                    foreach (IWebElement webel in FindElementsByClass("btn-prime", 1))
                    {
                        if (webel.GetAttribute("innerHTML").ToLower().Contains("<span class=\"ng-binding\">Закрыть</span>".ToLower()))
                        {
                            // TryUpdate turns the entry back into its number only while it is "-",
                            // which makes the request pending again in dict_links; an entry that
                            // is missing or holds something else is left unchanged.
                            dict_links.TryUpdate(href, num, "-");
                            ClickOnBtnWithText("btn-prime", "<span class=\"ng-binding\">сохранить</span>", null, 1);
                            txt = "техническая ошибка у ГИС ЖКХ, запрос отправлен на переобработку";
                            return txt;
                        }
                    }

                    ClickOnBtnWithText("btn-action", "Отправить ответ", null, 1);
                    ClickOnBtnWithText("btn-prime", "<span class=\"ng-binding\">ОК</span>", null, 1);
                    ClickOnBtnWithText("btn-action", "Да");
                }

                if (!fl_revokeBtn && !fl_Auto2)
                {
                    txt = "проводили отправку, отладка поймала проблему, запрос отправлен на переобработку";
                    dict_links.TryUpdate(href, num, "-");
                    System.Threading.Thread.Sleep(500);
                }
            }

            // Adds a new answer in at most two rounds. Each round closes OK notices, presses
            // "Добавить ответ" and expects exactly two debtPresent radios. A different count
            // closes an OK notice, sets the "не найдена возможность" text and pauses a second in
            // the first round only. A radio branch that acts always returns, so the second round
            // runs only when the radios were missing or none matched.
            if (fl_find)
            {
                System.Threading.Thread.Sleep(300);
                ClickOnBtnWithText("btn-prime", "<span class=\"ng-binding\">ОК</span>", null, 1);
                for (int i = 0; i < 2; i++)
                {
                    ClickOnBtnWithText("btn-prime", "<span class=\"ng-binding\">ОК</span>", null, 1);
                    ClickOnBtnWithText("btn-action", "Добавить ответ");
                    System.Threading.Thread.Sleep(300);

                    //переключатель "задолженность есть/нет"
                    ReadOnlyCollection<IWebElement> debtPresent = _webDriver.FindElements(By.XPath("//input[@name='debtPresent']"));
                    if (debtPresent.Count == 2)
                    {
                        foreach (IWebElement radio in debtPresent)
                        {
                            // With a spreadsheet match, only the radio whose value is "true" is
                            // used; every other radio is skipped by the continue, so the no-debt
                            // branch below is reached only without a match.
                            if (fl_found)
                            {
                                if (radio.GetAttribute("value").ToLower() != "true")
                                {
                                    continue;
                                }

                                txt = "произвели отправку ПОЛОЖИТЕЛЬНОГО (задолженность найдена) ответа";
                                System.Threading.Thread.Sleep(300);
                                radio.Click();
                                System.Threading.Thread.Sleep(300);

                                //данные должника
                                _webDriver.FindElement(By.Name("lastName")).SendKeys(dc_found.famil);
                                // Name parts, SNILS and optional extra information come from the
                                // matched row. A missing field makes FindElement throw, which
                                // SendOne catches and answers with another call, up to three in
                                // all.
                                _webDriver.FindElement(By.Name("firstName")).SendKeys(dc_found.imja);
                                _webDriver.FindElement(By.XPath("//input[@ng-model='vm.debtPerson.middleName']")).SendKeys(dc_found.otch);
                                _webDriver.FindElement(By.XPath("//input[@ng-model='vm.debtPerson.snils']")).SendKeys(dc_found.SNILS);
                                if (!string.IsNullOrEmpty(dc_found.dopInfo))
                                {
                                    _webDriver.FindElement(By.Name("description")).SendKeys(dc_found.dopInfo);
                                }

                                //прикладываем документы из каталога с файлом данных
                                string filesDir = Path.GetDirectoryName(sett.XLSFileName);
                                ReadOnlyCollection<IWebElement> fileInputs = _webDriver.FindElements(By.XPath("//input[@type='file']"));
                                AttachFile(fileInputs, 0, filesDir, dc_found.fName1);
                                AttachFile(fileInputs, 1, filesDir, dc_found.fName2);
                                AttachFile(fileInputs, 2, filesDir, dc_found.fName3);

                                System.Threading.Thread.Sleep(1000);
                                ClickOnBtnWithText("btn-action", "Сохранить ответ");
                                System.Threading.Thread.Sleep(500);

                                // A message span after saving is returned as a portal error for
                                // the positive answer; the request is not re-queued in this case.
                                ReadOnlyCollection<IWebElement> errMessages = _webDriver.FindElements(By.XPath("//span[@ng-bind-html='message']"));
                                if (errMessages.Count > 0)
                                {
                                    txt = "ошибка отправки ПОЛОЖИТЕЛЬНОГО (задолженность найдена) ответа на стороне ГИС ЖКХ: " + errMessages[0].GetAttribute("innerHTML");
                                    return txt;
                                }

                                System.Threading.Thread.Sleep(500);
                                ClickOnBtnWithText("btn-action", "Отправить ответ");
                                System.Threading.Thread.Sleep(500);
                                ClickOnBtnWithText("btn-action", "Да");
                                System.Threading.Thread.Sleep(300);
                                ClickOnBtnWithText("btn-prime", "<span class=\"ng-binding\">ОК</span>", "<span class=\"ng-binding\">Закрыть</span>");
                                System.Threading.Thread.Sleep(300);

                                // Success is judged by a revoke button appearing within 10 checks
                                // about half a second apart. Without it, the request is re-queued
                                // and the confirmation text replaces the success text.
                                bool fl_revoked = false;
                                for (int x = 0; x < 10; x++)
                                {
                                    IReadOnlyCollection<IWebElement> btns = FindElementsByClass("btn-action", 10);
                                    fl_revoked = false;
                                    foreach (IWebElement btn in btns)
                                    {
                                        if (btn.GetAttribute("innerHTML").ToLower().Contains("Отозвать ответ".ToLower()))
                                        {
                                            fl_revoked = true;
                                            break;
                                        }
                                    }
                                    if (fl_revoked) break;
                                    System.Threading.Thread.Sleep(500);
                                }

                                if (!fl_revoked)
                                {
                                    System.Threading.Thread.Sleep(500);
                                    dict_links.TryUpdate(href, num, "-");
                                    txt = "не получили подтверждения от ГИС ЖКХ, запрос отправлен на переобработку";
                                }
                                return txt;
                            }

                            // Without a match, the false radio gives the no-debt answer: save,
                            // then up to 10 checks for the outcome, then up to 10 send attempts.
                            if (radio.GetAttribute("value").ToLower() == "false")
                            {
                                txt = "произвели отправку ответа 'Задолженность не найдена'";
                                System.Threading.Thread.Sleep(200);
                                radio.Click();
                                System.Threading.Thread.Sleep(300);
                                ClickOnBtnWithText("btn-action", "Сохранить ответ");
                                System.Threading.Thread.Sleep(1000);

                                // After saving, each check closes an OK notice. A message span
                                // returns the no-debt text at once; an alert text re-queues the
                                // request as a technical message; and a visible send button ends
                                // the checks and moves on to sending.
                                for (int z = 0; z < 10; z++)
                                {
                                    System.Threading.Thread.Sleep(300);
                                    ClickOnBtnWithText("btn-prime", "<span class=\"ng-binding\">ОК</span>", null, 1);

                                    if (_webDriver.FindElements(By.XPath("//span[@ng-bind-html='message']")).Count > 0)
                                    {
                                        return txt;
                                    }

                                    if (_webDriver.FindElements(By.ClassName("alert-flex__text")).Count > 0)
                                    {
                                        ClickOnBtnWithText("btn-prime", "<span class=\"ng-binding\">ОК</span>", "<span class=\"ng-binding\">Закрыть</span>", 1);
                                        dict_links.TryUpdate(href, num, "-");
                                        txt = "техническое сообщение отправки ГИС ЖКХ, запрос отправлен на переобработку";
                                        return txt;
                                    }

                                    if (_webDriver.FindElements(By.XPath("//button[contains(text(), 'Отправить ответ')]")).Count > 0)
                                    {
                                        break;
                                    }
                                }

                                bool fl_sent = false;
                                for (int x = 0; x < 10; x++)
                                {
                                    ClickOnBtnWithText("btn-action", "Отправить ответ", null, 1);
                                    System.Threading.Thread.Sleep(500);
                                    bool flOk = ClickOnBtnWithText("btn-prime", "<span class=\"ng-binding\">ОК</span>", null, 1);
                                    System.Threading.Thread.Sleep(300);
                                    // When there was no OK notice to click, "Да" is pressed and
                                    // the no-debt text is returned without checking the buttons.
                                    // Otherwise the action buttons are inspected and the first
                                    // relevant one in page order decides: send still offered means
                                    // not sent, and revoke offered means sent.
                                    if (!flOk)
                                    {
                                        ClickOnBtnWithText("btn-action", "Да", null, 1);
                                        System.Threading.Thread.Sleep(600);
                                        return txt;
                                    }

                                    ClickOnBtnWithText("btn-prime", "<span class=\"ng-binding\">ОК</span>", null, 1);
                                    IReadOnlyCollection<IWebElement> btns = FindElementsByClass("btn-action", 1);
                                    fl_sent = false;
                                    foreach (IWebElement btn in btns)
                                    {
                                        string btnTxt = btn.GetAttribute("innerHTML");
                                        if (btnTxt.ToLower().Contains("отправить ответ".ToLower()))
                                        {
                                            fl_sent = false;
                                            break;
                                        }
                                        if (btnTxt.ToLower().Contains("Отозвать ответ".ToLower()))
                                        {
                                            fl_sent = true;
                                            break;
                                        }
                                    }
                                    if (fl_sent) break;
                                    System.Threading.Thread.Sleep(500);
                                }

                                // Ten rounds without a revoke button re-queue the request with the
                                // confirmation text.
                                if (!fl_sent)
                                {
                                    dict_links.TryUpdate(href, num, "-");
                                    txt = "не получили подтверждения от ГИС ЖКХ, запрос отправлен на переобработку";
                                }
                                return txt;
                            }
                        }
                    }
                    else
                    {
                        ClickOnBtnWithText("btn-prime", "<span class=\"ng-binding\">ОК</span>", null, 1);
                        if (i < 1)
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                        txt = "не найдена возможность ответа Да/Нет";
                    }
                }
            }

            return txt;
        }

        //Прикладывает файл к ответу и ждет окончания его загрузки
        private void AttachFile(ReadOnlyCollection<IWebElement> fileInputs, int index, string filesDir, string fileName)
        {
            // An empty file name attaches nothing and returns at once. Otherwise the full path is
            // typed into the file input at index, which Selenium treats as an upload, but only if
            // the file exists; a missing file still costs the waits below. fileInputs must have
            // more than index elements.
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            string fullName = Path.Combine(filesDir, fileName);
            if (File.Exists(fullName))
            {
                fileInputs[index].SendKeys(fullName);
            }
            // After five seconds the upload is watched: while a btn-cancel reading "отмена" is
            // visible, the file counts as still uploading. Up to 100 one-second checks give a
            // limit of about 105 seconds per file.
            System.Threading.Thread.Sleep(5000);

            //пока видна кнопка "Отмена" - файл загружается
            for (int i = 0; i < 100; i++)
            {
                bool flUploading = false;
                ReadOnlyCollection<IWebElement> cancelBtns = _webDriver.FindElements(By.ClassName("btn-cancel"));
                if (cancelBtns.Count > 0)
                {
                    foreach (IWebElement btn in cancelBtns)
                    {
                        if (btn.Text.ToLower().Contains("отмена"))
                        {
                            flUploading = true;
                        }
                    }
                }
                if (!flUploading) break;
                System.Threading.Thread.Sleep(1000);
            }
        }
    }
}
