using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.IO;

namespace Acars.SimClient.XPlane {
    /**
	 * Represents a group of DRefs. These groups are then passed to XPlaneConnect.getDREFs()
	 * That grouped GETD command is kinda the whole reason why XPlaneConnect works.
	 * So don't forget to use 'em!
	 */
    public class DRefGroup {
        /*
         * Called on connection to create the data structure for subsequent polling
         */
        public static DRef<T> AddToGroup<T>( string groupName, string dRefStr ) {
            // Entries are shared across all clients because the dictionaries are static. A name
            // already in the group returns the existing entry, and the cast throws if that entry
            // was added with a different T.
            var group = Groups.GetOrAdd( groupName, new Dictionary<string, DRef>() );

            if ( group.ContainsKey( dRefStr ) ) return (DRef<T>)group[dRefStr];

            var dref = new DRef<T>( dRefStr );

            var groupSize = !Groups.ContainsKey( groupName ) ? 0 : Groups[groupName].Count;
            // The index is the entry's position in the group at the time it was added. The request
            // order follows the dictionary's enumeration order.
            dref.Index = groupSize;
            group.Add( dRefStr, dref );

            // The whole GETD packet is rebuilt on every addition, so GroupBytes always matches the
            // current contents of the group.
            var groupBytes = GetDrefBytes( new List<DRef>( Groups[groupName].Values ) );
            GroupBytes.GetOrAdd( groupName, groupBytes );
            GroupBytes[groupName] = groupBytes;
            return dref;
        }

        /*
         * When we need to refresh the group, clear it first
         */

        public static void ClearAllInGroup( string groupName ) {
            // Removing the packet makes GetGroup throw for this name until AddToGroup runs again.
            if ( Groups.ContainsKey( groupName ) )
                Groups[groupName].Clear();
            if ( GroupBytes.ContainsKey( groupName ) )
                GroupBytes.TryRemove( groupName, out _ );
        }

        /// <summary>
        /// Packet layout: the "GETD" tag, a zero byte, a count byte, then for each entry a length
        /// byte and the UTF-8 name. The count and the lengths are single bytes, so values above 255
        /// wrap.
        /// </summary>
        private static byte[] GetDrefBytes( IReadOnlyCollection<DRef> drefs ) {
            using ( var ms = new MemoryStream() ) {
                ms.Write( Encoding.UTF8.GetBytes( "GETD" ), 0, 4 );
                ms.WriteByte( 0 );
                ms.WriteByte( (byte)drefs.Count );
                foreach ( var t in drefs ) {
                    var drefStr = Encoding.UTF8.GetBytes( t.Dref );
                    ms.WriteByte( (byte)drefStr.Length );
                    ms.Write( drefStr, 0, drefStr.Length );
                }

                return ms.ToArray();
            }
        }

        public static ConcurrentDictionary<string, Dictionary<string,DRef>> Groups =
            new();

        public static readonly ConcurrentDictionary<string, byte[]> GroupBytes = new();
    }
}
