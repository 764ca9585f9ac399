/*
 * Extension methods that convert between ThermaPenBlueCommand and CommandType; in both directions
 * every input maps to Unknown.
 */
namespace AlnoVio.Core.Configurations.Bluetooth
{
    public static class ThermaPenBlueCommandConverter
    {

        public static CommandType ToCommandType(this ThermaPenBlueCommand command)
        {
            return CommandType.Unknown;
        }

        public static ThermaPenBlueCommand ToThermaPenBlueCommand(this CommandType command)
        {
            return ThermaPenBlueCommand.Unknown;
        }
    }
}
