// Stand-in for the list and object pools of the engine's UI library (ListPool<T>, ObjectPool<T>).
// A small working replacement with only the members this code calls; both are locked, since the
// event engine uses them from several threads.
using System;
using System.Collections.Generic;

public class ListPool<T>
{
    private static readonly ObjectPool<List<T>> s_pool = new ObjectPool<List<T>>(null, l => l.Clear());

    /// <summary>
    /// Always an empty list.
    /// </summary>
    public static List<T> Get()
    {
        return s_pool.Get();
    }

    public static void Release(List<T> list)
    {
        s_pool.Release(list);
    }
}

public class ObjectPool<T> where T : new()
{
    private readonly Stack<T> m_stack = new Stack<T>();
    private readonly Action<T> m_onGet;
    private readonly Action<T> m_onRelease;

    public ObjectPool(Action<T> onGet, Action<T> onRelease)
    {
        m_onGet = onGet;
        m_onRelease = onRelease;
    }

    public T Get()
    {
        T item;
        lock (m_stack)
        {
            item = m_stack.Count > 0 ? m_stack.Pop() : new T();
        }
        if (m_onGet != null)
        {
            m_onGet(item);
        }
        return item;
    }

    public void Release(T item)
    {
        if (m_onRelease != null)
        {
            m_onRelease(item);
        }
        lock (m_stack)
        {
            m_stack.Push(item);
        }
    }
}
