using System.Collections.Generic;

namespace AcarsLib.SimObjects.BglReader.Utils
{
    /// <summary>
    /// Container for a small random portion of reading from a subsection
    /// </summary>
    public class BglData
    {
        /// <summary>
        /// The file offset of this data portion
        /// </summary>
        public long FileOffset { get; set; }

        /// <summary>
        /// The field name that this data portion represents
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// The size of the data
        /// </summary>
        public int DataSize { get; set; }

        /// <summary>
        /// The data in its string form
        /// </summary>
        public List<string> InterpretedData { get; set; }

        /// <summary>
        /// Whether or not this is a subheader
        /// </summary>
        public bool IsSubHeader { get; set; }

        /// <summary>
        /// Retrieves the real INTEGER of a double or float.
        /// </summary>
        public static int INT(double d)
        {
            // Truncates toward zero: 2.7 gives 2, -2.7 gives floor −3 then +1 = −2. An exact
            // negative integer like −3 comes out as −2.
            int i = (int)System.Math.Floor(d);
            if (System.Math.Sign(d) < 0) i++;
            return i;
        }

        /// <summary>
        /// Converts Deg to DMS by INT() obtained dWhole, minutes separated out and the diff is seconds (decimal .value)
        /// </summary>
        public static int DegToParts(double dDeg, out int minutes, out double seconds)
        {

            // Works on the absolute value and reapplies the sign only to the degrees, so minutes
            // and seconds are always non-negative.
            int sign = System.Math.Sign(dDeg);
            double temp = System.Math.Abs(dDeg);
            int whole = INT(temp);
            double dTempMin = (temp - whole) * 60;

            int min = INT(dTempMin);
            double dSec = (dTempMin - min) * 60;

            int result;
            // Seconds that round to 60.0 at one decimal are carried into minutes, and 60 minutes
            // into degrees, so 59.97" never prints as 60.0.
            if (string.Format("{0:00.0}", dSec) == "60.0")
            {
                dSec = 0.0;
                min = min + 1;
                if (min == 60)
                {
                    min = 0;
                    whole = whole + 1;
                    // Degrees wrap to 0 at 360 after a carry.
                    if (whole == 360)
                    {
                        whole = 0;
                    }
                }
                // The sign is taken from the input, so −0.99999° carries to −1.
                result = whole * sign;

            }
            else
            {
                result = whole * sign;
            }

            minutes = min;
            seconds = dSec;
            return result;
        }

        /// <summary>
        /// This is the tricky one, since meter and feet are expressed in a single number/control.
        /// </summary>
        public static string MeterFeets(double meterValue)
        {
            return string.Format("{0} m / {1} ft", Utility.DoubleToString(meterValue, 2),
                Utility.DoubleToString(Utility.MeterToFeet(meterValue), 0));
        }

        /// <summary>
        /// This is the tricky one, since kilometres and nautical miles are expressed in a single number/control.
        /// </summary>
        public static string MeterNauticals(double meterValue)
        {
            return string.Format("{0} km / {1} NM", Utility.DoubleToString(meterValue / 1000, 2),
                Utility.DoubleToString(Utility.MeterToNauticalMile(meterValue), 1));
        }

        /// <summary>
        /// Convert heading string.
        /// </summary>
        public static string Heading(double headingValue)
        {
            return Utility.DoubleToString(headingValue, 1);
        }

        /// <summary>
        /// Convert pitch.
        /// </summary>
        public static string Pitch(double pitchValue)
        {
            return Utility.DoubleToString(pitchValue, 2);
        }

        /// <summary>
        /// Convert bank.
        /// </summary>
        public static string Bank(double bankValue)
        {
            return Utility.DoubleToString(bankValue, 2);
        }

        /// <summary>
        /// Convert width angle.
        /// </summary>
        public static string WidthAngle(double angleValue)
        {
            return Utility.DoubleToString(angleValue, 2);
        }

        /// <summary>
        /// Convert the value for magnetic variation.
        /// FSX store it as negative.
        /// </summary>
        public static string MagneticVariation(double angleValue)
        {
            // Sign is flipped for display, since the stored value is negative of the shown one.
            return Utility.DoubleToString(-angleValue, 2);
        }

        /// <summary>
        /// Convert the value for longitude.
        /// </summary>
        public static string Longitude(double longValue)
        {
            if (BglData.CoordinatesFormattage == CoordinatesFormat.Decimal)
                return Utility.DoubleToString(longValue, 7);
            int d;
            int m;
            double s;
            d = DegToParts(longValue, out m, out s);
            switch (CoordinatesFormattage)
            {
                case CoordinatesFormat.MinuteDecimal:
                    // Hemisphere comes from the sign of the value, so a value between 0 and −1
                    // degree, whose whole degrees are 0, prints as W.
                    return string.Format("{2}{0:D3} {1}", System.Math.Abs(d), Utility.DoubleToString(m + s / 60, 4),
                        (System.Math.Sign(longValue) < 0 ? "W" : "E"));
                case CoordinatesFormat.SecondDecimal:
                    return (string.Format("{3}{0:D3} {1:00} {2}", System.Math.Abs(d), m, Utility.DoubleToString(s, 2),
                        (System.Math.Sign(longValue) < 0 ? "W" : "E")));
                default:
                    return Utility.DoubleToString(longValue, 7);
            }
        }

        /// <summary>
        /// Convert the value for latitude.
        /// </summary>
        public static string Latitude(double latValue)
        {
            if (BglData.CoordinatesFormattage != CoordinatesFormat.Decimal)
            {
                int d;
                int m;
                double s;
                d = DegToParts(latValue, out m, out s);
                switch (CoordinatesFormattage)
                {
                    case CoordinatesFormat.MinuteDecimal:
                        // Hemisphere comes from the sign of the value, so a latitude between 0 and
                        // −1 prints as S.
                        return (string.Format("{2}{0:D2} {1}", System.Math.Abs(d), Utility.DoubleToString(m + s / 60, 4),
                            (System.Math.Sign(latValue) < 0 ? "S" : "N")));
                    case CoordinatesFormat.SecondDecimal:
                        return (string.Format("{3}{0:D2} {1:00} {2}", System.Math.Abs(d), m,
                            Utility.DoubleToString(s, 2), (System.Math.Sign(latValue) < 0 ? "S" : "N")));
                }
            }
            // Decimal format and any unknown format both fall through to seven decimals.
            return Utility.DoubleToString(latValue, 7);
        }

        /// <summary>
        /// Enum defining the coordinates format.
        /// </summary>
        public enum CoordinatesFormat
        {
            Decimal = 0, // default BGLFile bin data.
            MinuteDecimal = 1,
            SecondDecimal = 2
        }

        /// <summary>
        /// Property defining the coordinates format.
        /// </summary>
        public static CoordinatesFormat CoordinatesFormattage;
    }
}
