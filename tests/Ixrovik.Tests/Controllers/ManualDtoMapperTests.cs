/*
 * Checks ManualDtoMapper.ToDto for three manual shapes. Table of contents nodes keep their tree
 * and a HasContent flag per node. Sections carry their content, UI selectors and related sections
 * and subsections as link lists. Search hits keep their breadcrumb order. Guid ids become strings
 * in the "D" format, which is hyphenated and has no braces.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Settings;
using Xunit;

namespace Ixrovik.Tests.Controllers;

/// <summary>
/// The Edit Manual answers IxrovikController builds from the manual store.
/// </summary>
public class ManualDtoMapperTests
{
    [Fact]
    public void TheTableOfContentsKeepsItsTreeWithIdsInTheDFormat()
    {
        var childId = Guid.NewGuid();
        var node = new ManualTocNode
        {
            Id = Guid.NewGuid(),
            Title = "Editing",
            Children = { new ManualTocNode { Id = childId, Title = "Fields", HasContent = true } }
        };

        // Mapping recurses into Children, and the leaf child comes back with an empty child list
        // rather than null.
        var dto = ManualDtoMapper.ToDto(node);

        Assert.Equal(node.Id.ToString("D"), dto.Id);
        Assert.False(dto.HasContent);
        var child = Assert.Single(dto.Children);
        Assert.Equal((childId.ToString("D"), "Fields", true), (child.Id, child.Title, child.HasContent));
        Assert.Empty(child.Children);
    }

    [Fact]
    public void ASectionListsItsRelatedSectionsAndSubsectionsAsLinks()
    {
        var related = new ManualLink { Id = Guid.NewGuid(), Title = "Publishing" };
        var section = new ManualSectionView
        {
            Id = Guid.NewGuid(),
            Content = "<p>text</p>",
            UiSelectors = "#publish",
            RelatedSections = { related },
            Subsections = null
        };

        // Subsections is null on the source, yet the DTO holds an empty list, so callers can
        // enumerate it without checking for null.
        var dto = ManualDtoMapper.ToDto(section);

        Assert.Equal(("<p>text</p>", "#publish"), (dto.Content, dto.UiSelectors));
        Assert.Equal((related.Id.ToString("D"), "Publishing"), (Assert.Single(dto.RelatedSections).Id, dto.RelatedSections[0].Title));
        Assert.Empty(dto.Subsections);
    }

    [Fact]
    public void ASearchHitKeepsItsBreadcrumbRootFirst()
    {
        var hit = new ManualSearchHit { Id = Guid.NewGuid(), Title = "Fields", Breadcrumb = new List<string> { "Editing", "Pages" } };

        // The breadcrumb is copied in its given order, root first.
        Assert.Equal(new[] { "Editing", "Pages" }, ManualDtoMapper.ToDto(hit).Breadcrumb);
    }
}
