/*
 * Cacheability levels, numbered from one.
 */
namespace System.Web
{
    public enum HttpCacheability
    {
        NoCache = 1,
        Private,
        Server,
        /// <summary>
        /// Same value as Server (3), so Public is 4 and ServerAndPrivate 5.
        /// </summary>
        ServerAndNoCache = Server,
        Public,
        ServerAndPrivate
    }
}
