/*
 * Keeps process-wide named groups of DRef objects, each with a ready request packet listing every
 * name in it. Each add rebuilds that packet for XPlaneClient.GetGroup to send. Clearing empties
 * the group and drops its packet.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Acars.SimClient.Clients.XPlane {
    public class DRefGroup {
        public static readonly ConcurrentDictionary<string, Dictionary<string, DRef>> Groups = new();
        public static readonly ConcurrentDictionary<string, byte[]> GroupBytes = new();

        public static DRef<T> AddToGroup<T>(string groupName, string dRefStr) {
            var group = Groups.GetOrAdd(groupName, new Dictionary<string, DRef>());
            // A repeated name returns the existing object, so clients share one instance; the cast
            // throws if it was first added with another T.
            if (group.ContainsKey(dRefStr)) {
                return (DRef<T>)group[dRefStr];
            }

            var dref = new DRef<T>(dRefStr);
            // Index is the count before adding, so the third dataref gets 2.
            dref.Index = Groups.ContainsKey(groupName) ? Groups[groupName].Count : 0;
            group.Add(dRefStr, dref);

            var bytes = GetDrefBytes("GETD", new List<DRef>(Groups[groupName].Values));
            GroupBytes.GetOrAdd(groupName, bytes);
            GroupBytes[groupName] = bytes;

            return dref;
        }

        public static void ClearAllInGroup(string groupName) {
            if (Groups.ContainsKey(groupName)) {
                Groups[groupName].Clear();
            }

            if (GroupBytes.ContainsKey(groupName)) {
                GroupBytes.TryRemove(groupName, out _);
            }
        }

        /// <summary>
        /// Four command bytes, a zero byte, a one-byte count, then each name as a one-byte length
        /// plus its UTF-8 bytes; counts and lengths must stay within 255.
        /// </summary>
        public static byte[] GetDrefBytes(string command, IReadOnlyCollection<DRef> drefs) {
            using var mem = new MemoryStream();
            mem.Write(Encoding.UTF8.GetBytes(command), 0, 4);
            // for terminating string
            mem.WriteByte(0);
            // DRef count
            mem.WriteByte((byte)drefs.Count);

            foreach (DRef d in drefs) {
                byte[] drefBytes = Encoding.UTF8.GetBytes(d.Dref);
                mem.WriteByte((byte)drefBytes.Length);
                mem.Write(drefBytes);
            }

            return mem.ToArray();
        }
    }
}
