// Stand-in for the client program's sign-in service entry (the login service that fetched the
// server list from an entry URL or its backup). Nothing here signs in: the update engine only
// hands it the two URLs.
namespace calrivio.UpdateEngine
{
    public class ServiceEntry
    {
        /// <summary>
        /// True when an entry URL is given.
        /// </summary>
        public bool RequestEntry(string szEntryUrl, string szBackupUrl)
        {
            return !string.IsNullOrEmpty(szEntryUrl);
        }
    }
}
