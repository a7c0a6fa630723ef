using System;
using System.Drawing;
using System.Windows.Forms;
using PixelFix.ProgramStates;
using TIS.Imaging;

namespace PixelFix
{
    /// <summary>
    /// The live video with a status line and the Fix and Skip buttons below it. It runs the
    /// program states, starting with the device selection.
    /// </summary>
    class MainForm : Form, IStateContext
    {
        private readonly ICImagingControl _imagingControl = new ICImagingControl() { Dock = DockStyle.Fill };
        private readonly Label _status = new Label() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, BackColor = Color.Blue };
        private readonly Button _fixButton = new Button() { Name = "Fix", Dock = DockStyle.Right, Width = 120, Enabled = false };
        private readonly Button _skipButton = new Button() { Name = "Skip", Dock = DockStyle.Right, Width = 120, Enabled = false };
        private readonly Timer _callbackTimer = new Timer();
        private IProgramState _state;

        public MainForm()
        {
            Text = "Production PixelFix";
            ClientSize = new Size(800, 640);
            _status.Font = new Font(Font.FontFamily, 14);
            _fixButton.Text = Properties.Resources.ButtonFix;
            _skipButton.Text = Properties.Resources.ButtonNextCamera;

            var bar = new Panel() { Dock = DockStyle.Bottom, Height = 48 };
            bar.Controls.Add(_status);
            bar.Controls.Add(_skipButton);
            bar.Controls.Add(_fixButton);
            Controls.Add(_imagingControl);
            Controls.Add(bar);

            _fixButton.Click += (sender, e) => ChangeState(_state.FixButtonPressed(this));
            _skipButton.Click += (sender, e) => ChangeState(_state.SkipButtonPressed(this));
            _callbackTimer.Tick += (sender, e) =>
            {
                _callbackTimer.Stop();
                ChangeState(_state.Callback(this));
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _state = new SelectDeviceState();
            _state.Enter(this);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _callbackTimer.Stop();
            if (_state != null)
                _state.Exit(this);
            _state = null;
            base.OnFormClosing(e);
        }

        private void ChangeState(IProgramState next)
        {
            if (next == null || _state == null)
                return;
            _state.Exit(this);
            _state = next;
            _state.Enter(this);
        }

        /// <summary>
        /// Runs a change of the window on the UI thread, without waiting for it. A change that a
        /// state asked for is dropped when that state has been left in the meantime.
        /// </summary>
        private void OnUI(Action action)
        {
            if (!InvokeRequired)
            {
                action();
                return;
            }

            var state = _state;
            BeginInvoke((Action)(() =>
            {
                if (state == _state)
                    action();
            }));
        }

        #region IStateContext
        public ICImagingControl ImagingControl
        {
            get { return _imagingControl; }
        }

        public string UserMessage
        {
            get { return _status.Text; }
            set { OnUI(() => _status.Text = value); }
        }

        public Color UIBackgroundColor
        {
            get { return _status.BackColor; }
            set { OnUI(() => _status.BackColor = value); }
        }

        public Cursor UICursor
        {
            get { return Cursor; }
            set { OnUI(() => Cursor = value); }
        }

        public void DisableFixButton()
        {
            OnUI(() => _fixButton.Enabled = false);
        }

        public void ConfigureFixButton(bool enabled, string text)
        {
            ConfigureButton(_fixButton, enabled, text);
        }

        public void DisableSkipButton()
        {
            OnUI(() => _skipButton.Enabled = false);
        }

        public void ConfigureSkipButton(bool enabled, string text)
        {
            ConfigureButton(_skipButton, enabled, text);
        }

        private void ConfigureButton(Button button, bool enabled, string text)
        {
            OnUI(() =>
            {
                button.Enabled = enabled;
                button.Text = text;
            });
        }

        public void SetupCallback(int ms)
        {
            OnUI(() =>
            {
                _callbackTimer.Interval = ms;
                _callbackTimer.Start();
            });
        }

        public IWin32Window MainWindow
        {
            get { return this; }
        }

        public void ExitProgram()
        {
            OnUI(Close);
        }
        #endregion
    }
}
