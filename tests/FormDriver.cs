using System.Reflection;
using System.Windows.Forms;
using Foldersweb;

namespace Tests;

// Drives form1 as a user does, on one UI thread that all form tests share (run the tests under
// Xvfb). Each Open is a start of the program in its own working folder.
public sealed class FormDriver : IDisposable
{
	private static Control host;
	public readonly form1 Form;

	static FormDriver()
	{
		using ManualResetEventSlim ready = new ManualResetEventSlim();
		Control control = null;
		Thread thread = new Thread(() =>
		{
			control = new Control();
			control.CreateControl();
			ready.Set();
			Application.Run();
		}) { IsBackground = true };
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		ready.Wait();
		host = control;
	}

	public FormDriver(string workingFolder)
	{
		Environment.CurrentDirectory = workingFolder;
		// Each run of the program starts with the window open.
		typeof(form1).GetField("closed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
		Form = UI(() => { form1 form = new form1(); form.Show(); return form; });
	}

	public static string Run(Func<form1, string> work)
	{
		using FormDriver driver = new FormDriver(Environment.CurrentDirectory);
		return driver.UI(() => work(driver.Form));
	}

	public T UI<T>(Func<T> work) => (T)host.Invoke(work);

	public void UI(Action work) => host.Invoke(work);

	public static T Get<T>(form1 form, string name) => (T)typeof(form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

	public T Get<T>(string name) => UI(() => Get<T>(Form, name));

	public void Set(string name, object value) => UI(() => typeof(form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value));

	public void Click(string button) => host.BeginInvoke(new Action(() => Get<Button>(Form, button).PerformClick()));

	// Calls an event handler of form1, as its control would.
	public void Invoke(string handler) => host.BeginInvoke(new Action(() => typeof(form1).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { null, EventArgs.Empty })));

	// Runs work on the UI thread without waiting, for work that opens a dialog.
	public void Post(Action work) => host.BeginInvoke(work);

	public void Menu(string item) => host.BeginInvoke(new Action(() => Get<ToolStripMenuItem>(Form, item).PerformClick()));

	// Waits for a run started with Click("btnGo") to end.
	public void WaitForRun(int seconds = 60)
	{
		DateTime end = DateTime.Now.AddSeconds(seconds);
		while (!UI(() => Get<Button>(Form, "btnGo").Enabled && !Get<bool>(Form, "_started")))
		{
			if (DateTime.Now > end)
				throw new TimeoutException("Generate did not end: " + UI(() => Get<TextBox>(Form, "txtLog").Text + " / open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(form => form.Text))));
			Thread.Sleep(200);
		}
		// The log box is refreshed once a second.
		Thread.Sleep(1500);
	}

	// Polls the condition on the UI thread: a handler goes on only after its dialog has closed.
	public bool WaitFor(Func<bool> condition)
	{
		for (int i = 0; i < 100 && !UI(condition); i++)
			Thread.Sleep(200);
		return UI(condition);
	}

	// Finds the dialog with this title, lets fill change it, and presses the button; gives the
	// text that the dialog showed.
	public string Answer(string title, string button, Action<Form> fill = null, int seconds = 20)
	{
		DateTime end = DateTime.Now.AddSeconds(seconds);
		while (DateTime.Now < end)
		{
			string text = UI(() =>
			{
				Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == title && form.Visible);
				if (dialog == null)
					return null;
				fill?.Invoke(dialog);
				string shown = string.Join("\n", dialog.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(field => field.FieldType == typeof(string)).Select(field => field.GetValue(dialog)));
				Controls(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
				return shown;
			});
			if (text != null)
				return text;
			Thread.Sleep(200);
		}
		throw new TimeoutException("No dialog " + title);
	}

	public static IEnumerable<Control> Controls(Control parent) => parent.Controls.Cast<Control>().SelectMany(control => new[] { control }.Concat(Controls(control)));

	public void Dispose()
	{
		UI(() => Form.Close());
		// The background loops end once they see the window closed.
		Thread.Sleep(500);
	}
}
