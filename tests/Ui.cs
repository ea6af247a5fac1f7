// Drives the program's windows as a user would: LedgerStore and MainForm are created as Program.Main
// does after the signed-distribution check, controls are found by their text or accessible name, and
// modal dialogs are answered in turn from a queue (a DialogResult for a message box, a path for a file
// dialog, an action for any other window).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using HouseholdLedger;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public sealed class Ui : IDisposable
{
    /// <summary>
    /// Each instance gets a fresh temp data folder, so tests share no ledger files.
    /// </summary>
    public readonly string Folder = Temp();
    public LedgerStore Store;
    public MainForm Form;
    /// <summary>
    /// Holds the text of every message box seen, in order. Last reads the newest one.
    /// </summary>
    public readonly List<string> Messages = new List<string>();
    /// <summary>
    /// Answers are used one per dialog, in the order dialogs are found. With an empty queue a
    /// message box gets Yes and other windows are closed.
    /// </summary>
    public readonly Queue<object> Answers = new Queue<object>();
    /// <summary>
    /// Failures inside Action answers are collected here and rethrown by Dispose, so they fail the
    /// test.
    /// </summary>
    readonly List<Exception> errors = new List<Exception>();
    /// <summary>
    /// A dialog stays open across many ticks, so each one is answered only once.
    /// </summary>
    readonly HashSet<Form> handled = new HashSet<Form>();
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread even while a modal dialog runs its own loop.
    /// That is how ShowDialog calls get answered.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 40 };

    /// <summary>
    /// With open false, a test can prepare files or static state before it creates MainForm itself.
    /// </summary>
    public Ui(Action<LedgerStore> seed = null, bool open = true)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // The pointer rests off the windows, so no hover card opens unless a test asks for one.
        Cursor.Position = new System.Drawing.Point(1399, 999);
        Store = new LedgerStore(Folder);
        // Saving before the form is built means the form loads the seeded data.
        if (seed != null) { seed(Store); Store.Save(); }
        timer.Tick += Answer; timer.Start();
        if (open) { Form = new MainForm(Store); Form.Show(); Pump(); }
    }
    public static string Temp() { var d = Path.Combine(Path.GetTempPath(), "ledger-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    void Answer(object sender, EventArgs e)
    {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
        {
            // Skips the main window, dialogs already answered, hidden windows and non-modal
            // windows. The message box form is matched by its type name because its type isn't
            // public.
            if (f == Form || handled.Contains(f) || !f.Visible || !f.Modal && f.GetType().Name != "MessageBoxForm") continue;
            // The update progress window is left alone; tests wait for it to close on its own.
            if (f is UpdateProgress) continue;
            handled.Add(f);
            object answer = Answers.Count > 0 ? Answers.Dequeue() : null;
            if (f.GetType().Name == "MessageBoxForm")
            {
                // The text is read from a non-public field by reflection. If the field is absent,
                // Convert.ToString(null) records "".
                Messages.Add(Convert.ToString(f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f)));
                // BeginInvoke runs the answer after this tick returns, inside the dialog's own
                // message loop.
                f.BeginInvoke(new Action(() => f.DialogResult = answer is DialogResult r ? r : DialogResult.Yes));
            }
            else if (answer is string path)
                f.BeginInvoke(new Action(() => { All<ComboBox>(f).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path; ((Button)f.AcceptButton).PerformClick(); }));
            else if (answer is Action<Form> act) f.BeginInvoke(new Action(() => { try { act(f); } catch (Exception x) { errors.Add(x); if (!f.IsDisposed) f.Close(); } }));
            else f.BeginInvoke(new Action(() => f.Close()));
        }
    }

    /// <summary>
    /// Runs the message loop for at least ms milliseconds and always at least once.
    /// </summary>
    public static void Pump(int ms = 50) { var end = DateTime.UtcNow.AddMilliseconds(ms); do { Application.DoEvents(); Thread.Sleep(5); } while (DateTime.UtcNow < end); }
    /// <summary>
    /// Pumps messages until done() holds, and throws TimeoutException after the given number of
    /// seconds.
    /// </summary>
    public static void Until(Func<bool> done, int seconds = 60) { var end = DateTime.UtcNow.AddSeconds(seconds); while (!done()) { if (DateTime.UtcNow > end) throw new TimeoutException(); Application.DoEvents(); Thread.Sleep(10); } }

    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        // Depth-first: a control is yielded before its children.
        foreach (Control c in root.Controls) { if (c is T t) yield return t; foreach (var inner in All<T>(c)) yield return inner; }
    }
    /// <summary>
    /// Matches on accessible name or text. First throws if nothing matches.
    /// </summary>
    public static T Named<T>(Control root, string name) where T : Control => All<T>(root).First(c => c.AccessibleName == name || c.Text == name);
    /// <summary>Brings the control's pages to the front, as a user does before using it.</summary>
    public static T Show<T>(T control) where T : Control { for (Control c = control; c != null; c = c.Parent) if (c is TabPage page && page.Parent is TabControl pages) pages.SelectedTab = page; Pump(); return control; }
    public static void Click(Control root, string text) { Show(Named<Button>(root, text)).PerformClick(); Pump(); }
    public static void Choose(ComboBox c, string item) { c.SelectedItem = c.Items.Cast<object>().First(i => Convert.ToString(i) == item); Pump(); }
    public static void Type(Control root, string name, string text) { Named<TextBox>(root, name).Text = text; Pump(); }
    public void Click(string text) => Click(Form, text);
    public void Type(string name, string text) => Type(Form, name, text);
    public void Tab(string page) => Show(All<TabPage>(Form).First(t => t.Text == page));
    /// <summary>
    /// Reads a non-public MainForm field by name. An unknown name makes GetField return null, and
    /// the call then throws NullReferenceException.
    /// </summary>
    public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    public string Last => Messages.Count == 0 ? "" : Messages[Messages.Count - 1];

    public void Dispose()
    {
        // The timer is stopped first so that no dialog gets answered during teardown. Errors from
        // dialog steps are thrown only after the form and store are disposed.
        timer.Stop(); timer.Dispose();
        if (Form != null && !Form.IsDisposed) { Form.Dispose(); }
        Store.Dispose(); Pump(20);
        if (errors.Count > 0) throw new AggregateException("a dialog's steps failed", errors);
    }
}
