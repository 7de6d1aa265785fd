/*
 * Gives all tests one shared UI thread plus helpers. Run writes or deletes the settings file, then
 * posts the creation of a new Translator to that thread and runs the test body once the window is
 * shown. Get, Call and Static reach private members by reflection, while All, ClickButton and
 * Press drive controls. Dialog handles modal windows from a timer on the same thread, and Start,
 * Program, Key and ForegroundPid deal with outside processes and the X display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// Runs the program's own main window on a UI thread of its own, on the X display that ./run.sh test provides.
static class Ui {
    public static readonly string Exe = typeof(Translator).Assembly.Location;

    /// <summary>
    /// Reads the private static FilePath, so tests write and read the very file the window uses.
    /// </summary>
    public static readonly string Settings = (string)typeof(Translator).GetField("FilePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    // The window's own fields and methods, private as the program keeps them.
    public static T Get<T>(this Translator w, string name) { return (T)typeof(Translator).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w); }
    public static object Call(this Translator w, string name, params object[] args) { return typeof(Translator).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(w, args); }
    /// <summary>
    /// A null target works for static members because reflection ignores the instance for them.
    /// </summary>
    public static object Static(string name) { return ((Translator)null).Call(name); }

    /// <summary>
    /// Walks the control tree depth first, yielding each match before its children.
    /// </summary>
    public static IEnumerable<T> All<T>(this Control root) where T : Control { foreach (Control c in root.Controls) { if (c is T) yield return (T)c; foreach (var inner in c.All<T>()) yield return inner; } }
    public static void ClickButton(this Control root, string text) { root.All<Button>().First(b => b.Text == text).PerformClick(); }
    /// <summary>
    /// Invokes the protected OnKeyDown directly, so the control's key handling runs without real
    /// input or focus.
    /// </summary>
    public static void Press(Control control, Keys keys) { typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { new KeyEventArgs(keys) }); }
    public static string MessageText(Form box) { return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box); }

    // Calls open, which shows a modal dialog, and does act on that dialog once it is up; true when act closed it (else it is closed here).
    public static bool Dialog(Action open, Action<Form> act) {
        // The form count taken before open tells the timer when a new form has appeared. The timer
        // keeps firing on this thread while open blocks in its modal loop.
        int before = Application.OpenForms.Count; bool closed = false, closedByAct = false; ExceptionDispatchInfo error = null;
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (o, e) => {
            if (Application.OpenForms.Count <= before) return;
            timer.Dispose();
            var d = Application.OpenForms[Application.OpenForms.Count - 1];
            d.FormClosing += (s, a) => closed = true;
            // A failure in act is captured and rethrown after open returns, so it reaches the
            // test's own call.
            try { act(d); } catch (Exception x) { error = ExceptionDispatchInfo.Capture(x); }
            // closed is read before the fallback Close, which lets the return value tell the two
            // cases apart.
            closedByAct = closed;
            if (!closed) d.Close();
        };
        timer.Start(); open();
        error?.Throw();
        return closedByAct;
    }

    // Mono posts every await of a window to the thread that made the first control, so one UI thread serves all tests.
    static readonly Control Loop = StartLoop();
    static Control StartLoop() {
        Control loop = null; var ready = new ManualResetEventSlim();
        // A handle-owning control is created before Application.Run so that BeginInvoke on it
        // reaches this loop. ready keeps StartLoop waiting until that handle exists.
        var thread = new Thread(() => { loop = new Control(); loop.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.Wait();
        return loop;
    }

    public static void Run(Action<Translator> job, string settings = null) { Run(w => { job(w); return Task.CompletedTask; }, settings); }

    public static void Run(Func<Translator, Task> job, string settings = null) {
        Directory.CreateDirectory(Path.GetDirectoryName(Settings));
        if (settings == null) File.Delete(Settings); else File.WriteAllText(Settings, settings);
        ExceptionDispatchInfo error = null; var done = new ManualResetEventSlim();
        Loop.BeginInvoke(new Action(() => { try {
            var w = new Translator();
            // Whatever the job does, the window is closed and done is set, and any exception is
            // carried back to the test thread.
            w.Shown += async (o, e) => { try { await job(w); } catch (Exception x) { error = ExceptionDispatchInfo.Capture(x); } finally { w.Close(); done.Set(); } };
            w.Show();
        } catch (Exception x) { error = ExceptionDispatchInfo.Capture(x); done.Set(); } }));
        // Each test window gets two minutes.
        if (!done.Wait(120000)) throw new TimeoutException("the window did not close");
        error?.Throw();
    }

    public static async Task Until(Func<bool> done, Func<string> what, int seconds = 15) {
        // Polls every 100 ms, so the default 15 seconds gives 150 tries; what is only evaluated on
        // timeout.
        for (int i = 0; i < seconds * 10; i++) { if (done()) return; await Task.Delay(100); }
        throw new TimeoutException(what());
    }

    public static Process Start(string file, string args) { return Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }); }

    public static int Program(params string[] args) {
        // Only the exe path is quoted; the check arguments are joined with spaces as they are.
        using (var p = Start("mono", "\"" + Exe + "\" " + string.Join(" ", args))) {
            if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(string.Join(" ", args)); }
            return p.ExitCode;
        }
    }

    /// <summary>
    /// Maps the foreground window to its owning process id through the Native calls.
    /// </summary>
    public static uint ForegroundPid() { uint pid; Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out pid); return pid; }

    public static void Key(string keys) { using (var p = Start("xdotool", "key " + keys)) p.WaitForExit(); }
}
