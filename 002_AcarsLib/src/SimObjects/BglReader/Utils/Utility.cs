/*
 * Helpers for decoding BGL fields: packed coordinates, base-38 identifier codes, FILETIME
 * timestamps, short integer reads and hex dumps of unknown bytes, plus rounding and unit
 * conversion. All are static and keep no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace AcarsLib.SimObjects.BglReader.Utils
{
	public class Utility
	{
		#region Constants
		const double METER_TO_FEET = 3.2808398950131235;
		const double METER_TO_NMILE = 0.00053995680345572;
		#endregion

		#region Methods
		public static DateTime FileTimeToSystemTime(uint dateTimeLow, uint dateTimeHigh)
		{
			FILETIME ftime;
			ftime.dwHighDateTime = (int)dateTimeHigh;
			ftime.dwLowDateTime = (int)dateTimeLow;
			// The low half is cast to uint so that its top bit is not sign-extended over the high
			// half; the joined 64-bit value is read as a UTC FILETIME.
			long longTime = ((long)ftime.dwHighDateTime << 32) | (uint)ftime.dwLowDateTime;

			return DateTime.FromFileTimeUtc(longTime);
		}

		public static double IntToLongitude(uint lval)
		{
			// Scales 0..3*2^28 onto 360 degrees starting at -180, so 0x18000000 gives 0.
			return (((double)lval * (360.0 / (3.0 * 0x10000000L)))) - 180.0;
		}

		public static double IntToLatitude(uint lval)
		{
			// Scales 0..2*2^28 onto 180 degrees downward from +90, so 0 gives 90 and 0x10000000
			// gives 0.
			return (90.0 - (((double)lval) * (180.0 / (2.0 * 0x10000000L))));
		}
		public static string DoubleToString(double val, int nbDecimals)
		{
			// Math.Round rounds halves to even by default, so 2.5 gives "2"; with 2 decimals
			// 3.14159 becomes 314/100 and prints as 3.14 in the current culture's format.
			if (nbDecimals == 0)
				return ((int)Math.Round(val)).ToString();
			var factor = Math.Pow(10, nbDecimals);
			int tmpVal = (int)Math.Round(val * factor);
			
			return string.Format("{0:F" + nbDecimals.ToString() +"}", tmpVal/factor);
		}

		/// <summary>
		/// Read Airport Id wich are 32bits dword
		/// </summary>
		/// <param name="dWord"></param>
		/// <param name="shifted"></param>
		/// <returns></returns>
		public static string DwordToICAO(uint dWord, bool shifted = true)
		{
			// Zero decodes to an empty string rather than to a space.
			if (dWord == 0)
				return string.Empty;

			var digits = new List<uint>();			
			// Shifted identifiers keep their code above the low 5 bits, which are dropped here.
			if (shifted)	
				dWord = dWord >> 5;
			// Splits the value into base-38 digits, most significant first: 469 gives 12 then 13.
			if (dWord < 38)
			{
				digits.Insert(0, dWord);
			}
			else
			{
				while (dWord > 37)
				{
					var digit = dWord % 38;
					digits.Insert(0, digit);
					dWord = (dWord - digit) / 38;
					if (dWord < 38)
					{
						digits.Insert(0, dWord);
					}
				}
			}

			var byteList = new List<byte>();
			foreach (var byteVal in digits)
			{
				// Digit 0 is a space, 2 to 11 are '0' to '9', and 12 upward are letters from 'A',
				// so 12 and 13 read as "AB".
				switch (byteVal)
				{
					case 0:
						byteList.Add(32);
						break;
					case 1:
						var characterbyte = (byte)(65 + (byteVal - 12));
						byteList.Add(characterbyte);
						break;
					default:
						if (byteVal < 12)
						{
							var numberbyte = (byte)(48 + (byteVal - 2));
							byteList.Add(numberbyte);
						}
						else
						{
							var letterbyte = (byte)(65 + (byteVal - 12));
							byteList.Add(letterbyte);
						}
						break;
				}
			}
			return System.Text.Encoding.ASCII.GetString(byteList.ToArray());

		}

		/// <summary>
		/// Format Airpot Id from string to 32bit Dwords
		/// </summary>
		/// <param name="icao"></param>
		/// <param name="shifted"></param>
		/// <returns></returns>
		public static uint ICAOToDword(string icao, bool shifted = true)
		{
			// Upper-cases first; any character other than a space, digit or letter makes the
			// result 0.
			var byteList = System.Text.Encoding.ASCII.GetBytes(icao.ToUpper());

			var indexList = new List<int>();
			for (var i = 0; i < byteList.Length; i++)
			{
				switch (byteList[i])
				{
					case 32:
						indexList.Add(0);
						byteList[i] = 0;
						break;
					case var digit when (digit >= 48 && digit <= 57):
						indexList.Add(2 + (byteList[i] - 48));
						break;
					case var letter when (letter >= 65 && letter <= 90):
						indexList.Add(12 + (byteList[i] - 65));
						break;
					default:
						return 0x00;
				}
			}

			uint val = 0;
			// Inverse of DwordToICAO's digit mapping: "AB" gives 12*38+13 = 469, or 469<<5 = 15008
			// when shifted.
			foreach (var index in indexList)
			{
				val = (uint)(val * 38 + index);
			}

			if (shifted)
				val = val << 5;
			return val;
		}

		/// <summary>
		/// Read the Record Record nbBytesToRead and return it as a 32bits dWord
		/// </summary>
		/// <param name="fileReader"></param>
		/// <param name="nbBytesToRead"></param>
		/// <returns></returns>
		public static uint ReadToUint(BinaryReader fileReader, int nbBytesToRead)
		{
			// Pads to 4 bytes with zeros and reads them in BitConverter's machine byte order, so
			// on little-endian 01 02 03 gives 0x030201; nbBytesToRead must not exceed 4.
			var bytes = fileReader.ReadBytes(nbBytesToRead);
			var dwordBytes = new byte[4];

			Array.Copy(bytes, dwordBytes, nbBytesToRead);

			return BitConverter.ToUInt32(dwordBytes, 0);
		}

		/// <summary>
		/// Read an unknown Byte and display its Hexadecimal value
		/// </summary>
		/// <param name="fileReader"></param>
		/// <returns></returns>
		public static string Unknown_Byte(BinaryReader fileReader)
		{
			return string.Format("{0:X2}", fileReader.ReadByte());
		}

		/// <summary>
		/// Read an unknown Word and display its Hexadecimal value
		/// </summary>
		/// <param name="fileReader"></param>
		/// <returns></returns>
		public static string Unknown_Word(BinaryReader fileReader)
		{
			var arr = fileReader.ReadBytes(2);
			return string.Format("{0:X2} {1:X2}", arr[0], arr[1]);
		}

		/// <summary>
		/// Read an unknown DWord and display its Hexadecimal value
		/// </summary>
		/// <param name="fileReader"></param>
		/// <returns></returns>
		public static string Unknown_Dword(BinaryReader fileReader)
		{
			var arr = fileReader.ReadBytes(4);
			return string.Format("{0:X2} {1:X2} {2:X2} {3:X2}", arr[0], arr[1], arr[2], arr[3]);
		}

		public static double MeterToFeet(double meterValue)
		{
			return meterValue * METER_TO_FEET;
		}

		public static double MeterToNauticalMile(double meterValue)
		{
			return meterValue * METER_TO_NMILE;
		}
		#endregion
	}
}
