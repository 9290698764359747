using Ixrovik.Security;

namespace Ixrovik.Operations
{
    /// <summary>
    /// A cookie the host is asked to set on the response, in the host's own cookie terms.
    /// </summary>
    public sealed class IxrovikCookieInstruction
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool HttpOnly { get; set; }
        public string Path { get; set; }
        public bool Secure { get; set; }
        public IxrovikSameSite SameSite { get; set; }
    }
}
