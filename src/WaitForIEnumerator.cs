/*
 * A plain carrier for one nested IEnumerator, which the constructor stores unchanged in a public
 * field.
 */
using System.Collections;

namespace calrivio
{
    /// <summary>
    /// 协程中yield它表示先把嵌套的协程执行完（包括其中的yield），再继续当前协程
    /// </summary>
    public class WaitForIEnumerator
    {
        public IEnumerator m_enumerator;

        public WaitForIEnumerator(IEnumerator enumerator)
        {
            m_enumerator = enumerator;
        }
    }
}
