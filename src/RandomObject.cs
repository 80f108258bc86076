/*
 * Base type carrying an integer weight for weighted random selection.
 */
namespace calrivio
{
    /// <summary>
    /// Api.GetRandomList的元素基类，Weight是随机权重
    /// </summary>
    public class RandomObject
    {
        public int Weight;
    }
}
