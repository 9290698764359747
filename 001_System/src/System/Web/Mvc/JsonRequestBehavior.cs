/*
 * Two choices for JSON responses to GET requests; AllowGet is zero, the default.
 */
namespace System.Web.Mvc
{
    public enum JsonRequestBehavior
    {
        AllowGet,
        DenyGet
    }
}
