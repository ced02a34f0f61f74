/*
 * Holds one simulator dataref: its name, its position in a request group and the latest raw value
 * received for it. The generic subclass converts that raw object to T on first read and caches the
 * result until the next SetValue. It can also serialise a single name and value into a command
 * packet.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Acars.SimClient.Clients.XPlane {
    public class DRef {
        public readonly string Dref;
        /// <summary>
        /// Zero-based position, assigned by DRefGroup.AddToGroup when the dataref joins a group.
        /// </summary>
        public int Index;
        /// <summary>
        /// Becomes true on the first SetValue and is not reset by this class.
        /// </summary>
        public bool HasValue;
        public System.ValueType? ValueType;
        protected object? ObjVal;

        public DRef(string dref, System.ValueType? valueType = null) {
            this.Dref = dref;
            this.ValueType = valueType;
            this.ObjVal = null;
        }

        public virtual void SetValue(object value) {
            HasValue = true;
            this.ObjVal = value;
        }
    }


    public class DRef<T> : DRef {
        private dynamic? _valueObject;
        private bool _objectCached = false;

        public DRef(string dref, System.ValueType? valueType = null) : base(dref, valueType) {
        }

        public static DRef<T> AddToGroup(string groupName, string drefStr) =>
            DRefGroup.AddToGroup<T>(groupName, drefStr);

        public override void SetValue(object value) {
            base.SetValue(value);
            // Invalidates the cache so that the next Value read converts the new raw object.
            this._objectCached = false;
        }

        public T Value {
            get {
                // Tries to reduce parsing, as values are setting potentially more often than they are accessed
                if (_objectCached) {
                    return _valueObject;
                }

                // Before any value arrives, reads return default(T), which is 0, false, or null
                // for strings and arrays; this result is not cached.
                if (ObjVal is null) {
                    return default;
                }

                if (typeof(T) == typeof(int)) {
                    _valueObject = Convert.ToInt32(ObjVal);
                } else if (typeof(T) == typeof(float)) {
                    _valueObject = (float)Convert.ToDouble(ObjVal);
                } else if (typeof(T) == typeof(double)) {
                    _valueObject = Convert.ToDouble(ObjVal);
                } else if (typeof(T) == typeof(bool)) {
                    _valueObject = Convert.ToBoolean(ObjVal);
                } else if (typeof(T) == typeof(string)) {
                    _valueObject = Convert.ToString(ObjVal);
                } else if (typeof(T) == typeof(double[])) {
                    // Array types are cast rather than converted, so the stored object must
                    // already be that exact array type.
                    _valueObject = (double[])ObjVal;
                } else if (typeof(T) == typeof(float[])) {
                    _valueObject = (float[])ObjVal;
                } else if (typeof(T) == typeof(int[])) {
                    _valueObject = (int[])ObjVal;
                } else {
                    _valueObject = (float)Convert.ToDouble(ObjVal);
                }

                _objectCached = true;
                return _valueObject;
            }
        }

        /// <summary>
        /// Builds a one-entry packet: the first four bytes of command, a zero byte, a count of 1,
        /// the name length in one byte, the name, a byte 1, then the current Value as ASCII text.
        /// The command must encode to at least four bytes or Write throws.
        /// </summary>
        public byte[] GetDrefBytes(string command) {
            using var mem = new MemoryStream();
            mem.Write(Encoding.UTF8.GetBytes(command), 0, 4);
            // for terminating string
            mem.WriteByte(0);
            // DRef count
            mem.WriteByte(1);

            byte[] drefBytes = Encoding.UTF8.GetBytes(Dref);
            mem.WriteByte((byte)drefBytes.Length);
            mem.Write(drefBytes, 0, drefBytes.Length);


            // Invariant culture keeps the dot as decimal separator, so 1.5 is written as "1.5"
            // whatever the system locale.
            var str = Convert.ToString(Value, CultureInfo.InvariantCulture);
            mem.WriteByte(1);
            if (str != null) {
                mem.Write(Encoding.ASCII.GetBytes(str));
            }


            return mem.ToArray();
        }
    }
}
