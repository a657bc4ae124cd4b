using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElteRo.Tests
{
    /// <summary>
    /// Starts the add-in as the host stand-in does and answers its dialogs as a user would.
    /// </summary>
    static class Host
    {
        public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "elte-ro-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly List<string> Shown = new List<string>();
        static readonly List<(string title, Action<Form> answer)> answers = new List<(string, Action<Form>)>();
        static readonly HashSet<Form> answered = new HashSet<Form>();
        static readonly Dictionary<Form, DateTime> firstSeen = new Dictionary<Form, DateTime>();
        // A WinForms timer ticks on the thread that made it, the one running the test.
        [ThreadStatic]
        static Timer timer;

        static Host()
        {
            // LocalApplicationData: log, temporary storage and saved sign-in go here.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            Directory.CreateDirectory(DataHome);
            // ApplicationData: Revit.ini adds the test textures to the texture search folders.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataHome);
            var ini = Path.Combine(DataHome, "Autodesk", "Revit", "Autodesk Revit 2021");
            Directory.CreateDirectory(ini);
            File.WriteAllText(Path.Combine(ini, "Revit.ini"), "[Directories]\nAdditionalRenderAppearancePaths=" + Data("textures") + "\n");
        }

        public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

        public static string Log => File.ReadAllText(Path.Combine(DataHome, "Fennorix", "log", "revit-exporter.log"));

        /// <summary>
        /// Runs a ribbon button's command, created by OnStartup, on a model file from the test data.
        /// </summary>
        public static Result Press(string buttonText, Document document)
        {
            var ribbon = new UIControlledApplication();
            Assert.Equal(Result.Succeeded, new Application().OnStartup(ribbon));
            var button = ribbon.Panels.SelectMany(p => p.Buttons).Single(b => b.Text == buttonText);
            var command = (IExternalCommand)Activator.CreateInstance(Assembly.LoadFrom(button.AssemblyName).GetType(button.ClassName), true);
            var message = "";
            var result = command.Execute(new ExternalCommandData(new UIApplication(new UIDocument(document))), ref message, new ElementSet());
            // Answers for windows the command did not show are dropped.
            answers.Clear();
            return result;
        }

        /// <summary>
        /// The next window titled so is answered by the action, from a timer on this thread.
        /// Answers for one title are used in the order given.
        /// </summary>
        public static void Answer(string title, Action<Form> answer)
        {
            answers.Add((title, answer));
            if (timer == null)
            {
                timer = new Timer { Interval = 50 };
                timer.Tick += (s, e) => Tick();
                timer.Start();
            }
        }

        static void Tick()
        {
            foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
            {
                // A window nobody answers is closed after a while, so a test fails instead of hanging.
                if (!firstSeen.ContainsKey(form))
                {
                    firstSeen[form] = DateTime.Now;
                }
                if (form.Modal && !answered.Contains(form) && DateTime.Now - firstSeen[form] > TimeSpan.FromSeconds(30))
                {
                    answered.Add(form);
                    Shown.Add("Unanswered " + form.Text + ": " + TextOf(form));
                    form.Close();
                }
                var index = answers.FindIndex(a => a.title == form.Text);
                if (!answered.Contains(form) && form.Visible && index >= 0)
                {
                    answered.Add(form);
                    Shown.Add(form.Text + ": " + TextOf(form));
                    var answer = answers[index].answer;
                    answers.RemoveAt(index);
                    answer(form);
                }
            }
        }

        public static string TextOf(Form form) =>
            string.Join("\n", All(form).OfType<Label>().Select(l => l.Text));

        static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static void Click(Form form, string buttonText) => All(form).OfType<Button>().First(b => b.Text == buttonText).PerformClick();

        public static void Type(Form form, string text) => All(form).OfType<TextBox>().First().Text = text;

        /// <summary>
        /// Pumps this thread's messages until the condition holds.
        /// </summary>
        public static void PumpUntil(Func<bool> condition, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out");
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }
    }
}
