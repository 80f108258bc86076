/*
 * Keeps a reference count per key. When a count drops to zero, the key either stays put, is
 * removed at once, or joins an idle list in the order it was released, depending on its
 * RecordRemoveMode. Retaining an idle key takes it back off that list. With autoCullRecord on, the
 * oldest idle key is evicted once the tracked count passes maxNum, and each removal raises
 * onItemRemove. ReferenceData objects and list nodes are recycled through static pools shared by
 * every counter of the same T. The idle list and its lookup map must always change together.
 */
using System.Collections.Generic;

/// <summary>
/// 资源引用记录
/// </summary>
public class ReferenceCounter<T>
{
    public delegate void OnItemRemovedDelegate(T key);
    /// <summary>
    /// Called with the key after a record is removed by release, limit eviction, ClearUnusedRecords
    /// or RemoveUnusedItems; RemoveRecord and ClearRecords do not call it.
    /// </summary>
    public OnItemRemovedDelegate onItemRemove;

    public bool autoCullRecord = true;

    /// <summary>
    /// When true, the limit counts every record, active or idle, and is also checked when a new key
    /// is first retained; when false, only idle keys count.
    /// </summary>
    public bool includeActivedNumWhenCull = true;
    /// <summary>
    /// 缓存资源达到这个数量后开始进行清理
    /// </summary>
    public int maxNumBeforeCull = 20;
    /// <summary>
    /// 缓存数量达到这个数值后开始进行激进式清理
    /// </summary>
    public int maxNumBeforeDeepCull = 100;
    /// <summary>
    /// 最大记录数
    /// </summary>
    public int maxNum = 200;

    public float idleTimeBeforeCull = 10.0f;

    Dictionary<T, ReferenceData<T>> referenceRecord = new Dictionary<T, ReferenceData<T>>();
    /// <summary>
    /// Idle keys in release order; First is the oldest and the one CheckMaxNumLimit evicts.
    /// </summary>
    LinkedList<T> m_IdleItems = new LinkedList<T>();
    /// <summary>
    /// Gives constant-time unlinking of an idle key; a key is here exactly when its node is in
    /// m_IdleItems.
    /// </summary>
    Dictionary<T, LinkedListNode<T>> m_IdleItemLookMap = new Dictionary<T, LinkedListNode<T>>();
    /// <summary>
    /// These pools are static, so all counters with the same T share them; the callback resets the
    /// count and mode of a pooled ReferenceData.
    /// </summary>
    static ObjectPool<ReferenceData<T>> m_ReferenceDataPool = new ObjectPool<ReferenceData<T>>(rd => rd.Reset(), null);
    static Stack<LinkedListNode<T>> m_LinkedListNodePool = new Stack<LinkedListNode<T>>();

    public enum RecordRemoveMode
    {
        Default,
        RemoveWhenNoUsed,
        NeverRemove,        // 永不卸载资源
    }

    public class ReferenceData<T1>
    {
        public int refCount { get; private set; }
        public float lastRefTime { get; private set; }
        public RecordRemoveMode removeMode = RecordRemoveMode.Default;
        public HashSet<T1> m_Holders = new HashSet<T1>();

        public void Retain()
        {
            ++refCount;
        }

        public void Release()
        {
            --refCount;
        }

        public void Reset()
        {
            refCount = 0;
            removeMode = RecordRemoveMode.Default;
        }
    }

    ///增加引用计数
    public void RetainReference(T key)
    {
        ReferenceData<T> rd;
        // A key seen for the first time starts with a count of 1.
        if (!referenceRecord.TryGetValue(key, out rd))
        {
            rd = m_ReferenceDataPool.Get();
            rd.Retain();

            referenceRecord.Add(key, rd);

            if (includeActivedNumWhenCull && autoCullRecord)
            {
                CheckMaxNumLimit();
            }
        }
        else
        {
            // 引用计数为0的意味着缓存在闲置队列
            if (rd.refCount == 0)
            {
                // Unlinking before the increment means a key in use can never be evicted from the
                // idle list.
                RemoveFromIdleRecord(key);
            }
            rd.Retain();
        }
    }

    ///释放引用计数
    public void ReleaseReference(T key, bool removeWhenNoUsed = false)
    {
        ReferenceData<T> rd;

        if (referenceRecord.TryGetValue(key, out rd))
        {
            rd.Release();

            // NeverRemove keys stay recorded at zero but never join the idle list, so limit
            // eviction cannot reach them.
            if (rd.refCount == 0 && rd.removeMode != RecordRemoveMode.NeverRemove)
            {
                // Either the caller's flag or the key's own mode drops the record immediately and
                // skips the idle list.
                if (removeWhenNoUsed || rd.removeMode == RecordRemoveMode.RemoveWhenNoUsed)
                {
                    RemoveReferenceRecord(key, rd);
                }
                else
                {
                    AddToIdleRecord(key);
                    // Example: with maxNum 200 and 201 records, this key has just been appended
                    // last, so the oldest idle key is removed and 200 remain; if this key is the
                    // only idle one, it is the one evicted.
                    if (autoCullRecord)
                    {
                        CheckMaxNumLimit();
                    }
                }
            }
        }
    }
    //获取引用计数
    public int GetReferenceCount(T key)
    {
        ReferenceData<T> rd;
        if (referenceRecord.TryGetValue(key, out rd))
        {
            return rd.refCount;
        }
        // Unknown keys report 0, the same as idle keys.
        return 0;
    }

    public HashSet<T> GetReferenceHolds(T key)
    {
        return null;
    }

    public void ConfigReferenceRecord(T key, RecordRemoveMode mode)
    {
        ReferenceData<T> rd;
        if (!referenceRecord.TryGetValue(key, out rd))
        {
            rd = m_ReferenceDataPool.Get();
        }
        rd.removeMode = mode;
    }

    public RecordRemoveMode GetRecordRemoveMode(T key)
    {
        ReferenceData<T> rd;
        if (referenceRecord.TryGetValue(key, out rd))
        {
            return rd.removeMode;
        }
        return RecordRemoveMode.Default;
    }

    public void RemoveRecord(T key)
    {
        ReferenceData<T> rd;
        if (referenceRecord.TryGetValue(key, out rd))
        {
            m_ReferenceDataPool.Release(rd);
            referenceRecord.Remove(key);

            RemoveFromIdleRecord(key);
        }
    }

    public void ClearRecords()
    {
        // Nodes go back to the shared node pool before the list and map are emptied.
        foreach (var item in m_IdleItemLookMap)
        {
            m_LinkedListNodePool.Push(item.Value);
        }

        referenceRecord.Clear();
        m_IdleItemLookMap.Clear();
        m_IdleItems.Clear();
    }

    public void ClearUnusedRecords()
    {
        // The loop works on a copy because a Dictionary cannot be changed while it is being
        // enumerated, and an onItemRemove handler may call back into this counter.
        var tempMap = new Dictionary<T, LinkedListNode<T>>(m_IdleItemLookMap);
        m_IdleItemLookMap.Clear();

        foreach (var pairs in tempMap)
        {
            var node = pairs.Value;
            m_IdleItems.Remove(node);
            m_LinkedListNodePool.Push(node);

            // 完全释放
            ReferenceData<T> rd;
            if (referenceRecord.TryGetValue(pairs.Key, out rd))
            {
                m_ReferenceDataPool.Release(rd);
                referenceRecord.Remove(pairs.Key);
                if (onItemRemove != null)
                {
                    onItemRemove(pairs.Key);
                }
            }
        }
    }

    public int GetRecordCount()
    {
        return referenceRecord.Count;
    }

    public Dictionary<T, ReferenceData<T>>.KeyCollection GetAllRecords()
    {
        return referenceRecord.Keys;
    }

    public void Update()
    {
        if (autoCullRecord)
        {
            CullReferenceRecord();
        }
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public void AddRetainMark(T key, T holder)
    {

    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public void AddReleaseMark(T key, T holder)
    {

    }

    public void RemoveUnusedItems()
    {
        // Keys are gathered first because removing from referenceRecord inside its own foreach
        // would throw.
        var removeList = ListPool<T>.Get();
        foreach (var pairs in referenceRecord)
        {
            var rd = pairs.Value;
            if (rd.refCount == 0 && rd.removeMode != RecordRemoveMode.NeverRemove)
            {
                removeList.Add(pairs.Key);
            }
        }

        for (int i = 0; i < removeList.Count; ++i)
        {
            RemoveReferenceRecord(removeList[i], referenceRecord[removeList[i]]);
        }
        ListPool<T>.Release(removeList);
    }

    private void RemoveReferenceRecord(T key, ReferenceData<T> rd)
    {
        // The listener is called last, after the record and its idle entry are already gone.
        m_ReferenceDataPool.Release(rd);
        referenceRecord.Remove(key);

        RemoveFromIdleRecord(key);

        if (onItemRemove != null)
        {
            onItemRemove(key);
        }
    }

    private void CullReferenceRecord()
    {

    }

    private int GetCurrentItemNum()
    {
        return includeActivedNumWhenCull ? referenceRecord.Count : m_IdleItems.Count;
    }

    private bool CheckMaxNumLimit()
    {
        // 如果当前所有的item个数超过上限值就移除最早的
        if (GetCurrentItemNum() > maxNum)
        {
            // With no idle keys nothing is evicted, even above the limit, because active keys are
            // never removed here.
            if (m_IdleItems.Count > 0)
            {
                ReferenceData<T> rd;
                var key = m_IdleItems.First.Value;
                if (referenceRecord.TryGetValue(key, out rd))
                {
                    RemoveReferenceRecord(key, rd);
                    return true;
                }
            }
        }
        return false;
    }

    private void AddToIdleRecord(T key)
    {
        LinkedListNode<T> node;
        // A pooled node has already been unlinked, so it can be appended again; LinkedList rejects
        // a node that still belongs to a list.
        if (m_LinkedListNodePool.Count == 0)
        {
            node = new LinkedListNode<T>(key);
        }
        else
        {
            node = m_LinkedListNodePool.Pop();
            node.Value = key;
        }

        m_IdleItems.AddLast(node);
        // Dictionary.Add throws if the key is already idle.
        m_IdleItemLookMap.Add(key, node);
    }

    private void RemoveFromIdleRecord(T key)
    {
        LinkedListNode<T> node;
        if (m_IdleItemLookMap.TryGetValue(key, out node))
        {
            m_IdleItems.Remove(node);
            m_LinkedListNodePool.Push(node);
            m_IdleItemLookMap.Remove(key);
        }
    }
}
