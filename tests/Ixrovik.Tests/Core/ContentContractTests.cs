/*
 * Covers the content layer's shared contracts. A store registration keys each service by its
 * marked interface, stated write roles count only on writable stores, and the versioning helpers
 * decide which versions are exact. It also checks the strict prefetch scope, the nesting of
 * AmbientScope values, media request paths and URLs, media upload spooling and its size limit, and
 * the detection of executable markup inside tags.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Media;
using Ixrovik.Operations;
using Ixrovik.Providers;
using Xunit;

namespace Ixrovik.Tests.Core;

/// <summary>
/// This attribute makes the interface a contract that a registration can key a service under. The
/// interface needs no members because only the keying is tested.
/// </summary>
[ContentCapabilityService]
public interface IContentTestService
{
}

/// <summary>
/// Lock is declared as a writing role, so its support level depends on whether the store can write.
/// </summary>
[ContentCapabilityRole(ContentCapability.Lock, Writes = true)]
public interface IContentTestLocking
{
}

public class ContentContractTests
{
    sealed class Service : IContentTestService;

    sealed class Locking : IContentTestLocking;

    static ContentStore Store(bool canWrite) => new("store-1", "Store one", "test", canWrite);

    [Fact]
    public void Registration_keys_each_service_under_its_contract()
    {
        var service = new Service();
        var registration = new ContentStoreRegistration(Store(true), [service]);

        Assert.Same(service, registration.GetCapability<IContentTestService>());
        Assert.Null(new ContentStoreRegistration(Store(true), []).GetCapability<IContentTestService>());
        // A type no registration can key is refused rather than answered with null.
        Assert.Throws<InvalidOperationException>(() => registration.GetCapability<IDisposable>());
    }

    [Fact]
    public void Registration_refuses_two_services_behind_one_contract()
    {
        // Two instances behind the same contract make the constructor throw instead of keeping one
        // of them.
        Assert.Throws<ArgumentException>(() => new ContentStoreRegistration(Store(true), [new Service(), new Service()]));
    }

    [Fact]
    public void Stated_write_role_counts_only_on_a_writable_store()
    {
        var locking = new Locking();
        var writable = new ContentStoreRegistration(Store(true), [locking]);
        var readOnly = new ContentStoreRegistration(Store(false), [locking]);

        // On a writable store the stated write role is ReadWrite and GetStatedCapability returns
        // that same instance. The same service on a read-only store gives None.
        Assert.Equal(CapabilitySupport.ReadWrite, writable.Capabilities.Lock);
        Assert.Same(locking, writable.GetStatedCapability(ContentCapability.Lock, true));
        Assert.Equal(CapabilitySupport.None, readOnly.Capabilities.Lock);
        // No store states versions here, so it is unversioned.
        Assert.True(ContentStoreVersioning.IsUnversioned(writable.Capabilities));
    }

    /// <summary>
    /// In these cases an unversioned store treats only version 0 as exact. A versioned store treats
    /// version 3 as exact with locale en, but not version 0 and not a blank locale. CreatedVersion
    /// is 0 when unversioned and 1 otherwise.
    /// </summary>
    [Theory]
    [InlineData(true, 0, "en", true)]
    [InlineData(true, 1, "en", false)]
    [InlineData(false, 0, "en", false)]
    [InlineData(false, 3, "en", true)]
    [InlineData(false, 3, " ", false)]
    public void Exact_version_depends_on_the_store_versioning(bool unversioned, int version, string locale, bool exact)
    {
        var coordinate = new ContentEditCoordinate(new ContentItemAddress("store-1", Guid.NewGuid()), locale, version);

        Assert.Equal(exact, ContentStoreVersioning.IsExactVersion(coordinate, unversioned));
        Assert.Equal(unversioned ? 0 : 1, ContentStoreVersioning.CreatedVersion(unversioned));
    }

    [Fact]
    public void Strict_prefetch_scope_throws_on_a_read_it_does_not_hold()
    {
        var held = Guid.NewGuid();
        var deferred = Guid.NewGuid();
        // Outside any scope every read passes.
        ContentPrefetch.RequireHeld("store-1", Guid.NewGuid(), "Read");

        // In a strict scope, ids added with Hold and ids returned by a Defer callback both count
        // as held. The failing read pairs a held id with another store, so holding is keyed by
        // store and id together, and the miss is also recorded in Misses.
        using var scope = ContentPrefetchScope.Open("test boundary", strict: true);
        ContentPrefetch.Hold("store-1", held);
        scope.Defer("store-1", () => [deferred]);

        ContentPrefetch.RequireHeld("store-1", held, "Read");
        ContentPrefetch.RequireHeld("store-1", deferred, "Read");
        var missed = Assert.Throws<ContentPrefetchMissException>(() => ContentPrefetch.RequireHeld("store-2", held, "Children"));
        Assert.Equal("Children", missed.Miss.Member);
        Assert.Single(scope.Misses);
    }

    [Fact]
    public void Ambient_scope_returns_to_the_outer_value_when_disposed()
    {
        // Each new Frame becomes CurrentValue until it is disposed, and then the enclosing value
        // returns. With no frame open, HasValue is false and CurrentValue is null.
        Assert.False(Frame.HasValue);
        using (new Frame("outer"))
        {
            using (new Frame("inner"))
                Assert.Equal("inner", Frame.CurrentValue);
            Assert.Equal("outer", Frame.CurrentValue);
        }
        Assert.Null(Frame.CurrentValue);
    }

    sealed class Frame(string value) : AmbientScope<string, Frame>(value);

    [Fact]
    public void Media_request_path_reads_ids_and_relative_paths()
    {
        var id = Guid.NewGuid();

        // An N-format id with .ashx gives that id as the only candidate. A relative path gives
        // candidates with and without its extension, and a path containing .. parses to null.
        var byId = MediaRequestPath.TryParse(id.ToString("N") + ".ashx");
        var byPath = MediaRequestPath.TryParse("images/logo.png");

        Assert.Equal([id], byId!.IdCandidates);
        Assert.Empty(byPath!.IdCandidates);
        Assert.Equal(["images/logo", "images/logo.png"], byPath.RelativePathCandidates);
        Assert.Null(MediaRequestPath.TryParse("images/../secret"));
        // The built URL here is a path under /-/media/ with the N-format id and .ashx, and the
        // limits appear as mw and mh.
        Assert.Equal("/-/media/" + id.ToString("N") + ".ashx?mw=96&mh=96",
            MediaUrl.Build(id, new MediaUrlOptions { MaxWidth = 96, MaxHeight = 96 }, "https://host"));
    }

    [Fact]
    public async Task Media_upload_is_spooled_described_and_limited()
    {
        var directory = Path.Combine(Path.GetTempPath(), "ixrovik-tests-" + Guid.NewGuid().ToString("N"));
        // A 4-byte threshold and a 16-byte maximum make the 10-byte upload spool to a file in the
        // temporary directory and the 17-byte one fail.
        var resolver = new MediaMetadataResolver(null, new MediaSpoolOptions { ThresholdBytes = 4, MaxUploadBytes = 16, TempDirectory = directory });
        try
        {
            using (var resolved = await resolver.ResolveAsync("Logo", "logo.PNG", new MemoryStream(new byte[10]), 10, "alt", "en"))
            {
                Assert.Equal("png", resolved.Content.Extension);
                Assert.Equal("image/png", resolved.Content.MimeType);
                Assert.Equal(10, resolved.Spool.Length);
                Assert.Single(Directory.GetFiles(directory));
            }

            // Disposing releases the spool file.
            Assert.Empty(Directory.GetFiles(directory));
            // 17 bytes exceeds MaxUploadBytes of 16, so resolution throws. An unknown extension
            // has no MIME type.
            await Assert.ThrowsAsync<InvalidDataException>(() => resolver.ResolveAsync("Big", "big.bin", new MemoryStream(new byte[17]), null, null, null));
            Assert.Null(MediaMetadataResolver.ResolveMimeType(".unknown"));
        }
        finally
        {
            // Removes the per-test directory even when an assertion fails.
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }

    /// <summary>
    /// A script element, an on-attribute and a javascript: address inside a tag are reported, the
    /// last even when one letter is written as a character reference. The same word in plain text
    /// is not reported.
    /// </summary>
    [Theory]
    [InlineData("<p>Hello</p><script>alert(1)</script>", "a <script> element")]
    [InlineData("<img src=\"x.png\" onerror=\"alert(1)\">", "an event-handler attribute (onerror)")]
    [InlineData("<a href=\"jav&#x61;script:alert(1)\">x</a>", "a javascript: address")]
    [InlineData("<p>Online = javascript: a language</p>", null)]
    public void Executable_markup_is_found_in_tags_only(string value, string? finding)
    {
        Assert.Equal(finding, Ixrovik.Markup.ExecutableMarkup.Find(value));
    }
}
