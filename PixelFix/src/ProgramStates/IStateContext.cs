using System.Drawing;
using System.Windows.Forms;
using TIS.Imaging;

namespace PixelFix.ProgramStates
{
    /// <summary>
    /// What a state may use of the main window; the states call it from the frame thread too.
    /// </summary>
    interface IStateContext
    {
        ICImagingControl ImagingControl { get; }
        string UserMessage { get; set; }
        Color UIBackgroundColor { get; set; }
        Cursor UICursor { get; set; }

        void DisableFixButton();
        void ConfigureFixButton(bool enabled, string text);
        void DisableSkipButton();
        void ConfigureSkipButton(bool enabled, string text);

        /// <summary>
        /// Calls the current state's Callback once after ms milliseconds.
        /// </summary>
        void SetupCallback(int ms);

        IWin32Window MainWindow { get; }
        void ExitProgram();
    }
}
