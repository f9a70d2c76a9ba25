using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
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
            // Mono's file dialog falls back to the desktop folder when the folder it remembers is
            // gone, and without one it opens a message box that the dialog tests do not expect.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }

        public static Board Board { get { return Bench.Board; } }

        /// <summary>
        /// Drives the board's input pins and gives the sampler the time to see them.
        /// </summary>
        public static void Drive(byte levels)
        {
            Board.Drive(levels);
            Thread.Sleep(20);
        }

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
                Boxes(() => { d = Device.Current; Settle(); if (!d.IsConnected) d = new Device(); }, "OK");
                Until(() => d.IsConnected);
                return d;
            }
        }

        /// <summary>
        /// Runs action while a watcher answers each modal box in turn: a message box with the
        /// button of that text, a file dialog with that file. Returns the texts of the boxes.
        /// </summary>
        public static List<string> Boxes(Action action, params string[] answers)
        {
            var seen = new List<string>();
            var done = false;
            var watcher = new Thread(() =>
            {
                var handled = new Dictionary<Form, string>();
                while (!Volatile.Read(ref done))
                {
                    Thread.Sleep(100);
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        var type = f.GetType().Name;
                        if (!f.Visible || !f.IsHandleCreated || (type != "MessageBoxForm" && type != "DialogForm")) continue;
                        // A box still open after an answer is answered again.
                        string answer;
                        if (!handled.TryGetValue(f, out answer))
                        {
                            handled[f] = answer = answers[Math.Min(seen.Count, answers.Length - 1)];
                            lock (seen) seen.Add(type == "DialogForm" ? f.Text : Field<string>(f, "msgbox_text"));
                        }
                        f.BeginInvoke((MethodInvoker)(() =>
                        {
                            if (type == "MessageBoxForm") { Click(f, answer); return; }
                            f.Controls.OfType<ComboBox>().Last(c => c.GetType() == typeof(ComboBox)).Text = answer;
                            Click(f, f.Text.EndsWith("Import") ? "Open" : "Save");
                        }));
                    }
                }
            });
            watcher.Start();
            try { action(); }
            finally { Volatile.Write(ref done, true); watcher.Join(); }
            return seen;
        }

        /// <summary>
        /// A path in a new empty folder: a file dialog showing a folder with pictures in it can
        /// hang under Mono.
        /// </summary>
        public static string NewFile(string name)
        {
            return Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "weltanor-tests", Path.GetRandomFileName())).FullName, name);
        }

        static void Click(Control parent, string text)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is Button && c.Text.Replace("&", "") == text) ((Button)c).PerformClick();
                else Click(c, text);
            }
        }

        /// <summary>
        /// Pumps this thread's window messages until the device's event handlers are done: they
        /// run holding the device's lock and invoke on the windows' thread.
        /// </summary>
        public static void Settle()
        {
            var sync = Device.Current._sync;
            Until(() =>
            {
                if (!Monitor.TryEnter(sync)) return false;
                Monitor.Exit(sync);
                return true;
            });
        }

        /// <summary>
        /// Pumps this thread's window messages until cond holds.
        /// </summary>
        public static void Until(Func<bool> cond, int ms = 5000, [CallerLineNumber] int line = 0)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!cond())
            {
                Assert.True(DateTime.Now < end, "timed out waiting at line " + line);
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Runs body on a Dashboard opened on Device.Current, and closes it after.
        /// </summary>
        public static void Dashboard(Action<Controls.Dashboard> body)
        {
            Device.ToString();
            var form = new Controls.Dashboard();
            try
            {
                form.Show();
                Until(() => Status(form) == "Connected - " + Device.Current.Name);
                body(form);
            }
            finally
            {
                Settle();
                form.Close();
            }
        }

        public static string Status(Form form)
        {
            return Field<StatusStrip>(form, "statusStrip1").Items[0].Text;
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
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }
    }
}
