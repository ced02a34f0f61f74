/*
 * Forms the base type for a single feature value source and its lookup details. Each virtual
 * method here does nothing or returns null or false, so derived types such as
 * FeatureValueData<double> supply the actual storage, registration and comparison.
 */
using System;
using System.Collections.Generic;
using AcarsLib.Enums;
using Microsoft.FlightSimulator.SimConnect;

namespace Acars.SimClient.Features
{
    public class FeatureValueData
    {
        public int LookupAddress { get; set; }
        public string? LookupKey { get; set; }
        public SimType SimType { get; set; }
        public FeatureValueType Type { get; set; }
        /// <summary>
        /// New instances use exact matching unless a caller sets another match type.
        /// </summary>
        public FeatureValueMatchType ValueMatchType { get; set; } = FeatureValueMatchType.Exact;
        public int ArrayIndex { get; set; }

        public virtual void AddByteValue(byte value)
        {
        }

        public virtual List<byte>? GetByteValues()
        {
            return null;
        }

        public virtual void AddIntValue(int value)
        {
        }

        public virtual List<int>? GetIntValues()
        {
            return null;
        }

        public virtual void AddDoubleValue(double value)
        {
        }

        public virtual void AddMaskValue(byte mask)
        {
        }

        public virtual void AddStringValue(string str)
        {
        }

        public virtual void RegisterSource(SimConnect? simConnect = null)
        {
        }

        /// <summary>
        /// The base type never reports a valid value, so a FeatureValue built only from base
        /// instances is never on.
        /// </summary>
        public virtual bool IsValueValid()
        {
            return false;
        }

        /// <summary>
        /// FeatureValue.IsIgnored passes the IgnoreIf text here, so derived types compare against a
        /// string.
        /// </summary>
        public virtual bool ValueEquals(object value)
        {
            return false;
        }
    }
}
