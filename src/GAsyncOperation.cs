/*
 * Runnable wrapper whose OnExcute yields the subclass's DoTask inside a WaitForIEnumerator and
 * sets isDone once it resumes. Cancelling also sets isDone and is always allowed.
 */
using System.Collections.Generic;

namespace calrivio
{
    public abstract class GAsyncOperation : IRunnable
    {
        protected bool isDone = false;

        protected abstract System.Collections.IEnumerator DoTask();

        public System.Collections.IEnumerator OnExcute()
        {
            yield return new WaitForIEnumerator(DoTask());
            isDone = true;
        }

        public void OnCanceled()
        {
            isDone = true;
        }

        public bool CanCancel()
        {
            return true;
        }
    }

}
