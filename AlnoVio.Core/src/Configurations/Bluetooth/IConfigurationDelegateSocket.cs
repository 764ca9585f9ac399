namespace AlnoVio.Core.Configurations.Bluetooth
{
    /// <summary>
    /// The probe a socket (RFCOMM) configuration reports to.
    /// </summary>
    public interface IConfigurationDelegateSocket : IConfigurationDelegate
    {
    }
}
