namespace Acars.Utils;

/// <summary>
/// Keeps the newest samples up to a capacity; List.First is the oldest, List.Last the newest.
/// </summary>
public class CircularDataBuffer<T>
{
    private readonly int _capacity;

    public CircularDataBuffer(int capacity)
    {
        _capacity = capacity;
    }

    public LinkedList<T> List { get; } = new();

    /// <summary>
    /// Appends the sample, dropping the oldest once the buffer is full.
    /// </summary>
    public void Add(T item)
    {
        lock (List)
        {
            List.AddLast(item);
            if (List.Count > _capacity)
            {
                List.RemoveFirst();
            }
        }
    }

    /// <summary>
    /// The samples from the newest back to the oldest.
    /// </summary>
    public IEnumerable<T> EnumerateReversed()
    {
        for (var node = List.Last; node != null; node = node.Previous)
        {
            yield return node.Value;
        }
    }
}
