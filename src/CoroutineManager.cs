/*
 * Runs IEnumerator coroutines cooperatively on one thread: Start steps a routine at once, and
 * Update steps every live routine once per frame. A routine yields a WaitForIEnumerator to run a
 * nested routine to completion before it continues. Any other yielded value pauses the routine
 * until the next frame.
 */
using System.Collections;
using System.Collections.Generic;

namespace calrivio
{
    /// <summary>
    /// 协程执行器：Start立即执行到第一个yield，之后宿主每帧调用一次Update推进所有协程。
    /// 只能在一个线程中使用。
    /// </summary>
    public class CoroutineManager
    {
        private static CoroutineManager m_instance = new CoroutineManager();
        public static CoroutineManager Instance { get { return m_instance; } }

        // 每个协程是一个嵌套协程的栈，栈顶是正在执行的那个
        private List<Stack<IEnumerator>> m_running = new List<Stack<IEnumerator>>();

        public void Start(IEnumerator routine)
        {
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(routine);
            // A routine that finishes without yielding is never stored.
            if (Step(stack))
            {
                m_running.Add(stack);
            }
        }

        /// <summary>
        /// 每帧调用一次；协程里新启动的协程在下一帧才被推进
        /// </summary>
        public void Update()
        {
            List<Stack<IEnumerator>> running = m_running;
            // Swapping in a fresh list before iterating lets Start calls made during a step add to
            // the new list without changing the one being enumerated.
            m_running = new List<Stack<IEnumerator>>();
            foreach (Stack<IEnumerator> stack in running)
            {
                if (Step(stack))
                {
                    m_running.Add(stack);
                }
            }
        }

        // 执行到下一个yield；协程结束时返回false
        private bool Step(Stack<IEnumerator> stack)
        {
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                // A nested routine is pushed and stepped in the same loop, so it runs to its own
                // first pause this frame, and when it ends it is popped and the parent resumes at
                // once. A WaitForIEnumerator with no enumerator is passed over, and the parent
                // advances immediately.
                WaitForIEnumerator wait = top.Current as WaitForIEnumerator;
                if (wait == null)
                {
                    return true;
                }
                if (wait.m_enumerator != null)
                {
                    stack.Push(wait.m_enumerator);
                }
            }
            return false;
        }
    }
}
