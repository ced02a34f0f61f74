using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Acars.Utils;

/// <summary>
/// Adds several items to a bound collection, one change notification each.
/// </summary>
public static class ObservableCollectionExtensions
{
    public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }
}
