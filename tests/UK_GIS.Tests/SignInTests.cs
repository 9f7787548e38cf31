/*
 * Each test starts a Stand with one user and signs in through SeleniumOperation, where an empty
 * string from Login means success. When the sign-in asks for a code, Answer plays the user on a
 * background thread: it waits for the code line from the Stand, polls for the visible dialog, then
 * fills it and presses OK on the UI thread.
 */
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace UK_GIS.Tests
{
    /// <summary>
    /// xUnit runs the test classes of one collection one after another, not in parallel.
    /// </summary>
    [Collection("portal")]
    public class SignInTests
    {
        // like the user: waits for the form, types the code from the stand-in's console and presses OK
        static Thread Answer<T>(Stand stand, string codeLine, string textBox) where T : Form
        {
            var th = new Thread(() =>
            {
                string code = stand.WaitLine(codeLine);
                T form = null;
                // Polls up to 600 times at 100 ms; if no form shows, form stays null and Invoke
                // throws on this thread.
                for (int i = 0; i < 600 && form == null; i++, Thread.Sleep(100))
                    form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.IsHandleCreated && f.Visible);
                // Controls must be touched on the thread that owns their handle, hence Invoke.
                form.Invoke((MethodInvoker)(() =>
                {
                    ((TextBox)typeof(T).GetField(textBox, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text = code;
                    ((Button)typeof(T).GetField("btnOk", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).PerformClick();
                }));
            }) { IsBackground = true };
            th.Start();
            return th;
        }

        // signs in "times" times in one browser, while every sign-in succeeds
        static string SignIn(string login, int times = 1)
        {
            BusinessForm form = Exchange.Form(login, null);
            var op = new SeleniumOperation(form);
            try
            {
                Settings sett = Exchange.Sett(form);
                Assert.False(op.CreateWebDriver(sett).HasError);
                string res = "";
                // Stops at the first non-empty result, so with times 2 the second Login runs in a
                // session that is already signed in.
                for (int i = 0; i < times && res == ""; i++)
                    res = op.Login(sett);
                return res;
            }
            finally
            {
                // Closes the browser even when an assertion fails.
                op.Close();
            }
        }

        [Fact]
        public void Login_in_a_session_already_signed_in_ends_with_CheckLogin()
        {
            using (new Stand(new[] { Stand.User("uk_user") }, new object[0]))
                Assert.Equal("", SignIn("uk_user", times: 2));
        }

        [Fact]
        public void The_SMS_code_typed_into_SMSForm_signs_in()
        {
            using (var stand = new Stand(new[] { Stand.User("sms_user", sms: true) }, new object[0]))
            {
                Thread user = Answer<SMSForm>(stand, "SMS code for sms_user:", "tbCode");
                Assert.Equal("", SignIn("sms_user"));
                // The helper thread has finished by the time sign-in returns.
                Assert.False(user.IsAlive);
            }
        }

        [Fact]
        public void The_code_typed_into_InputForm_passes_the_anomaly_notice()
        {
            using (var stand = new Stand(new[] { Stand.User("anomaly_user", anomaly: true) }, new object[0]))
            {
                Thread user = Answer<InputForm>(stand, "anomaly code for anomaly_user:", "tbInput");
                Assert.Equal("", SignIn("anomaly_user"));
                Assert.False(user.IsAlive);
            }
        }
    }
}
