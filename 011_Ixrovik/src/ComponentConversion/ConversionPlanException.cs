namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// A conversion that cannot be planned; the message is shown to the user.
    /// </summary>
    public sealed class ConversionPlanException : Exception
    {
        public ConversionPlanException(string message) : base(message)
        {
        }
    }
}
