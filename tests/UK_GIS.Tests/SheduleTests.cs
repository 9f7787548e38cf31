/*
 * Drives SheduleForm by reflection: sets its private time picker, calls its private Set and Delete
 * click handlers, and checks a schtasks.txt file four directories above the GIS_SERVER path's
 * folder, where each task is one pipe-separated line.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace UK_GIS.Tests
{
    public class SheduleTests
    {
        // presses a button of the form; the MessageBox with schtasks' answer is closed by a timer of the test
        static void Press(SheduleForm form, string handler)
        {
            // A WinForms timer ticks only while this thread pumps messages, which a modal dialog
            // inside the handler does, so that dialog can be closed from the same thread.
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                // ToList takes a copy first, because closing a form changes Application.OpenForms
                // during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) f.Close();
            };
            timer.Start();
            typeof(SheduleForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
            timer.Stop();
        }

        [Fact]
        public void Set_makes_a_daily_auto_start_and_Delete_removes_it()
        {
            // Throws when GIS_SERVER is unset, since the directory of null is null and
            // Path.Combine refuses it.
            string tasks = Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("GIS_SERVER")), "..", "..", "..", "..", "schtasks.txt");
            using (var form = new SheduleForm())
            {
                var dtp = (DateTimePicker)typeof(SheduleForm).GetField("dtpTime", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                dtp.Value = DateTime.Today.AddHours(6).AddMinutes(30);

                Press(form, "btnSet_Click");
                // Single fails on zero or on several UK_GIS lines.
                string task = File.ReadAllLines(tasks).Single(l => l.StartsWith("UK_GIS|"));
                Assert.Equal("UK_GIS|DAILY|06:30|\"" + Application.ExecutablePath + "\" auto", task);

                Press(form, "btnDel_Click");
                Assert.DoesNotContain(File.ReadAllLines(tasks), l => l.StartsWith("UK_GIS|"));
            }
        }
    }
}
