using System;
using System.Drawing;
using System.Windows.Forms;
using TIS.Imaging;

namespace PixelFix
{
    /// <summary>
    /// Lists the connected cameras; OK opens the chosen one on the imaging control.
    /// </summary>
    class SelectDevice : Form
    {
        private readonly ICImagingControl _ic;
        private readonly ListBox _devices = new ListBox() { Dock = DockStyle.Fill, DisplayMember = "Name" };

        public SelectDevice(ICImagingControl ic)
        {
            _ic = ic;
            Text = "Select Device";
            ClientSize = new Size(360, 240);
            StartPosition = FormStartPosition.CenterParent;

            var ok = new Button() { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
            var cancel = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
            var bar = new Panel() { Dock = DockStyle.Bottom, Height = 32 };
            bar.Controls.Add(ok);
            bar.Controls.Add(cancel);
            Controls.Add(_devices);
            Controls.Add(bar);
            AcceptButton = ok;
            CancelButton = cancel;

            _devices.Items.AddRange(ic.Devices);
            if (_devices.Items.Count > 0)
                _devices.SelectedIndex = 0;
            _devices.DoubleClick += (sender, e) => ok.PerformClick();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (DialogResult != DialogResult.OK)
                return;

            var device = _devices.SelectedItem as Device;
            try
            {
                _ic.Device = device.Name;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                e.Cancel = true;
            }
        }
    }
}
