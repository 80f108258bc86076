/*
 * Gives each instance an ID from a static counter in construction order (0, 1, 2 and so on) plus a
 * completion flag.
 */
namespace calrivio
{
    public class GAsynOperation
    {
        public static int index = 0;

        public int ID { get; private set; }

        public GAsynOperation()
        {
            ID = index++;
        }

        public bool isDone = false;

        protected virtual void ResetRequest()
        {
            isDone = false;
        }
    }
}
