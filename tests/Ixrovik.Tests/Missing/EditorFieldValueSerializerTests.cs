using System.IO;
using System.Text;
using System.Text.Json;
using Ixrovik.Content.Editor;
using Ixrovik.EditorModel;
using Ixrovik.EditorModel.Serializers;
using Xunit;

namespace Ixrovik.Tests.Missing;

public class EditorFieldValueSerializerTests
{
    private static readonly SourceBackedEditorItemModelBuilder Builder = new(new IEditorFieldValueSerializer[]
    {
        new SingleLineTextFieldValueSerializer(),
        new MultiLineTextFieldValueSerializer(),
        new NumberFieldValueSerializer(),
        new DateFieldValueSerializer(),
        new CheckboxFieldValueSerializer(),
        new EnhancedNameValueListFieldValueSerializer(),
    });

    private static string Write(string typeKey, string value, string canonical = null)
    {
        var field = new EditorFieldSourceModel { TypeKey = typeKey, RawValue = value, CanonicalValue = canonical };
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            Builder.WriteFieldValue(field, value, new EditorBuildContext("master", "en"), writer);
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    [Fact]
    public void Each_field_type_is_written_in_its_editor_shape()
    {
        Assert.Equal("\"a\\nb\"", Write("multi-line text", "a\nb"));
        Assert.Equal("1234.5", Write("Number", "1,234.5"));
        Assert.Equal("42", Write("integer", "42"));
        Assert.Equal("true", Write("Checkbox", "1"));
        Assert.Equal("{\"date\":\"2026-09-21T10:30:00Z\"}", Write("datetime", "2026-09-21T10:30:00Z"));
        Assert.Equal("[{\"key\":\"a b\",\"value\":\"x=y\"},{\"key\":\"c\",\"value\":\"\"}]", Write("Enhanced Name Value List", "a+b=x%3Dy&junk&c="));
    }

    [Theory]
    [InlineData("number", "", "null")]
    [InlineData("number", "abc", "null")]
    [InlineData("checkbox", "0", "false")]
    [InlineData("checkbox", "yes", "false")]
    [InlineData("date", "", "null")]
    [InlineData("date", "20260921T103000Z", "null")]
    [InlineData("enhanced name value list", "", "[]")]
    public void Empty_or_unreadable_values_give_the_empty_shape(string typeKey, string value, string expected)
    {
        Assert.Equal(expected, Write(typeKey, value));
    }

    [Fact]
    public void The_canonical_value_is_read_where_the_store_spells_the_value_natively()
    {
        Assert.Equal("true", Write("checkbox", "True", canonical: "true"));
        Assert.Equal("{\"date\":\"2026-09-21T00:00:00\"}", Write("date", "2026-09-21 00:00:00", canonical: "2026-09-21T00:00:00"));
    }
}
