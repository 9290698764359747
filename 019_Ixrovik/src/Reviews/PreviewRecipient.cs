/*
 * Settable name, email and user name for an invitation recipient.
 */
namespace Ixrovik.Reviews
{
    public sealed class PreviewRecipient
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string UserName { get; set; }
    }
}
