/*
 * Carries one generated image's bytes together with the cost charged for producing it.
 */
namespace Ixrovik.Ai.Clients
{
    public class ImageGenerationResult
    {
        public byte[] ImageData { get; set; }
        public decimal Cost { get; set; }
    }
}
