using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TIS.Imaging;

namespace PixelFix.Tests
{
    /// <summary>
    /// Runs the program as Program.Main starts it, on its own UI thread, and works its window as
    /// a person does.
    /// </summary>
    public sealed class RunningProgram : IDisposable
    {
        private readonly Thread _thread;

        public RunningProgram()
        {
            Wait(() => OpenForm<Form>() == null ? this : null, "the forms of the test before to close");
            _thread = new Thread(Program.Main) { IsBackground = true };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            Window = Wait(() => OpenForm<MainForm>(), "the main window");
        }

        internal MainForm Window { get; private set; }

        public static T Wait<T>(Func<T> get, string what) where T : class
        {
            for (int i = 0; i < 1500; ++i)
            {
                var value = get();
                if (value != null)
                    return value;
                Thread.Sleep(20);
            }
            throw new TimeoutException(string.Format("Waited for {0}; open: {1}", what, string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + " '" + f.Text + "'"))));
        }

        /// <summary>
        /// A shown form of the type; a dialog that was closed may stay listed until disposed.
        /// </summary>
        public static T OpenForm<T>() where T : Form
        {
            try
            {
                return Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
            }
            catch (InvalidOperationException)
            {
                return null; // the UI thread changed the list meanwhile
            }
        }

        private T OnUI<T>(Func<T> get)
        {
            return (T)Window.Invoke(get);
        }

        public string Message
        {
            get { return OnUI(() => Window.UserMessage); }
        }

        public void WaitForMessage(string message)
        {
            Wait(() => Message == message ? message : null, "the message " + message + " (last: " + Message + ")");
        }

        public Button Button(string name)
        {
            return OnUI(() => (Button)Window.Controls.Find(name, true).Single());
        }

        /// <summary>
        /// Waits until the button is enabled, then clicks it; gives the text it showed.
        /// </summary>
        public string Press(string name)
        {
            var button = Button(name);
            var text = Wait(() => OnUI(() => button.Enabled ? button.Text : null), name + " enabled");
            Window.Invoke((Action)button.PerformClick);
            return text;
        }

        /// <summary>
        /// Waits for the device dialog and answers it with the camera.
        /// </summary>
        public void Choose(string camera)
        {
            var dialog = Wait(() => OpenForm<SelectDevice>(), "the device dialog");
            dialog.Invoke((Action)(() =>
            {
                var list = dialog.Controls.OfType<ListBox>().Single();
                list.SelectedItem = list.Items.Cast<Device>().First(d => d.Name == camera);
                ((Button)dialog.AcceptButton).PerformClick();
            }));
            Wait(() => OpenForm<SelectDevice>() == null ? dialog : null, "the device dialog to close");
        }

        /// <summary>
        /// Cancels the device dialog, which ends the program.
        /// </summary>
        public void Dispose()
        {
            var dialog = Wait(() => OpenForm<SelectDevice>(), "the device dialog");
            dialog.Invoke((Action)(() => ((Button)dialog.CancelButton).PerformClick()));
            if (!_thread.Join(20000))
                throw new TimeoutException("The program did not end");
        }
    }
}
