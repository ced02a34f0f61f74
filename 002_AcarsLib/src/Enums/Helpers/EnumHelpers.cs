/*
 * Builds a lookup from each enum member's upper-cased description to that member, skipping members
 * whose description is null or empty. Callers can then match text case-insensitively by
 * upper-casing it first.
 */
using System;
using System.Collections.Generic;
using AcarsLib.Enums.Extensions;

namespace AcarsLib.Enums.Helpers
{
    public static class EnumHelpers
    {
        public static Dictionary<string, TE> GetDescriptionMap<TE>() where TE : Enum
        {
            if (typeof(TE).BaseType != typeof(Enum))
            {
                throw new InvalidCastException();
            }

            var values  = Enum.GetValues(typeof(TE));
            var mapping = new Dictionary<string, TE>();

            foreach (TE value in values)
            {
                if (!string.IsNullOrEmpty(value.Description()))
                {
                    // Dictionary.Add throws ArgumentException if two members have the same
                    // description after upper-casing.
                    mapping.Add(value.Description().ToUpperInvariant(), value);
                }
            }

            return mapping;
        }
    }
}
