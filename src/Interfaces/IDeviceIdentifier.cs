namespace Licensing.Interfaces
{
    /// <summary>
    /// Identifies the device a license is bound to. The application supplies its own implementation.
    /// </summary>
    public interface IDeviceIdentifier
    {
        /// <summary>
        /// Gets a stable identifier of the current device.
        /// </summary>
        string GetDeviceId();
    }
}
