using calrivio;
using Xunit;

// The code keeps process-wide state (the trace backend, singletons), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace calrivio.Tests
{
    public static class TestEnv
    {
        /// <summary>
        /// What the host does first: Api.Init, and a trace backend before anything logs.
        /// </summary>
        public static void Init()
        {
            Api.Init();
            if (TRACE.m_cTrace == null)
            {
                new TRACE();
            }
        }
    }
}
