/*
 * Holds one embedding item, text plus an optional image data URL; HasImage treats a null, empty or
 * whitespace URL as no image.
 */
namespace Ixrovik.Ai
{
    public class EmbeddingInput
    {
        public string Text { get; set; }
        public string ImageDataUrl { get; set; }

        public static EmbeddingInput FromText( string text ) =>
            new EmbeddingInput { Text = text };

        public static EmbeddingInput FromImage( string text, string imageDataUrl ) =>
            new EmbeddingInput { Text = text, ImageDataUrl = imageDataUrl };

        public bool HasImage => !string.IsNullOrWhiteSpace( ImageDataUrl );
    }
}
