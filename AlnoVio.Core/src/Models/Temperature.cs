/*
 * A temperature value in Celsius or Fahrenheit that converts between the two, formats itself for
 * display and serializes itself in Fahrenheit. Degrees and Unit are fixed once constructed, and
 * each conversion returns a new Temperature.
 */
using System;
using System.Globalization;

namespace AlnoVio.Core.Models
{
    public class Temperature
    {
        /// <summary>
        /// Static, so one value is shared by every instance in the process.
        /// </summary>
        public static TemperatureUnit PreferredUnit { get; set; } = TemperatureUnit.Fahrenheit;
        /// <summary>
        /// Used only by ToString. Instances built by As, Fahrenheit or Celsius start again at 2.
        /// </summary>
        public int DecimalPlaces { get; set; } = 2;
        public double Degrees {  get; private set; }
        public TemperatureUnit Unit { get; private set; }
        public double UnitDegrees { get { return 0; } }

        public Temperature(double degrees, TemperatureUnit unit)
        {
            Degrees = degrees;
            Unit = unit;
        }

        public Temperature As(TemperatureUnit unit)
        {
            return new Temperature(Convert(Degrees, Unit, unit), unit);
        }

        public Temperature Fahrenheit { get { return new Temperature(Convert(Degrees, Unit, TemperatureUnit.Fahrenheit), TemperatureUnit.Fahrenheit); } }
        public Temperature Celsius { get { return new Temperature(Convert(Degrees, Unit, TemperatureUnit.Celsius), TemperatureUnit.Celsius); } }

        /// <summary>
        /// Celsius to Fahrenheit multiplies by 1.8 and adds 32, so 100 gives 212. Any pair of units
        /// other than these two directions, or the same unit twice, throws.
        /// </summary>
        private double Convert (double degrees, TemperatureUnit fromUnit, TemperatureUnit toUnit)
        {
            if (fromUnit == toUnit) return degrees;
            if (TemperatureUnit.Celsius == fromUnit && TemperatureUnit.Fahrenheit == toUnit) return (degrees * 1.8) + 32;
            // degrees is a double, so the division stays fractional: 50 gives 18 * 5 / 9 = 10.
            if (TemperatureUnit.Fahrenheit == fromUnit && TemperatureUnit.Celsius == toUnit) return (degrees - 32) * 5 / 9;
            throw new Exception(string.Format("Don't know how to convert {0} to {1} degrees.", fromUnit, toUnit));
        }

        public override string ToString()
        {
            // Uses the first letter of the unit's enum name as the suffix. With 2 places, 21.456
            // in Celsius shows "21.46°C".
            var unitString = String.Format("{0}", Unit).Substring(0, 1);
            var displayString = $"{Math.Round(Degrees, DecimalPlaces)}°{unitString}";
            return displayString;
        }

        /// <summary>
        /// Always given in Fahrenheit, in invariant culture, with at most two decimals. 20 Celsius
        /// gives "68" and 37.5 Celsius gives "99.5".
        /// </summary>
        public string Serialized { get { return Fahrenheit.Degrees.ToString("0.##", CultureInfo.InvariantCulture); } }

        /// <summary>
        /// Returns null instead of throwing when the text cannot be read. The invariant culture
        /// with NumberStyles.Any accepts thousands separators and surrounding spaces, with "." as
        /// the decimal point, so "1,000.5" gives 1000.5.
        /// </summary>
        public static Temperature Parse (string degrees, TemperatureUnit unit)
        {
            if (!Double.TryParse(degrees, NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
                return null;
            else
                return new Temperature(d, unit);
        }        
    }
}
