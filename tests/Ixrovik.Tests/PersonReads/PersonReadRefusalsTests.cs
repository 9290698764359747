/*
 * Checks how a refused person read is reported on the response and which acting subjects count as
 * a signed-in person. With builds a bare HttpContext whose request services hold only a fixed
 * acting-subject accessor, so PersonOf reads the subject through dependency injection.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Content;
using Ixrovik.Server.Content;
using Ixrovik.Users;
using Xunit;

namespace Ixrovik.Tests.PersonReads;

public class PersonReadRefusalsTests
{
    private sealed class Fixed : IActingSubjectAccessor
    {
        public ActingSubject Current { get; init; }
    }

    private static HttpContext With(ActingSubject subject) => new DefaultHttpContext
    {
        RequestServices = new ServiceCollection().AddSingleton<IActingSubjectAccessor>(new Fixed { Current = subject }).BuildServiceProvider()
    };

    [Fact]
    public void A_refusal_is_named_on_the_response()
    {
        var context = new DefaultHttpContext();
        PersonReadRefusals.Name(context.Response, new { reason = "no view" });
        // The header value is URL-escaped JSON of the anonymous object, so it is unescaped before
        // the comparison.
        Assert.Equal("{\"reason\":\"no view\"}", Uri.UnescapeDataString(context.Response.Headers[PersonReadRefusals.Header].ToString()));
    }

    [Fact]
    public void Only_a_signed_in_person_is_read_as()
    {
        // ActingSubject.Unknown is not a person, so PersonOf gives null. A person subject comes
        // back as the very same instance.
        Assert.Null(PersonReadActionScope.PersonOf(With(ActingSubject.Unknown)));
        var person = new ActingSubject(ActingSubjectKind.Person, "7", "ann");
        Assert.Same(person, PersonReadActionScope.PersonOf(With(person)));
    }
}
