/*
 * Polls through SetupCallback(500) until the camera from the fix step can be opened again, then
 * starts PixelFixTestState with the same test pixels.
 */
using System.Collections.Generic;
using System.Drawing;
using TIS.Imaging;

namespace PixelFix.ProgramStates
{
    class WaitForReconnectState : IProgramState
    {
        private DeviceInfo _deviceInfo;
        private List<Point> _testPixels;

        public WaitForReconnectState(DeviceInfo deviceInfo, List<Point> testPixels)
        {
            _deviceInfo = deviceInfo;
            _testPixels = testPixels;
        }

        public void Enter(IStateContext ctx)
        {
            ctx.SetupCallback(500);
            ctx.DisableFixButton();
            ctx.DisableSkipButton();
            ctx.UserMessage = string.Format(Properties.Resources.MessageReconnect, _deviceInfo.Name);
            ctx.UIBackgroundColor = Color.Blue;
        }

        public void Exit(IStateContext ctx)
        {
        }

        public IProgramState Callback(IStateContext ctx)
        {
            // The device stays open, so the test state can start live video on it.
            if (_deviceInfo.TryOpenDevice(ctx.ImagingControl))
                return new PixelFixTestState(_testPixels);

            ctx.SetupCallback(500);
            return null;
        }

        /// <summary>
        /// Buttons do nothing; only reconnecting leaves this state.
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
