/*
 * Validation severities with explicit values from 2 to 6, so default(ValidationLevel), which is 0,
 * matches no named member.
 */
namespace Ixrovik.Validation;

public enum ValidationLevel : int
{
	Suggestion = 2,
	Warning = 3,
	Error = 4,
	Critical = 5,
	Fatal = 6
}
