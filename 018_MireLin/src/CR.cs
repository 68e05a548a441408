/*
 * Keeps the camera and the raw HID device as shared static fields and opens them in order in
 * Initialize. The camera goes first, with flipping off and automatic exposure on. If it fails, an
 * error box is shown and false is returned before any HID object is created. Close releases only
 * the camera.
 */
using System.Windows;

namespace MireLin
{
    static class CR
    {
        public static RENRIVANCameraAccess.Camera Camera;
        public static RawHid serial;

        private struct Complex
        {
            public float r, i;
        }

        public static bool Initialize()
        {
            if (!ConnectToCamera())
            {
                MessageBox.Show("Camera not found. Is the microscope connected and powered? Try replugging USB and power to the microscope", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            serial = new RawHid();

            // If the first HID initialization fails, false is returned with no message, and serial
            // still holds the new object.
            if (!serial.Initialize("RENRIVAN Laser"))
            {
                return false;
            }
            serial.Initialize("RENRIVAN Laser");//second initialization needed, not sure why
            return true;
        }

        public static void Close()
        {
            if(Camera != null)
                Camera.Close();
        }

        static bool ConnectToCamera()
        {
            Camera = new RENRIVANCameraAccess.IDSuEye();
            if (Camera.Initialize(null))
            {
                Camera.SetFlip(false, false);               
                Camera.SetAutoExposureTime(true);              
                return true;
            }
            return false;
        }
    }
}
