using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WeltaNor.Stubs;
using Xunit;


namespace WeltaNor.Tests
{
    /// <summary>
    /// The test bench: the stand-in board with a blank EEPROM of this run's own, Device.Current
    /// started on it, and the hands that close modal boxes and wait for the UI.
    /// </summary>
    static class Bed
    {
        static Bed()
        {
            Environment.SetEnvironmentVariable("WELTANOR_EEPROM", Path.Combine(Path.GetTempPath(), "weltanor-tests", Guid.NewGuid() + ".bin"));
        }

        public static Board Board { get { return Bench.Board; } }

        /// <summary>
        /// Device.Current, started again when a test disposed it; a blank board's re-configure box is
        /// closed here.
        /// </summary>
        public static Device Device
        {
            get
            {
                if (Board.IsPlugged == false) Board.Plug();
                Device d = null;
                Boxes(() => { d = Device.Current; if (!d.IsConnected) d = new Device(); }, "OK");
                Until(() => d.IsConnected);
                return d;
            }
        }

        /// <summary>
        /// Runs action while a watcher answers each message box with the next of buttons; returns
        /// the texts of the boxes.
        /// </summary>
        public static List<string> Boxes(Action action, params string[] buttons)
        {
            var seen = new List<string>();
            var done = false;
            var watcher = new Thread(() =>
            {
                var handled = new HashSet<Form>();
                while (!Volatile.Read(ref done))
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        if (handled.Contains(f) || !f.GetType().Name.StartsWith("MessageBox") || !f.IsHandleCreated) continue;
                        handled.Add(f);
                        var text = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
                        var button = buttons[Math.Min(seen.Count, buttons.Length - 1)];
                        lock (seen) seen.Add((string)text);
                        f.BeginInvoke((MethodInvoker)(() => Click(f, button)));
                    }
                    Thread.Sleep(20);
                }
            });
            watcher.Start();
            try { action(); }
            finally { Volatile.Write(ref done, true); watcher.Join(); }
            return seen;
        }

        static void Click(Control parent, string text)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is ButtonBase && c.Text.Replace("&", "") == text) ((Button)c).PerformClick();
                else Click(c, text);
            }
        }

        /// <summary>
        /// Pumps this thread's window messages until cond holds.
        /// </summary>
        public static void Until(Func<bool> cond, int ms = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!cond())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        public static ToolStripMenuItem Menu(Form form, params string[] path)
        {
            ToolStripItemCollection items = form.MainMenuStrip.Items;
            ToolStripMenuItem item = null;
            foreach (var p in path)
            {
                item = items.OfType<ToolStripMenuItem>().First(i => i.Text.Replace("&", "") == p);
                items = item.DropDownItems;
            }
            return item;
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }
    }
}
