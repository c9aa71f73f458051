using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenvaTo.Tests
{
    /// <summary>
    /// Runs Windows Forms work on one long-lived STA thread, as the program's own UI thread does,
    /// and reaches the program's private members where a job has no public door.
    /// </summary>
    internal static class Ui
    {
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        private static readonly List<Thread> Workers = new List<Thread>();

        static Ui()
        {
            Thread thread = new Thread(() => { foreach (Action action in Work.GetConsumingEnumerable()) action(); });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action action)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Work.Add(() => { try { action(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Pumps the message loop until the condition holds or the time runs out.
        /// </summary>
        public static bool Until(Func<bool> condition, int ms = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                if (condition()) return true;
                Thread.Sleep(20);
            }
            return condition();
        }

        /// <summary>
        /// Answers every message box that opens from now on with the given result.
        /// </summary>
        public static System.Windows.Forms.Timer Answer(DialogResult result)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
                    form.DialogResult = result;
            };
            timer.Start();
            return timer;
        }

        public static T Get<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            try { return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        /// <summary>
        /// Starts the program's context as Program.Main does, past the first run, on fresh stores.
        /// </summary>
        public static TrayAppContext NewApp(Action<AppSettings> change = null)
        {
            Reset();
            AppSettings settings = new AppSettings { FirstRunCompleted = true };
            if (change != null) change(settings);
            settings.Save();
            TrayAppContext app = new TrayAppContext();
            Workers.Add(Get<Thread>(Get<JokeBuffer>(app, "buffer"), "worker"));
            return app;
        }

        public static void Reset()
        {
            // A disposed app's buffer thread may still finish a download and save its stock; it
            // must end before the next test's files are made.
            foreach (Thread worker in Workers) worker.Join(60000);
            Workers.Clear();
            foreach (string file in new[] { AppInfo.SettingsFile, AppInfo.HistoryFile, AppInfo.FavoritesFile, AppInfo.BlockedFile, AppInfo.OfflineJokesFile, AppInfo.PreferenceProfileFile, AppInfo.UpdateStateFile })
                File.Delete(file);
        }

        public static string MciLog
        {
            get { string file = Environment.GetEnvironmentVariable("WINMM_STUB_LOG"); return File.Exists(file) ? File.ReadAllText(file) : ""; }
        }
    }
}
