/*
 * Describes a reviewer by name, email and user name.
 */
namespace Ixrovik.Reviews
{
    public class ReviewerInfo
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string UserName { get; set; }
    }
}
