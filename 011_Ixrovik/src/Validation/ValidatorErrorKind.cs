/*
 * Classifies validator errors as Build, Run or Reported.
 */
using Ixrovik.Content;

namespace Ixrovik.Validation;

public enum ValidatorErrorKind { Build, Run, Reported }
