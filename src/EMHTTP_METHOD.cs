/*
 * HTTP request transport kinds numbered below a MAX bound, with EMHTTP_GET sharing value 0 with
 * the WWW kind.
 */
namespace calrivio
{
    /// <summary>
    /// HTTP请求方式；CHttp在[EMHTTP_METHOD_WWW, EMHTTP_METHOD_MAX)之间的都用CHTTPWebRequest
    /// </summary>
    public enum EMHTTP_METHOD
    {
        EMHTTP_METHOD_WWW = 0,
        EMHTTP_METHOD_HTTPWEB = 1,
        EHHTTP_METHOD_UNITYWEB = 2,
        EMHTTP_METHOD_MAX = 3,

        EMHTTP_GET = EMHTTP_METHOD_WWW,     // GET请求
    }
}
