/*
 * Holds a point in degrees and converts latitude to and from the Mercator y value, with radian
 * conversion constants shared by both formulas.
 */
using System;

namespace AcarsLib.SimObjects.BglReader.Utils
{
	public class Coordinates
	{
		public const double DEGTORAD = ( 2 * Math.PI / 360 );
		public const double DEGTORAD2 = ( DEGTORAD / 2 );
		public const double RADTODEG = ( 360 / ( 2 * Math.PI ) );
		public const double PI4 = (Math.PI / 4);

		public double LongitudeDeg;
		private double latitudeDeg;

		public Coordinates()
		{
		}

		public Coordinates( Coordinates src )
		{
			this.latitudeDeg = src.latitudeDeg;
			this.LongitudeDeg = src.LongitudeDeg;
		}

		public double LatitudeDeg
		{
			get { return latitudeDeg; }
			set { latitudeDeg = value; }
		}

		/// <summary>
		/// Returns ln(tan(pi/4 + lat/2)) in radians; latitude 0 gives 0, and values grow without
		/// bound near the poles.
		/// </summary>
		public static double LatDegToMercatory( double latDeg )
		{
			return Math.Log( Math.Tan( Coordinates.PI4 + latDeg * Coordinates.DEGTORAD / 2.0 ) );
		}

		/// <summary>
		/// Inverse of LatDegToMercatory: y 0 gives 2*(atan(1) - pi/4) = 0 degrees.
		/// </summary>
		public static double MercatoryToLatDeg( double mercY )
		{
			// Gudermannsche fkt.: gd(x) = arctan(sinh(x))
			return 2.0 * Coordinates.RADTODEG * (Math.Atan( Math.Exp( mercY ) ) - Coordinates.PI4);
		}
	}
}
