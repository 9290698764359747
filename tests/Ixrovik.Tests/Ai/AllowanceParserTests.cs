/*
 * Checks how allowance text is parsed into content and filesystem grants, and how normalized paths
 * are tested against the filesystem confinement.
 */
using System.Linq;
using Ixrovik.Ai;
using Xunit;

namespace Ixrovik.Tests.Ai;

public class AllowanceParserTests
{
    [Fact]
    public void ContentLinesSplitAtTheLastColonAndKeepOnlyKnownOperations()
    {
        var parsed = AgentAllowanceParser.ParseContentAllowances(
            "# comment\r\n/sites/home: edit, EDIT; publish\n\n{0DE95AE4-41AB-4D01-9EB0-67441B7C2450}: create, *\nno-colon\n/x:");

        Assert.Collection(parsed,
            first => Assert.Equal(("/sites/home", 2, "edit"), (first.ItemIdentifier, first.LineNumber, string.Join(",", first.OperationTypes))),
            second => Assert.Equal(("{0DE95AE4-41AB-4D01-9EB0-67441B7C2450}", 4, "*"), (second.ItemIdentifier, second.LineNumber, string.Join(",", second.OperationTypes))));
        Assert.Null(parsed[0].Store);
    }

    [Fact]
    public void FilesystemLinesKeepDriveColonsInThePathAndDropLinesWithoutAKnownOperation()
    {
        // Splitting at the last colon keeps C:\logs whole. Delete is not kept, and the /srv/data
        // line is dropped because no operation is left.
        var parsed = AgentAllowanceParser.ParseFilesystemAllowances(@"C:\logs: read, write, delete" + "\n/srv/data: delete");

        var only = Assert.Single(parsed);
        Assert.Equal(@"C:\logs", only.Path);
        Assert.Equal(new[] { "read", "write" }, only.OperationTypes);
    }

    [Fact]
    public void SystemFoldersAndUncPathsAreOutsideTheConfinementForEveryOperation()
    {
        Assert.NotNull(FilesystemPathHelper.GetConfinementError(FilesystemPathHelper.NormalizePath("/etc/passwd"), "read"));
        Assert.Contains("UNC", FilesystemPathHelper.GetConfinementError(@"\\server\share", "write"));
        Assert.Null(FilesystemPathHelper.GetConfinementError(FilesystemPathHelper.NormalizeRepositorySourcePath("src"), "read"));
    }
}
