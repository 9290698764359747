/*
 * Declares yes-or-no permission checks on content references, locales and creation under a parent.
 * Every check takes an optional ContentSubject that defaults to null. The locale checks come in
 * two overloads: by store id and locale string, or by content reference.
 */
using Ixrovik.Security;

namespace Ixrovik.Content.Contracts;

public interface IContentAccess
{
    bool MayRead(ContentRef reference, ContentSubject subject = null);
    bool MayEdit(ContentRef reference, ContentSubject subject = null);
    bool MayWriteLocale(string storeId, string locale, ContentSubject subject = null);
    bool MayReadLocale(string storeId, string locale, ContentSubject subject = null);
    bool MayCreate(ContentRef parent, string typeKey = null, ContentSubject subject = null);
    bool MayWriteInWorkflow(ContentRef reference, ContentSubject subject = null);
    bool MayLock(ContentRef reference, ContentSubject subject = null);
    bool MayDelete(ContentRef reference, ContentSubject subject = null);

    bool MayRename(ContentRef reference, ContentSubject subject = null);
    bool MayWriteLocale(ContentRef reference, ContentSubject subject = null);
    bool MayReadLocale(ContentRef reference, ContentSubject subject = null);
}
