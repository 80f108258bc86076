/*
 * Broadcasts fast events through a shared Instance to at most one listener per EMEventListener
 * slot, UI first and then Lua.
 */
namespace calrivio
{
    public class GameFastEvent
    {
        public enum EMEventListener
        {
            UI = 0,
            Lua = 1,
            Max = 2
        }

        public static readonly GameFastEvent Instance = new GameFastEvent();
        private IGameFastEventlistener[] m_Eventlistener;


        public GameFastEvent()
        {
            // Max is the slot count, so each enum value other than Max indexes one array entry.
            m_Eventlistener = new IGameFastEventlistener[(int) EMEventListener.Max];
        }

        ~GameFastEvent()
        {
        }

        public void Set(EMEventListener nType, IGameFastEventlistener user)
        {
            m_Eventlistener[(int) nType] = user;
        }

        public void FireFastEvent(uint dwEventID, object pContext = null, uint dwNum1 = 0, uint dwNum2 = 0, uint dwNum3 = 0)
        {
            // Calls listeners in slot order and skips empty slots. Set replaces a slot, so a
            // second listener of the same type displaces the first.
            for (var i = 0; i < (int) EMEventListener.Max; i++)
            {
                IGameFastEventlistener user = m_Eventlistener[i];
                if (user == null)
                {
                    continue;
                }

                user.OnFastEvent(dwEventID, pContext, dwNum1, dwNum2, dwNum3);
            }
        }
    };
}
