/*
 * Gives each class T one shared instance, which a thread-safe Lazy creates the first time Instance
 * is read.
 */
using System;

namespace calrivio
{
    /// <summary>
    /// 单例基类：第一次读取Instance时创建，线程安全
    /// </summary>
    public class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> m_instance = new Lazy<T>(() => new T(), true);

        public static T Instance
        {
            get { return m_instance.Value; }
        }
    }
}
