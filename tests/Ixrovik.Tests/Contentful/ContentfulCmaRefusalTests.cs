/*
 * Checks that CmaValidationFailedException.TryParse turns a CMA error body into one typed error
 * per field and locale, and returns null for any other body.
 */
using System.Net;
using Ixrovik.Contentful.Cma;
using Xunit;

namespace Ixrovik.Tests.Contentful;

public class ContentfulCmaRefusalTests
{
    [Fact]
    public void ValidationAnswerBecomesTypedErrorsPerFieldAndLocale()
    {
        const string body = """
            { "sys": { "type": "Error", "id": "ValidationFailed" },
              "details": { "errors": [
                { "name": "size", "path": ["fields", "en-US", "title"], "details": "Size must be at most 80" },
                { "name": "notResolvable", "path": ["fields", "de-DE", "hero"], "link": { "type": "Link", "linkType": "Asset", "id": "x1" } },
                "not an object"
              ] } }
            """;

        // Each error's path ["fields", locale, field] gives its locale and field name. The bare
        // string "not an object" is skipped rather than failing the parse.
        var refused = CmaValidationFailedException.TryParse(body, "CMA 422");

        Assert.NotNull(refused);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);
        // The notResolvable error has no details, so its message is built from the link: type
        // "Asset" and id "x1" become "The link to asset 'x1' cannot be resolved".
        Assert.Collection(refused.Errors,
            error => Assert.Equal(new CmaValidationError("size", "en-US", "title", "Size must be at most 80"), error),
            error => Assert.Equal(new CmaValidationError("notResolvable", "de-DE", "hero", "The link to asset 'x1' cannot be resolved"), error));
    }

    [Theory]
    [InlineData("""{ "sys": { "id": "NotFound" }, "details": { "errors": [ { "name": "x" } ] } }""")]
    [InlineData("""{ "sys": { "id": "InvalidEntry" }, "details": { "errors": [] } }""")]
    [InlineData("not json")]
    [InlineData("")]
    public void OtherAnswersStayPlainHttpFailures(string body)
    {
        // Each of these bodies yields null: a different sys id, an empty error list, text that is
        // not JSON, and an empty string.
        Assert.Null(CmaValidationFailedException.TryParse(body, "CMA 422"));
    }
}
