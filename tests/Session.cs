using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorbeRel.Tests
{
    /// <summary>
    /// Runs the host (stubs/AcadHost) with the TORBEREL command as a user starts it, and drives the
    /// dialog from a WinForms timer on the host's thread. Message boxes are closed and their captions
    /// kept; a file dialog gets FileAnswer typed in, or is cancelled when it is null.
    /// </summary>
    internal sealed class Session
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "TorbeRel.Tests." + Guid.NewGuid().ToString("N"));
        public static string SettingsFile => Path.Combine(Dir, "TorbeRel", "settings.json");

        public List<string> Boxes { get; } = new List<string>();
        public string FileAnswer { get; set; }
        public string Output { get; private set; } = "";
        private Exception _failure;

        static Session()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        }

        /// <summary>
        /// Deletes the saved settings, so a test starts from none.
        /// </summary>
        public static void Reset() => File.Delete(SettingsFile);

        /// <summary>
        /// Writes a file of the test's own into the temp folder and returns its path.
        /// </summary>
        public static string WriteFile(string name, params string[] lines)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        public static Session Run(string drawing, Action<Session, SettingsForm> script, string fileAnswer = null)
        {
            var session = new Session { FileAnswer = fileAnswer };
            var thread = new Thread(() => session.Host(drawing, script));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "the host did not return");
            if (session._failure != null) throw new Exception("the dialog script failed", session._failure);
            return session;
        }

        private void Host(string drawing, Action<Session, SettingsForm> script)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            DateTime deadline = DateTime.Now.AddSeconds(30);
            var handled = new HashSet<Form>();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            // The tick only posts work: a Mono timer does not tick again while its handler runs, so
            // a script that opens a modal box must run outside it.
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (DateTime.Now > deadline)
                    {
                        _failure = _failure ?? new TimeoutException("the dialog stayed open");
                        form.Close();
                    }
                    else if (form.Visible && handled.Add(form))
                    {
                        form.BeginInvoke(new Action(() => Answer(form, script)));
                    }
                }
            };
            try
            {
                timer.Start();
                string[] args = drawing == null ? new[] { "TORBEREL" } : new[] { "TORBEREL", drawing };
                AcadHost.Program.Main(args);
            }
            catch (Exception ex)
            {
                _failure = ex;
            }
            finally
            {
                timer.Dispose();
                Console.SetOut(console);
                Output = output.ToString();
            }
        }

        private void Answer(Form form, Action<Session, SettingsForm> script)
        {
            try
            {
                if (form is SettingsForm settingsForm)
                {
                    script(this, settingsForm);
                }
                else if (form.GetType().Name == "DialogForm" && FileAnswer != null)
                {
                    Boxes.Add(form.Text);
                    All<ComboBox>(form).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = FileAnswer;
                    ((Button)form.AcceptButton).PerformClick();
                }
                else
                {
                    Boxes.Add(form.Text);
                    form.Close();
                }
            }
            catch (Exception ex)
            {
                _failure = ex;
                form.Close();
            }
        }

        private static IEnumerable<T> All<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T match) yield return match;
                foreach (T inner in All<T>(child)) yield return inner;
            }
        }
    }

    /// <summary>
    /// Reaches the dialog's controls by their field names, as the user reaches them on screen.
    /// </summary>
    internal static class FormControls
    {
        public static T Get<T>(this SettingsForm form, string name) where T : Control =>
            (T)typeof(SettingsForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// Brings the control's tab to the front and clicks it.
        /// </summary>
        public static void Press(this SettingsForm form, string name)
        {
            var control = form.Get<Control>(name);
            Control page = control;
            while (!(page is TabPage) && page != null) page = page.Parent;
            if (page != null) form.Get<TabControl>("tabControl").SelectedTab = (TabPage)page;
            if (control is Button button) button.PerformClick();
            else ((RadioButton)control).PerformClick();
        }
    }
}
