/*
 * Lets the user choose a camera and looks up the camera information, sensor settings and pixel
 * storage the fix needs. Enter schedules a callback, and Callback shows the device dialog;
 * cancelling exits the program. A lookup that returns null is reported, and the dialog is
 * scheduled again. Success moves to PixelFixState with the found settings and storage.
 */
using PixelFix.CameraConfiguration;
using PixelFix.PixelStorage;
using System;
using System.Windows.Forms;

namespace PixelFix.ProgramStates
{
    class SelectDeviceState : IProgramState
    {
        public void Enter(IStateContext ctx)
        {
            ctx.SetupCallback(10);
            ctx.DisableFixButton();
            ctx.DisableSkipButton();
        }

        public IProgramState Callback(IStateContext ctx)
        {
            using (SelectDevice selectDev = new SelectDevice(ctx.ImagingControl))
            {
                if (selectDev.ShowDialog(ctx.MainWindow) == DialogResult.Cancel)
                {
                    ctx.ExitProgram();
                    return null;
                }
                try
                {
                    // All three lookups are made from the device's internal interface object.
                    object o = ctx.ImagingControl.DeviceCurrent.GetInternalInterface<object>();

                    CameraInfo.ICameraInformation cameraInfo = CameraInfo.CameraInformation.Get(o);
                    if (cameraInfo == null)
                        throw new Exception("Unknown Camera");

                    ISensorSettings sensorSettings = SensorSettings.Get(cameraInfo);
                    if (sensorSettings == null)
                        throw new Exception("Unknown Sensor Type");

                    IPixelStorage pixelStorage = PixelStorage.PixelStorage.Get(o);
                    if (pixelStorage == null)
                        throw new Exception("Unknown Pixel Storage");

                    return new PixelFixState(sensorSettings, pixelStorage);
                }
                catch (Exception ex)
                {
                    // The error is shown and the dialog is scheduled again; returning null keeps
                    // this state active.
                    MessageBox.Show(string.Format(Properties.Resources.MessageNoPixelFixAvailableForDevice, ex.Message));
                    ctx.SetupCallback(100);
                }
                return null;
            }
        }

        public void Exit(IStateContext ctx)
        {
        }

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
