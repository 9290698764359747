/*
 * Checks how CsrfGuardPolicy.ParseMode reads the guard setting. Only "warn", matched after
 * trimming and regardless of case, gives Warn. Null, "enforce", "off" and any other value give
 * Enforce.
 */
using Ixrovik.Security;
using Xunit;

namespace Ixrovik.Tests.Controllers;

/// <summary>
/// The CSRF guard mode BaseController reads before every action.
/// </summary>
public class BaseControllerGuardTests
{
    [Theory]
    [InlineData(" warn ", CsrfGuardMode.Warn)]
    [InlineData("WARN", CsrfGuardMode.Warn)]
    [InlineData("enforce", CsrfGuardMode.Enforce)]
    [InlineData(null, CsrfGuardMode.Enforce)]
    [InlineData("off", CsrfGuardMode.Enforce)]
    public void OnlyAnExplicitWarnRelaxesTheGuard(string setting, CsrfGuardMode expected)
    {
        Assert.Equal(expected, CsrfGuardPolicy.ParseMode(setting));
    }
}
