/*
 * Supplies the color table that EnumToColorConverter uses for VisualProbeState values. Keys are
 * enum member names produced by string interpolation, which gives the same text as ToString.
 */
using System.Collections.Generic;
using AlnoVio.Core;
using AlnoVio.Cross.Shared;
using Xamarin.Forms;

namespace AlnoVio.Cross.Converters
{
	/// <summary>
	/// Probe state color converter.
	/// </summary>
	public class ProbeStateColorConverter : EnumToColorConverter
	{
		static Dictionary<string, Xamarin.Forms.Color> map;
		/// <summary>
		/// Gets the map.
		/// </summary>
		/// <value>The map.</value>
		protected override Dictionary<string, Xamarin.Forms.Color> Map {
			get {
				// Built lazily on first access and then shared by every instance through the
				// static field.
				if (map == null) {
					// Inactive, Current and Pending all use StatusNeutralColor, so only the
					// remaining states differ in color.
					map = new Dictionary<string, Xamarin.Forms.Color> {
						{ $"{VisualProbeState.Inactive}",			Colors.StatusNeutralColor },
						{ $"{VisualProbeState.Selected}",			Colors.StatusNeutralAlpha50 },
						{ $"{VisualProbeState.Current}",			Colors.StatusNeutralColor},
						{ $"{VisualProbeState.Taking}", 			Colors.TempHotColor},
						{ $"{VisualProbeState.Error}",		  		Colors.TempColdColor},
						{ $"{VisualProbeState.Completed}",		    Colors.StatusSuccessColor},
						{ $"{VisualProbeState.Pending}",			Colors.StatusNeutralColor}
					};
						
				}
				return map;
			}
		}
	}
}
