/*
 * Holds dataref values filled in from simulator replies. DRef keeps the latest float or string for
 * one named dataref, plus its position in its group and whether any value has arrived. DRef<T>
 * turns the stored float or string into T when Value is read. It caches that converted object
 * until the next SetValue. Its static AddToGroup registers a typed instance through DRefGroup,
 * which returns the existing instance when the name is already in the group.
 */
using System;
using System.Net.Sockets;

using ValueType = System.ValueType;

namespace Acars.SimClient.XPlane {
    /**
     * These are the objects stored by the DRefGroup, and the only thing fetched by XPlaneConnect
     * Not all values are used - choose SetValue(Float) or (String) according to datatype.
     */
    public class DRef {

        public string Dref;
        public int Index;
        /// <summary>
        /// Set by either SetValue overload and never cleared here, so it stays true once any reply
        /// has filled this dataref.
        /// </summary>
        public bool hasValue;

        protected byte[] dataValue;
        protected byte[] byteVal;
        protected float floatVal;
        protected string stringVal = "";

        public DRef( string dref ) {
            Dref = dref;
        }

        public virtual void SetValue( float value ) {
            // just used for flags
            hasValue = true;
            floatVal = value;
        }

        public virtual void SetValue( string value ) {
            hasValue = true;
            stringVal = value;
        }
    }

    /**
	 * This wrapper converts the "float" returned by XPlaneConnect into the correct datatype.
	 */

    public class DRef<T> : DRef {
        public static DRef<T> AddToGroup( string groupName, string drefStr ) {
            return DRefGroup.AddToGroup<T>( groupName, drefStr );
        }

        protected object valueObject;
        private   bool objectCached;

        public DRef( string dref ) : base( dref ) { }

        public override void SetValue( float value ) {
            base.SetValue( value );
            // Drops the cached conversion so the next Value read recomputes from the new float.
            objectCached = false;
        }

        public override void SetValue( string value ) {
            base.SetValue( value );
            objectCached = false;
        }

        public T Value {
            get {
                // The object cached by an earlier read is reused until a SetValue call clears
                // objectCached.
                if ( objectCached ) return (T)(dynamic)valueObject;
                if ( typeof(T) == typeof(int) ) {
                    // The cast truncates toward zero: a stored 2.9 reads as 2 and -0.5 reads as 0.
                    valueObject = (int)floatVal;
                }
                else if ( typeof(T) == typeof(float) ) {
                    valueObject = floatVal;
                }
                else if ( typeof(T) == typeof(double) ) {
                    valueObject = (double)floatVal;
                }
                else if ( typeof(T) == typeof(bool) ) {
                    // Only an exact 1.0 reads as true; 0.5 or 2.0 read as false.
                    valueObject = floatVal == 1.0;
                }
                else if ( typeof(T) == typeof(string) ) {
                    valueObject = stringVal;
                }
                else {
                    // Any other T stores the float itself, and the dynamic cast then decides at
                    // runtime whether a float converts to T.
                    valueObject = floatVal; // fallback?
                }
                objectCached = true;

                return (T)(dynamic)valueObject;
            }
        }
    }
}
