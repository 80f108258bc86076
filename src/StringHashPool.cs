/*
 * Maps path strings to int hashes using a case-insensitive djb2-style hash, and steers around
 * collisions by recording hash values that more than one path produced. InitPool(string[]) finds
 * those colliding values among a known set of paths. InitPool(List<int>) restores a saved set, and
 * GetSerializeData exports it. GetHash then rehashes with a rising offset until the result is not
 * in that set. One InitPool overload must run first; otherwise GetHash logs an error and returns
 * the raw hash.
 */
using System.Collections.Generic;

public class StringHashPool
{
    //记录已经进行占用空间的地址Hash，如图片，语音等
    private HashSet<int> m_ConflitHashes;

    /// <summary>
    /// Init the pool with all the path before used.
    /// </summary>
    public void InitPool(string[] strs)
    {
        if (m_ConflitHashes == null)
            m_ConflitHashes = new HashSet<int>();
        else
            m_ConflitHashes.Clear();

        //---以下部分是进行冲突检测---
        Dictionary<int, string> tempHash = new Dictionary<int, string>();
		//支持热更新
        List<string> tempStrList = new List<string>(strs.Length);
        // Paths differing only in letter case hash alike because Hash lowercases each character.
        HashSet<string> lowerStrs = new HashSet<string>();
		for (int i=0; i<strs.Length; ++i) 
		{
			//只差大小写的路径hash总相同，只放一次，否则冲突处理永不结束
			if (lowerStrs.Add(strs[i].ToLower()))
				tempStrList.Add(strs[i]);
		}

        int offset = 0;
        while (tempStrList.Count > 0)
        {                        //还没进行检测的个数
            string str1 = tempStrList[0];
            offset = 0;
            int hash = Hash(str1, offset++);  //进行hash又一次
            // Example: if A is stored under h and B also hashes to h, A is queued again and h is
            // marked as a conflict. B then stores Hash(B,1), and A later probes h, sees it is
            // marked, and stores Hash(A,1). This matches what FindHash returns at lookup time.
            while (tempHash.ContainsKey(hash))
            {
                System.Console.WriteLine("Conflict detected! str1:" + str1 + ";str2:" + tempHash[hash] + ";hash:" + hash);
                //修复算法（将冲突的前面的地址hash和现在的地址hash替换）
                if (!m_ConflitHashes.Contains(hash))
                {
                    tempStrList.Add(tempHash[hash]);
                    // The key is kept with a null value, so h stays occupied and later strings
                    // landing on it keep probing.
                    tempHash[hash] = null;
                    m_ConflitHashes.Add(hash);
                }

                hash = Hash(str1, offset++);
            }

            tempHash.Add(hash, str1);
            // Remove drops the first equal entry, which is str1 at index 0.
            tempStrList.Remove(str1);
        }
    }

    //使用上一次检测出的冲突地址Hash
    public void InitPool(List<int> serializedDatas)
    {
        if (m_ConflitHashes == null)
            m_ConflitHashes = new HashSet<int>();
        else
            m_ConflitHashes.Clear();

        for (int i = 0; i < serializedDatas.Count; i++)
        {
            m_ConflitHashes.Add(serializedDatas[i]);
        }
    }

    /// <summary>
    /// 得到一个hash表
    /// </summary>
    public List<int> GetSerializeData()
    {       //返回上次检测出的冲突的地址Hash
        // HashSet order is not fixed, but InitPool(List<int>) only needs membership.
        List<int> ret = new List<int>(m_ConflitHashes.Count);
        foreach (int i in m_ConflitHashes)
        {
            ret.Add(i);
        }

        return ret;
    }

    /// <summary>
    /// Get the hash
    /// 计算一个功地址的Hash
    /// </summary>
    public int GetHash(string str)
    {
        return FindHash(str);
    }

    //得到一个hash
    private int FindHash(string path, int offset = 0)
    {
        int hash = Hash(path, offset);
        if (m_ConflitHashes == null)
        {
            calrivio.TRACE.ErrorLn("m_ConflitHashes == null，字符串哈希池没有初始化");
            return hash;
        }

        // Each conflicting hash raises the offset by one, the same probe order InitPool used.
        if (m_ConflitHashes.Contains(hash))
        {
            return FindHash(path, offset + 1);
        }
        return hash;
    }

    //计算一个地址的Hash
    private int Hash(string str, int offset = 0)
    {
        // The offset changes only the seed; each step computes hash*33 plus the lowercased
        // character, and overflow wraps in an unchecked context.
        int hash = 5381 + offset;
        for (int i = 0; i < str.Length; ++i)
        {
            hash = (hash << 5) + hash + char.ToLower(str[i]);
        }
        return hash;
    }
}
