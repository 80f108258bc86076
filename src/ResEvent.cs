namespace calrivio
{
    /// <summary>
    /// 事件源类型
    /// </summary>
    public class ResEvent
    {
        public enum EV_SRC_TYPE
        {
            ESP_ZERO = 0,   // 最小的源类型，允许为0
        }
    }
}
