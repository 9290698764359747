/*
 * Holds a reviewer's name and email; the class has internal access.
 */
namespace Ixrovik.Reviews
{
    class Reviewer
    {
        public string Name { get; set; }
        public string Email { get; set; }
    }
}
