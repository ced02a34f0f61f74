/*
 * Groups the value wrappers that make up one aircraft feature and judges them together. IsOn needs
 * at least one wrapper and requires every wrapper to hold a valid value. IsIgnored returns true
 * when the Ignored flag is set, or when every wrapper's value equals IgnoreIf, where a
 * "|"-separated IgnoreIf accepts any one of its alternatives.
 */
using AcarsLib.Enums;
using Microsoft.FlightSimulator.SimConnect;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Acars.SimClient.Features
{
    public class FeatureValue
    {
        public AircraftFeature FeatureType;
        private readonly List<FeatureValueData> _valueList = new List<FeatureValueData>();
        public bool Present;
        public bool Ignored;
        public string? IgnoreIf;

        public List<FeatureValueData> GetFeatureValueWrappers()
        {
            return _valueList;
        }

        public void AddValueWrapper(FeatureValueData vw)
        {
            _valueList.Add(vw);
        }

        public void Clear()
        {
            _valueList.Clear();
        }

        /// <summary>
        /// The same connection, which may be null, is handed to every wrapper in insertion order.
        /// </summary>
        public void RegisterAllValueWrappers(SimConnect? simConnect = null)
        {
            _valueList.ForEach(delegate(FeatureValueData vw)
            {
                vw.RegisterSource(simConnect);
            });
        }

        public bool IsOn()
        {
            // A feature with no wrappers is never on.
            if (_valueList.Count == 0)
            {
                return false;
            }

            foreach (var vw in _valueList)
            {
                if (!vw.IsValueValid())
                {
                    return false;
                }
            }

            return true;
        }

        public bool IsIgnored()
        {
            if (Ignored)
            {
                return true;
            }

            if (string.IsNullOrEmpty(IgnoreIf))
            {
                return false;
            }

            // With a non-empty IgnoreIf and no wrappers, the loop is skipped and the feature
            // counts as ignored.
            foreach (var vw in _valueList)
            {
                // For IgnoreIf "0|1", a wrapper passes when its value equals either "0" or "1";
                // one failing wrapper makes the whole feature not ignored.
                if (IgnoreIf!.Contains("|"))
                {
                    // these are "OR" equals IgnoreIf={Val}|{ValOther}
                    var ignoreParts = IgnoreIf.Split('|');
                    if (ignoreParts.Length > 0 && !ignoreParts.Any(ignorePart => vw.ValueEquals(ignorePart)))
                    {
                        return false;
                    }
                    continue;
                }

                if (!vw.ValueEquals(IgnoreIf))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
