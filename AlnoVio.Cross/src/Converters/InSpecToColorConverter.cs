/*
 * Supplies the color table that EnumToColorConverter uses for InSpecStatus values, keyed by each
 * enum member's name from ToString.
 */
using System.Collections.Generic;
using AlnoVio.Cross.Shared;
using Xamarin.Forms;
using AlnoVio.Core;

namespace AlnoVio.Cross.Converters
{
	/// <summary>
	/// In spec to color converter.
	/// </summary>
	public class InSpecToColorConverter : EnumToColorConverter
	{
		static Dictionary<string, Xamarin.Forms.Color> map;
		/// <summary>
		/// Gets the map.
		/// </summary>
		/// <value>The map.</value>
		protected override Dictionary<string, Xamarin.Forms.Color> Map {
			get {
				// Built once on first access and then shared by every instance through the static
				// field.
				if (map == null) {
					map = new Dictionary<string, Xamarin.Forms.Color> {
						{ InSpecStatus.notRecorded.ToString(),  Xamarin.Forms.Color.Black},
						{ InSpecStatus.outOfSpec.ToString(),    Colors.StatusFailureColor},
						{ InSpecStatus.specViolationHot.ToString(),   Colors.TempHotColor},
						{ InSpecStatus.specViolationCold.ToString(), Colors.TempColdColor}
					};
						
				}
				return map;
			}
		}
	}
}
