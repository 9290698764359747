/*
 * Decides which embedded PDF images to persist and what to name them, and records a reason for
 * every non-null image it leaves out. BuildPlan first sorts the images by first page, then by
 * object reference. It then runs each image through ordered filters: unsupported or empty, smaller
 * than 32 pixels on a side, repeated object reference, repeated SHA-256 content, the image-count
 * cap and the byte-total cap. Survivors get contiguous sequence numbers and file names built from
 * the sanitized PDF name. Null entries are dropped silently but still count toward
 * DiscoveredImageCount.
 */
using static Ixrovik.Utils.PdfParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixrovik.Ai.Functions
{
    public static class PdfImagePersistencePlanner
    {
        private const int MinImageDimension = 32;

        public static PdfImagePersistencePlan BuildPlan(
            string pdfFileName,
            IEnumerable<PdfEmbeddedImage> extractedImages,
            int maxImages,
            long maxTotalBytes)
        {
            // Images without page numbers, and null entries, sort last by using int.MaxValue as
            // the key. Ties are ordered by object reference so that the sequence numbers are
            // deterministic.
            List<PdfEmbeddedImage> images = (extractedImages ?? Enumerable.Empty<PdfEmbeddedImage>())
                .OrderBy(image => image != null && image.PageNumbers != null && image.PageNumbers.Count > 0
                    ? image.PageNumbers[0]
                    : int.MaxValue)
                .ThenBy(image => image?.ObjectReference, StringComparer.Ordinal)
                .ToList();

            PdfImagePersistencePlan plan = new PdfImagePersistencePlan
            {
                DiscoveredImageCount = images.Count,
                SupportedImageCount = images.Count(image => image != null && image.IsSupported && image.ImageBytes != null && image.ImageBytes.Length > 0),
                PersistableImages = new List<PersistablePdfImagePlan>(),
                SkippedImages = new List<PdfImageSkipRecord>()
            };

            string sanitizedBaseName = SanitizeBaseName(Path.GetFileNameWithoutExtension(pdfFileName));
            HashSet<string> seenObjectReferences = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> seenHashes = new HashSet<string>(StringComparer.Ordinal);
            long selectedBytes = 0;

            foreach (PdfEmbeddedImage image in images)
            {
                if (image == null)
                {
                    continue;
                }

                if (!image.IsSupported || image.ImageBytes == null || image.ImageBytes.Length == 0)
                {
                    plan.SkippedImages.Add(PdfImageSkipRecord.FromImage(image, image.SkipReason ?? "Image was not supported for persistence."));
                    continue;
                }

                if (image.Width < MinImageDimension || image.Height < MinImageDimension)
                {
                    plan.SkippedImages.Add(PdfImageSkipRecord.FromImage(image, $"Skipped image smaller than {MinImageDimension}x{MinImageDimension} ({image.Width}x{image.Height})."));
                    continue;
                }

                // Only non-blank references are deduplicated. An image whose reference is blank
                // goes on to the content-hash check.
                if (!string.IsNullOrWhiteSpace(image.ObjectReference) && !seenObjectReferences.Add(image.ObjectReference))
                {
                    plan.DuplicateCount++;
                    plan.SkippedImages.Add(PdfImageSkipRecord.FromImage(image, "Skipped duplicate image object reference."));
                    continue;
                }

                string hash = ComputeSha256(image.ImageBytes);
                // The hash is recorded before the cap checks run. An image later skipped for a
                // limit still claims its hash, so an identical copy after it is counted as a
                // duplicate, not as over the limit.
                if (!seenHashes.Add(hash))
                {
                    plan.DuplicateCount++;
                    plan.SkippedImages.Add(PdfImageSkipRecord.FromImage(image, "Skipped duplicate image content."));
                    continue;
                }

                // A maxImages of zero or less means no cap. Once the cap is reached, each later
                // distinct image is still examined and counted in OverLimitCount.
                if (maxImages > 0 && plan.PersistableImages.Count >= maxImages)
                {
                    plan.Truncated = true;
                    plan.OverLimitCount++;
                    plan.SkippedImages.Add(PdfImageSkipRecord.FromImage(image, $"Skipped because the max image limit of {maxImages} was reached."));
                    continue;
                }

                // Only the image that would overflow the cap is skipped, so a smaller one can
                // still fit. For example, with a limit of 100 and 80 selected, a 30-byte image is
                // skipped, but a later 15-byte image brings the total to 95. A limit of zero or
                // less disables the cap.
                if (maxTotalBytes > 0 && selectedBytes + image.ImageBytes.Length > maxTotalBytes)
                {
                    plan.Truncated = true;
                    plan.OverLimitCount++;
                    plan.SkippedImages.Add(PdfImageSkipRecord.FromImage(image, $"Skipped because the max total image bytes limit of {maxTotalBytes} was reached."));
                    continue;
                }

                // The sequence number is one-based among accepted images only. For example,
                // "Annual Report.pdf" with a first accepted PNG on page 3 gives
                // "annual-report-p3-img1.png". An image with no pages gets p0, and a blank
                // extension becomes jpg.
                int sequence = plan.PersistableImages.Count + 1;
                int firstPage = image.PageNumbers != null && image.PageNumbers.Count > 0 ? image.PageNumbers[0] : 0;
                string extension = string.IsNullOrWhiteSpace(image.FileExtension) ? "jpg" : image.FileExtension;
                string sanitizedFileName = $"{sanitizedBaseName}-p{firstPage}-img{sequence}.{extension}";

                plan.PersistableImages.Add(new PersistablePdfImagePlan
                {
                    Image = image,
                    ContentHash = hash,
                    FileName = sanitizedFileName,
                    SequenceNumber = sequence
                });
                selectedBytes += image.ImageBytes.Length;
            }

            return plan;
        }

        internal static string SanitizeBaseName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "pdf-image";
            }

            // The value is lowercased, then each run of characters outside a-z and 0-9 becomes one
            // hyphen. Non-ASCII letters count as outside, so "ünïcode!!" becomes "-n-code-", which
            // is trimmed to "n-code". A result that ends up empty falls back to "pdf-image".
            string sanitized = value.Trim().ToLowerInvariant();
            sanitized = Regex.Replace(sanitized, "[^a-z0-9]+", "-");
            sanitized = Regex.Replace(sanitized, "-+", "-").Trim('-');
            return string.IsNullOrWhiteSpace(sanitized) ? "pdf-image" : sanitized;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters. Null or empty input yields an empty string, which
        /// BuildPlan never hashes because empty images are filtered out first.
        /// </summary>
        internal static string ComputeSha256(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return string.Empty;
            }

            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString();
            }
        }
    }

    public sealed class PdfImagePersistencePlan
    {
        public PdfImagePersistencePlan()
        {
            PersistableImages = new List<PersistablePdfImagePlan>();
            SkippedImages = new List<PdfImageSkipRecord>();
        }

        public int DiscoveredImageCount { get; set; }

        public int SupportedImageCount { get; set; }

        /// <summary>
        /// Counts both repeated object references and repeated content.
        /// </summary>
        public int DuplicateCount { get; set; }

        public int OverLimitCount { get; set; }

        /// <summary>
        /// Set when at least one image was skipped for the count cap or the byte cap.
        /// </summary>
        public bool Truncated { get; set; }

        public List<PersistablePdfImagePlan> PersistableImages { get; set; }

        public List<PdfImageSkipRecord> SkippedImages { get; set; }
    }

    public sealed class PersistablePdfImagePlan
    {
        public PdfEmbeddedImage Image { get; set; }

        public string ContentHash { get; set; }

        public string FileName { get; set; }

        public int SequenceNumber { get; set; }
    }

    public sealed class PdfImageSkipRecord
    {
        /// <summary>
        /// Copies the page numbers into a new list, giving an empty list when the image or its
        /// pages are null.
        /// </summary>
        public static PdfImageSkipRecord FromImage(PdfEmbeddedImage image, string reason)
        {
            return new PdfImageSkipRecord
            {
                ObjectReference = image?.ObjectReference,
                PageNumbers = image?.PageNumbers != null ? new List<int>(image.PageNumbers) : new List<int>(),
                Filter = image?.TerminalFilter,
                Reason = reason
            };
        }

        public string ObjectReference { get; set; }

        public List<int> PageNumbers { get; set; }

        public string Filter { get; set; }

        public string Reason { get; set; }
    }
}
