/*
 * A Scriban script object that gives templates helpers to format dates and times in UTC and to
 * look up a rule by id in the container's rules collection.
 */
using System;
using System.Globalization;
using Acars.Rules;
using Scriban.Runtime;
using Prism.Ioc;

namespace Acars.Views.ViewModels.Scriban
{
    public class Formatter : ScriptObject
    {
        public static string FormatDate(DateTime dt)
        {
            // E.g. 5 Mar 2024 gives "05MAR2024", in English on every culture.
            return dt.ToUniversalTime().ToString("ddMMMyyyy", CultureInfo.InvariantCulture).ToUpper();
        }

        public static string FormatTime(DateTime dt)
        {
            // Gives 24-hour UTC hours and minutes, so 14:05 UTC becomes "1405".
            return dt.ToUniversalTime().ToString("HHmm");
        }

        public static Rule FindRule(string ruleId)
        {
            // Returns null when the collection resolves to null.
            return ContainerLocator.Container.Resolve<IRulesCollection>()?[ruleId];
        }
    }
}
