/*
 * Entry point for HTTP requests. It validates the method, URL and handler, then creates a
 * CHTTPWebRequest and starts it. Each of the three known EMHTTP_METHOD values creates the same
 * CHTTPWebRequest type, and no reference to the request is kept, so results reach the caller only
 * through pHandler. Create and Release do nothing.
 */
namespace calrivio
{
    public class CHttp : Singleton<CHttp>
    {
        public bool Create()
        {
            return true;
        }
        
        public void Release()
        {
        }

        public bool Request(EMHTTP_METHOD requestType,string  szUrl, HTTP_Response_Handler pHandler)
        {
            // The range check admits values from EMHTTP_METHOD_WWW up to, but not including,
            // EMHTTP_METHOD_MAX. A value inside that range that has no case below still fails at
            // the default branch.
            if (requestType < EMHTTP_METHOD.EMHTTP_METHOD_WWW || requestType >= EMHTTP_METHOD.EMHTTP_METHOD_MAX)
            {
                TRACE.ErrorLn("CHttp Request failed! UnKnow requestType.");
                return false;
            }
        
            if (string.IsNullOrEmpty(szUrl))
            {
                TRACE.ErrorLn("CHttp Request failed! Incorrect szUrl.");
                return false;
            }
        
            if (pHandler == null)
            {
                TRACE.ErrorLn("CHttp Request failed! pHandler== null.");
                return false;
            }

            IRequest pRequest = null;
            switch (requestType)
            {
                case EMHTTP_METHOD.EMHTTP_METHOD_WWW:
                    pRequest = new CHTTPWebRequest();
                    break;
                case EMHTTP_METHOD.EMHTTP_METHOD_HTTPWEB:
                    pRequest = new CHTTPWebRequest();
                    break;
                case EMHTTP_METHOD.EHHTTP_METHOD_UNITYWEB:
                    pRequest = new CHTTPWebRequest();
                    break;
                default:
                    TRACE.ErrorLn("Unknow EMHTTP_METHOD : " + requestType.ToString());
                    return false;
            }
        
            if (pRequest == null)
            {
                TRACE.ErrorLn("CHttp Create Request Fail : szUrl=" + szUrl);
                return false;
            }
        
            // True only means the request was started. On false, Release clears the handler
            // reference the failed request held before the failure is logged.
            if (!pRequest.Request(requestType, szUrl, pHandler))
            {
                pRequest.Release();
                pRequest = null;
                TRACE.ErrorLn("pRequest.Request Fail : szUrl=" + szUrl);
                return false;
            }
        	  
            return true;
        }

    }
}
