/*
 * Static values Ver, Key and PW; only Key can be reassigned.
 */
namespace calrivio
{
    public class GameConfig
    {
        public static readonly string Ver = "21041402";

        public static uint Key = 0xffffffff;

        public static readonly string PW = "PW";

    }
}
