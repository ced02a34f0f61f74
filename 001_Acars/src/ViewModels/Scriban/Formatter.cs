/*
 * Static helpers for the Scriban summary template: UTC date and time formatting and a rule lookup
 * through the service locator.
 */
using System;
using System.Globalization;
using Acars.Rules;
using CommonServiceLocator;
using Scriban.Runtime;

namespace Acars.ViewModels.Scriban
{
    public class Formatter : ScriptObject
    {
        public static string FormatDate(DateTime dt)
        {
            // Converts to UTC, then gives a two-digit day, the month abbreviation and a four-digit
            // year with no separators, uppercased, using invariant month names.
            return dt.ToUniversalTime().ToString("ddMMMyyyy", CultureInfo.InvariantCulture).ToUpper();
        }

        public static string FormatTime(DateTime dt)
        {
            // 24-hour UTC time as four digits with no colon, so half past two in the afternoon
            // becomes "1430".
            return dt.ToUniversalTime().ToString("HHmm");
        }

        public static Rule FindRule(string rule_id)
        {
            // If no rules collection is registered and the locator returns null, the ?. makes the
            // result null instead of throwing.
            return ServiceLocator.Current.GetInstance<IRulesCollection>()?[rule_id];
        }
    }
}
