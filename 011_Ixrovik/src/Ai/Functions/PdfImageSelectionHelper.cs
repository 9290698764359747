/*
 * Numbers a PDF's embedded images per page and filters them by caller criteria.
 * BuildDiscoveryRecords sorts the images and gives each one a 1-based index on every page it
 * appears on. GetSelectedObjectReferences matches those records against object references,
 * resource names or page:index pairs and returns the matching object references.
 * GetDiscoveryRecordsForResult keeps only the records in that set unless the call is
 * discovery-only. Page:index selectors only point at the intended images when the records come
 * from BuildDiscoveryRecords over the same image list.
 */
using static Ixrovik.Utils.PdfParser;

namespace Ixrovik.Ai.Functions;

public static class PdfImageSelectionHelper
{
    public static List<PdfImageDiscoveryRecord> BuildDiscoveryRecords(IEnumerable<PdfEmbeddedImage>? extractedImages)
    {
        // Images sort by their first listed page number (not the smallest), with pageless images
        // last, then by object reference, so the numbering repeats for the same input.
        var ordered = (extractedImages ?? Enumerable.Empty<PdfEmbeddedImage>())
            .Where(image => image != null)
            .OrderBy(image => image.PageNumbers != null && image.PageNumbers.Count > 0 ? image.PageNumbers[0] : int.MaxValue)
            .ThenBy(image => image.ObjectReference, StringComparer.Ordinal)
            .ToList();
        // Shared across all images, so each page's indexes run 1, 2, 3 in sort order.
        var pageCounters = new Dictionary<int, int>();
        var records = new List<PdfImageDiscoveryRecord>(ordered.Count);

        foreach (var image in ordered)
        {
            var pageSelections = new List<PdfImagePageSelection>();
            // Non-positive and repeated page numbers are skipped. Example: image A on page 1 and
            // image B on pages 1 and 2 give A 1:1, and B 1:2 and 2:1.
            foreach (var pageNumber in (image.PageNumbers ?? new List<int>())
                     .Where(pageNumber => pageNumber > 0)
                     .Distinct()
                     .OrderBy(pageNumber => pageNumber)
                     .ToList())
            {
                if (!pageCounters.TryGetValue(pageNumber, out var imageIndex))
                {
                    imageIndex = 0;
                }

                imageIndex++;
                pageCounters[pageNumber] = imageIndex;

                pageSelections.Add(new PdfImagePageSelection
                {
                    PageNumber = pageNumber,
                    ImageIndex = imageIndex
                });
            }

            records.Add(new PdfImageDiscoveryRecord
            {
                Image = image,
                PageSelections = pageSelections
            });
        }

        return records;
    }

    public static bool HasSelectors(PdfImageSelectionCriteria? criteria)
    {
        // Checks raw list sizes, so lists holding only blank or non-positive entries still count
        // as selectors, and the selection below then comes out empty instead of holding
        // everything.
        return criteria != null &&
               ((criteria.ObjectReferences?.Count ?? 0) > 0
                || (criteria.ResourceNames?.Count ?? 0) > 0
                || (criteria.PageSelections?.Count ?? 0) > 0);
    }

    public static HashSet<string> GetSelectedObjectReferences(
        IEnumerable<PdfImageDiscoveryRecord>? discoveryRecords,
        PdfImageSelectionCriteria? criteria)
    {
        var records = (discoveryRecords ?? Enumerable.Empty<PdfImageDiscoveryRecord>())
            .Where(record => record?.Image != null && !string.IsNullOrWhiteSpace(record.Image.ObjectReference))
            .ToList();

        // With no selectors, every record's object reference is selected.
        if (!HasSelectors(criteria))
        {
            return new HashSet<string>(records.Select(record => record.Image!.ObjectReference), StringComparer.OrdinalIgnoreCase);
        }

        // Criteria values are trimmed and compared without case. The selectors form a union, so
        // matching any one of them selects the image.
        var objectReferences = new HashSet<string>(
            (criteria!.ObjectReferences ?? new List<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim()),
            StringComparer.OrdinalIgnoreCase);

        var resourceNames = new HashSet<string>(
            (criteria.ResourceNames ?? new List<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim()),
            StringComparer.OrdinalIgnoreCase);

        // Page selectors with a non-positive page or index are dropped; the rest become keys like
        // "3:2".
        var pageSelections = new HashSet<string>(
            (criteria.PageSelections ?? new List<PdfImagePageSelection>())
            .Where(selection => selection != null && selection.PageNumber > 0 && selection.ImageIndex > 0)
            .Select(GetPageSelectionKey),
            StringComparer.OrdinalIgnoreCase);

        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var record in records)
        {
            var image = record.Image!;
            var matchesObjectReference = !string.IsNullOrWhiteSpace(image.ObjectReference)
                                         && objectReferences.Contains(image.ObjectReference);
            var matchesResourceName = (image.ResourceNames ?? new List<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Any(resourceNames.Contains);
            var matchesPageSelection = (record.PageSelections ?? new List<PdfImagePageSelection>())
                .Any(selection => pageSelections.Contains(GetPageSelectionKey(selection)));

            if (matchesObjectReference || matchesResourceName || matchesPageSelection)
            {
                selected.Add(image.ObjectReference);
            }
        }

        return selected;
    }

    public static List<PdfImageDiscoveryRecord> GetDiscoveryRecordsForResult(
        IEnumerable<PdfImageDiscoveryRecord>? discoveryRecords,
        ISet<string>? selectedObjectReferences,
        bool discoveryOnly)
    {
        var records = (discoveryRecords ?? Enumerable.Empty<PdfImageDiscoveryRecord>())
            .Where(record => record?.Image != null)
            .ToList();
        // Discovery-only keeps every record that has an image, even one without an object
        // reference.
        if (discoveryOnly)
        {
            return records;
        }

        // A null set selects nothing; lookups use the given set's own comparer.
        var selected = selectedObjectReferences ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return records
            .Where(record => !string.IsNullOrWhiteSpace(record.Image!.ObjectReference)
                             && selected.Contains(record.Image.ObjectReference))
            .ToList();
    }

    private static string GetPageSelectionKey(PdfImagePageSelection selection)
    {
        // Page 3, image 2 gives "3:2", the same form on both the criteria side and the record
        // side.
        return $"{selection.PageNumber}:{selection.ImageIndex}";
    }
}
