/*
 * Parses only the text before the first null character with a parse function the caller supplies,
 * so "12\0abc" is parsed as "12". Text without a null is parsed whole.
 */
namespace calrivio
{
    public static class StringExtensions
    {
        public delegate bool TryParse<T>(string s, out T value);

        /// <summary>
        /// 解析到第一个'\0'为止的文本
        /// </summary>
        public static bool TryGetNumber<T>(string s, out T value, TryParse<T> parseFunc)
        {
            int nEnd = s.IndexOf('\0');
            return parseFunc(nEnd < 0 ? s : s.Substring(0, nEnd), out value);
        }
    }
}
