/*
 * Event handler and reactor interfaces, plus register and unregister action values.
 */
namespace calrivio.FileSystem
{
    public interface IEventHandler
    {
        void OnEvent();
    }

    public interface IReactor
    {
    }

    public enum EMReactor
    {
        REGISTER,
        UNREGISTER,
    }
}
