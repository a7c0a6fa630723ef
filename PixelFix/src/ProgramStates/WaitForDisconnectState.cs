/*
 * Waits for the user to unplug the camera after its pixels were written, polling through
 * SetupCallback(500). While the device can still be opened it is closed again and polling
 * continues. Once opening fails, the state moves to WaitForReconnectState with the same test
 * pixels.
 */
using System.Collections.Generic;
using System.Drawing;
using TIS.Imaging;

namespace PixelFix.ProgramStates
{
    class WaitForDisconnectState : IProgramState
    {
        private DeviceInfo _deviceInfo;
        private List<Point> _testPixels;
        private IStateContext _ctx;

        public WaitForDisconnectState(DeviceInfo device, List<Point> testPixels)
        {
            _deviceInfo = device;
            _testPixels = testPixels;
        }

        public void Enter(IStateContext ctx)
        {
            _ctx = ctx;

            ctx.DisableFixButton();
            ctx.DisableSkipButton();
            ctx.UserMessage = string.Format(Properties.Resources.MessageDisconnect, _deviceInfo.Name);
            ctx.UIBackgroundColor = Color.Blue;
            ctx.SetupCallback(500);
        }

        public void Exit(IStateContext ctx)
        {
        }

        public IProgramState Callback(IStateContext ctx)
        {
            // A successful open means the camera is still attached.
            if (_deviceInfo.TryOpenDevice(ctx.ImagingControl))
            {
                // Device could still be opened. Dont't leave the device in an open state.
                ctx.ImagingControl.Device = "";
                ctx.SetupCallback(500);
                return null;
            }
            return new WaitForReconnectState(_deviceInfo, _testPixels);
        }

        /// <summary>
        /// Both buttons are ignored while waiting.
        /// </summary>
        public IProgramState SkipButtonPressed(IStateContext ctx)
        {
            return null;
        }

        public IProgramState FixButtonPressed(IStateContext ctx)
        {
            return null;
        }
    }
}
