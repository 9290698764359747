using System;

namespace Ixrovik.Licensing
{
    /// <summary>
    /// Custom assembly attribute to contain the build date of Ixrovik.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
    public sealed class BuildDateAttribute : Attribute
    {
        /// <summary>
        /// Received build date. Must be in ISO-8601 <c>yyyy-MM-dd</c> format.
        /// </summary>
        public string BuildDate { get; }

        /// <summary>
        /// Creates the attribute from an ISO-8601 date string.
        /// </summary>
        /// <param name="buildDate">The build date, in ISO-8601 <c>yyyy-MM-dd</c> format.</param>
        public BuildDateAttribute(string buildDate)
        {
            BuildDate = buildDate;
        }

        /// <summary>
        /// Gets the build date as a <see cref="DateTime"/>, or <see cref="DateTime.MinValue"/> when the
        /// date cannot be parsed.
        /// </summary>
        public DateTime GetBuildDateTime()
        {
            // DateTime.TryParse uses the current culture and yields a Kind of Unspecified, so a
            // value such as "2024-03-01" gives local midnight without a zone.
            if (DateTime.TryParse(BuildDate, out DateTime result))
            {
                return result;
            }

            // MinValue signals an unreadable date; a caller comparing it against a license's
            // maximum build date will treat the build as older than any limit.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Gets the build date of the current assembly, or <see cref="DateTime.MinValue"/> if the
        /// <see cref="BuildDateAttribute"/> is missing or its date cannot be parsed.
        /// </summary>
        public static DateTime GetCurrentBuildDate()
        {
            // The attribute is read from the assembly that defines this type, not from the calling
            // or entry assembly.
            var attr = (BuildDateAttribute)Attribute.GetCustomAttribute(
                typeof(BuildDateAttribute).Assembly,
                typeof(BuildDateAttribute));
            return attr?.GetBuildDateTime() ?? DateTime.MinValue;
        }
    }
}
