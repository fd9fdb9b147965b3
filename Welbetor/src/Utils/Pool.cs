/*
 * Keeps spare objects in a thread-safe bag. GetObject hands one back when one is available and
 * otherwise builds a new one with the supplied factory. Returned objects are stored as they are,
 * and the bag has no size limit.
 */
using System.Collections.Concurrent;

namespace Welbetor.Utils;

public class Pool<T>
{
    private ConcurrentBag<T> objects;
    private Func<T> objectGenerator;

    public Pool(Func<T>? objectGenerator)
    {
        if (objectGenerator == null)
        {
            throw new ArgumentNullException("objectGenerator");
        }

        this.objects = new ConcurrentBag<T>();
        this.objectGenerator = objectGenerator;
    }

    public T GetObject()
    {
        T item;
        if (objects.TryTake(out item)) return item;
        return objectGenerator();
    }

    public void PutObject(T item)
    {
        objects.Add(item);
    }

    public void Clear()
    {
        objects.Clear();
    }
}
