/*
 * Implements IStateContext for tests of a single state. User messages and Fix button changes go
 * into a log, and every other UI call is ignored or gives a fixed value.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PixelFix.ProgramStates;
using TIS.Imaging;

namespace PixelFix.Tests
{
    /// <summary>
    /// Stands in for the main window to watch one state: records the messages and what the state
    /// does to the Fix button, frame by frame.
    /// </summary>
    internal class RecordingContext : IStateContext
    {
        private readonly List<string> _log = new List<string>();

        public RecordingContext(string camera)
        {
            ImagingControl = new ICImagingControl();
            ImagingControl.Device = camera;
        }

        public List<string> Log
        {
            // Returns a copy taken under the lock, so entries can be recorded while a test reads
            // the log.
            get { lock (_log) return _log.ToList(); }
        }

        private void Record(string entry)
        {
            lock (_log)
                _log.Add(entry);
        }

        public ICImagingControl ImagingControl { get; private set; }
        /// <summary>
        /// Reading always gives null, and each message set is appended to the log.
        /// </summary>
        public string UserMessage { get { return null; } set { Record(value); } }
        public Color UIBackgroundColor { get; set; }
        public Cursor UICursor { get; set; }
        public void DisableFixButton() { Record("Fix off"); }
        /// <summary>
        /// Only the enabled state is logged; the button text is dropped.
        /// </summary>
        public void ConfigureFixButton(bool enabled, string text) { Record(enabled ? "Fix on" : "Fix off"); }
        public void DisableSkipButton() { }
        public void ConfigureSkipButton(bool enabled, string text) { }
        public void SetupCallback(int ms) { }
        public IWin32Window MainWindow { get { return null; } }
        public void ExitProgram() { }
    }
}
