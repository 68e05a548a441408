namespace RENRIVAN.HAL.M4
{
    /// <summary>
    /// Factory for IM4FlsCamera instances
    /// </summary>
    public class M4FlsCameraFactory
    {
        /// <summary>
        /// Called by M4 HALs to create an instance of IM4FlsCamera
        /// </summary>
        /// <param name="m4">The M4 instance for which to create a camera</param>
        /// <param name="deviceInfo">The deviceInfo for the camera</param>
        /// <returns>a new instance</returns>
        public M4FlsCamera Create(M4 m4, M4.M4DeviceInfo deviceInfo)
        {
            // Device info dictates whether this is an emulation or a production instance
            if (deviceInfo.IsEmulation)
            {
                // IsEmulation alone decides the type; an emulated device needs no camera device
                // path.
                return new M4EmulatedFlsCamera(m4, deviceInfo);
            }
            else
            {
                return new M4FlsCamera(m4, deviceInfo);
            }
        }
    }
}
