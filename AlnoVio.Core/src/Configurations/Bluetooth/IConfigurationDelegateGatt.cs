namespace AlnoVio.Core.Configurations.Bluetooth
{
    /// <summary>
    /// The probe a GATT configuration reports to.
    /// </summary>
    public interface IConfigurationDelegateGatt : IConfigurationDelegate
    {
    }
}
