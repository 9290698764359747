/*
 * Sort order choices, with Ascending as the zero default.
 */
namespace System.Web.UI.WebControls
{
    public enum SortDirection
    {
        Ascending,
        Descending
    }
}
