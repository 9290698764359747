namespace Ixrovik.Server.Content.EditorItems
{
    using System;
    using System.Collections.Generic;
    using Ixrovik.Content;
    using Ixrovik.Content.Contracts;
    using Ixrovik.Content.Editor;
    using Ixrovik.Providers;
    using Ixrovik.Security;
    using Ixrovik.Content.Security;
    using Ixrovik.ComponentProviders;
    using Ixrovik.EditorModel;
    using Ixrovik.Users;
    using Ixrovik.Server.Security;

    /// <summary>
    /// The host's implementation of the shell's <see cref="IEditorItemPolicy"/>, answering each question
    /// against the store the referenced item lives in.
    ///
    /// There is no second evaluator. <see cref="ContractAccessQuestions"/> makes the access decision;
    /// this is that same decision behind the shell's interface.
    ///
    /// An editor page asks many times per edit, so a request-scoped policy remembers the lock state per
    /// (store, item, language, version) and answers repeated questions from that map. The map's lifetime
    /// is the policy's — there is no shared state between requests.
    /// </summary>
    internal sealed class ContractEditorItemPolicy : IEditorItemPolicy
    {
        private readonly IContentStores _stores;
        private readonly Func<string, ContentStoreRegistration> _registrations;
        private readonly ContractAccessQuestions _access;
        private readonly ComponentsProviderFactory _components;
        private readonly Func<string, IContentBrowse> _browse;

        // The lock state LockOf found, keyed on what was asked. Null where nothing is remembered
        // (the policy is not request-scoped).
        private readonly Dictionary<(string Store, Guid Item, string Language, int Version), (bool LockingOn, ContentLock? Holder)>? _locks;

        /// <summary>
        /// Creates the policy over the given stores; with <paramref name="requestScoped"/> the lock state
        /// of each item is remembered for the policy's lifetime.
        /// </summary>
        public ContractEditorItemPolicy(
            IContentStores stores,
            Func<string, ContentStoreRegistration> registrations,
            Func<string, IContentAccess>? faces = null,
            ComponentsProviderFactory? components = null,
            Func<string, IContentBrowse>? browse = null,
            IContentExtensions? extensions = null,
            bool requestScoped = false)
        {
            // Only a request-scoped policy gets a lock map; with null, LockOf asks the store on
            // every call.
            this._locks = requestScoped ? new() : null;
            this._stores = stores ?? throw new ArgumentNullException(nameof(stores));
            this._registrations = registrations ?? throw new ArgumentNullException(nameof(registrations));
            // Where no browse factory is given, the store's own backend browse is used, and an
            // unresolvable store yields null, which callers treat as absent.
            this._browse = browse ?? (storeId => BackendOf(storeId)?.Browse);
            // The caller's browse argument goes through unchanged, so the evaluator sees null when
            // none was given, not this policy's fallback.
            this._access = new ContractAccessQuestions(stores, faces, browse: browse, extensions: extensions);
            this._components = components;
        }

        /// <summary>Whether the referenced item carries a layout.</summary>
        public bool HasLayout(ContentItemReference reference)
        {
            // Where a component provider is registered, it decides whether the item is a page.
            if (this._components != null)
            {
                // The provider's answer is final; the descriptor is not resolved at all on this
                // path.
                return this._components.CanHandlePage(reference);
            }

            var item = this.Describe(reference);
            return item != null && Helper.HasLayout(item);
        }

        /// <summary>What the workspace toolbar may offer the current user on the referenced item.</summary>
        public EditorItemSecurityModel GetSecurity(ContentItemReference reference)
        {
            var item = this.Describe(reference);
            if (item == null)
            {
                // An unresolvable reference gets the default model.
                return new EditorItemSecurityModel();
            }

            return this.SecurityOf(item);
        }

        /// <summary>
        /// What editing the referenced item means for the current user: the item's lock, and whether the
        /// current user may write it.
        /// </summary>
        /// <param name="reference">The item being edited.</param>
        public EditorItemStateModel GetState(ContentItemReference reference)
        {
            // Unlike GetSecurity and CanWriteField, which degrade to a default or false, the state
            // question rejects an unresolvable reference.
            var item = this.Describe(reference)
                ?? throw new ArgumentException("The editor state requires a resolvable content item.", nameof(reference));

            return this.StateOf(item);
        }

        /// <summary>Whether the current user may change one field of the referenced item.</summary>
        public bool CanWriteField(ContentItemReference reference, Guid fieldId)
        {
            var item = this.Describe(reference);
            // The field id is not consulted; every field gets the item-level answer.
            return item != null && this.CanWrite(item);
        }

        /// <summary>
        /// Whether the item carries a layout, once the descriptor is in hand.
        /// </summary>
        internal bool HasLayout(ContentItemDescriptor item)
        {
            ArgumentNullException.ThrowIfNull(item);

            // The component side turns on the reference, so the question is still asked by it.
            if (this._components != null)
            {
                return this._components.CanHandlePage(ContentItemReferences.ToContentItemReference(item));
            }

            // Where the item's own row cannot be resolved, the given descriptor answers.
            return Helper.HasLayout(this.Questioned(item) ?? item);
        }

        /// <summary>
        /// What the workspace toolbar may offer the user on the item —
        /// <see cref="GetSecurity"/>'s answer once the descriptor is in hand.
        /// </summary>
        internal EditorItemSecurityModel SecurityOf(ContentItemDescriptor item)
        {
            ArgumentNullException.ThrowIfNull(item);

            // An item that cannot be resolved gets the default model.
            var asked = this.Questioned(item);
            // An unresolvable item gets the default model rather than an exception.
            return asked == null ? new EditorItemSecurityModel() : new EditorItemSecurityModel
            {
                CanDelete = this._access.Can(ContentAccessRight.Delete, asked),
                CanCreate = this._access.Can(ContentAccessRight.Create, asked),
                CanRename = this._access.Can(ContentAccessRight.Rename, asked),
                CanWrite = this._access.Can(ContentAccessRight.Write, asked),
            };
        }

        /// <summary>
        /// <see cref="GetState"/>'s answer once the descriptor is in hand: the lock holder and whether
        /// locking is on, then the editor access decision for the item.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="item"/> is null.</exception>
        internal EditorItemStateModel StateOf(ContentItemDescriptor item)
        {
            ArgumentNullException.ThrowIfNull(item);

            var asked = this.Questioned(item) ?? throw new ArgumentException(
                "The editor state requires a resolvable content item.",
                nameof(item));
            // The evaluator is asked before the lock so the editor decision and the lock state
            // describe the same resolved row.
            var access = this._access.Editor(asked.StoreId, asked.Id, asked.LanguageName, asked.Version, subject: null, applyFinalStatePolicy: true);
            var (lockingOn, held) = this.LockOf(asked);
            // With no ambient user the user name is null, so no held lock counts as owned.
            var owned = held is { } holder && string.Equals(holder.Holder, AmbientUserContext.Current?.UserName, StringComparison.OrdinalIgnoreCase);

            // The item may be locked when locking is on and it is free or already held by the current user.
            var canLock = lockingOn && (held == null || owned);

            var lockedByAnother = LockedByAnother(held);
            // Only the item-level write right is cut by another user's lock; language and workflow
            // rights pass through from the evaluator.
            var canWriteItem = access.CanWriteItem && !lockedByAnother;

            return new EditorItemStateModel
            {
                LockedBy = held?.Holder ?? string.Empty,
                CanLock = canLock,
                HasLock = held != null,
                CanWriteLanguage = access.CanWriteLanguage,
                CanWriteItem = canWriteItem,
                CanWriteWorkflow = access.CanWriteWorkflow,
                CanWrite = access.CanWriteLanguage && canWriteItem && access.CanWriteWorkflow,
                HasWorkflow = access.HasWorkflow,
                WorkflowState = access.WorkflowState?.Name,
                IsFinalState = access.IsFinalState,
                ReadOnlyReason = lockedByAnother ? EditorReadOnlyReasons.LockedByAnotherUser(held!.Holder) : null,
                ReadOnlyReasonCode = lockedByAnother ? "locked-by-another-user" : null,
            };
        }

        /// <summary>
        /// Whether the current user may change the item: they need the create-version and write rights,
        /// and the item must not be locked by another user.
        /// </summary>
        internal bool CanWrite(ContentItemDescriptor item)
        {
            ArgumentNullException.ThrowIfNull(item);

            // An item that cannot be resolved cannot be written.
            var asked = this.Questioned(item);
            // Both rights are checked before the lock so a user without rights never triggers a
            // lock lookup.
            return asked != null
                && this._access.Can(ContentAccessRight.LanguageWrite, asked)
                && this._access.Can(ContentAccessRight.Write, asked)
                && !LockedByAnother(this.LockOf(asked).Holder);
        }

        /// <summary>
        /// The lock state of an item, and whether its store supports locking at all. Never throws: a
        /// store that cannot say leaves the item unlocked.
        /// </summary>
        private (bool LockingOn, ContentLock? Holder) LockOf(ContentItemDescriptor asked)
        {
            // Null store and language are keyed as empty strings, so a descriptor with a null
            // language and one with an empty language share one remembered entry.
            var key = (asked.StoreId ?? string.Empty, asked.Id, asked.LanguageName ?? string.Empty, asked.Version);
            if (this._locks != null)
            {
                // The map is guarded on every read and write, so concurrent questions in one
                // request cannot corrupt it; the store call itself runs outside the lock.
                lock (this._locks)
                {
                    if (this._locks.TryGetValue(key, out var remembered))
                    {
                        return remembered;
                    }
                }
            }

            var registration = this.RegistrationOf(asked.StoreId);
            // Locking is on only where the store's registration states the lock capability; an
            // unknown store reads as locking off.
            var lockingOn = registration?.GetStatedCapability(ContentCapability.Lock) != null;
            // The holder is looked up only when locking is on, so a store without locking always
            // reports an unlocked item.
            var holder = lockingOn ? this.HolderOf(registration!.Store.Id, asked) : null;
            if (this._locks != null)
            {
                // Last write wins: a repeated read answers the same.
                lock (this._locks)
                {
                    // Two concurrent misses may both ask the store; whichever stores last is what
                    // later questions get.
                    this._locks[key] = (lockingOn, holder);
                }
            }

            return (lockingOn, holder);
        }

        private ContentLock? HolderOf(string storeId, ContentItemDescriptor asked)
        {
            // Without a language or an id there is no single row whose lock could be read.
            if (string.IsNullOrWhiteSpace(asked.LanguageName) || asked.Id == Guid.Empty)
            {
                return null;
            }

            var backend = this.BackendOf(storeId);
            if (backend == null)
            {
                return null;
            }

            try
            {
                var browse = this._browse(storeId);
                if (browse == null)
                {
                    return null;
                }

                // The version the item is on, where there is one; otherwise the current one.
                var selector = asked.Version > 0
                    ? backend.Editable.SelectorForPersistedVersion(asked.Version)
                    : VersionSelector.Current;
                return browse.LockOf(new ContentRef(storeId, asked.Id, asked.LanguageName, selector));
            }
            catch (Exception exception) when (!(exception is ObjectDisposedException or OperationCanceledException))
            {
                return null;
            }
        }

        /// <summary>
        /// Whether someone other than the current user holds the item's lock. An administrator is never
        /// treated as locked out.
        /// </summary>
        private static bool LockedByAnother(ContentLock? held)
        {
            if (held == null)
            {
                return false;
            }

            var asker = AmbientUserContext.Current;
            // A case-insensitive name match counts as the current user's own lock; with no ambient
            // user every held lock belongs to another unless that missing user is an
            // administrator, which it cannot be.
            return !string.Equals(held.Holder, asker?.UserName, StringComparison.OrdinalIgnoreCase) && asker?.IsAdministrator != true;
        }

        /// <summary>
        /// The descriptor the evaluator is asked with: a descriptor that names a language as given; one
        /// that names none is resolved to the item's own row in its store's default language.
        /// </summary>
        private ContentItemDescriptor? Questioned(ContentItemDescriptor item)
        {
            // Only a languageless descriptor is re-resolved; one that names a language is trusted
            // as given, including its version.
            return string.IsNullOrWhiteSpace(item.LanguageName)
                ? this.Describe(new ContentItemReference
                {
                    DatabaseName = item.StoreId,
                    Id = item.Id,
                    Language = string.Empty,
                    Version = 0,
                })
                : item;
        }

        /// <summary>The descriptor a reference names, or null where it cannot be resolved.</summary>
        private ContentItemDescriptor? Describe(ContentItemReference? reference)
        {
            // A missing reference, an empty id or a blank store name resolve to nothing rather
            // than throwing.
            if (reference is null || reference.Id == Guid.Empty || string.IsNullOrWhiteSpace(reference.DatabaseName))
            {
                return null;
            }

            var storeId = AccessRefs.StoreIdOf(this._stores, reference.DatabaseName);
            if (storeId is null)
            {
                return null;
            }

            var store = this.BackendOf(storeId);
            if (store == null)
            {
                return null;
            }

            // Without a language the store's default locale is used; "*" names no single language.
            var unpinned = string.IsNullOrWhiteSpace(reference.Language);
            var language = unpinned ? store.DefaultLocale : reference.Language;
            // A store with no default locale also leaves a languageless reference unresolvable.
            if (string.IsNullOrWhiteSpace(language) || language == "*")
            {
                return null;
            }

            try
            {
                var browse = this._browse(storeId);
                if (browse is null)
                {
                    return null;
                }

                // The version the reference names, where it names a language and a version; otherwise
                // the current one.
                var selector = !unpinned && reference.Version > 0 ? store.Editable.SelectorForPersistedVersion(reference.Version) : VersionSelector.Current;
                var stub = browse.Describe(new ContentRef(storeId, reference.Id, language, selector));

                // Nothing found, or something other than the referenced item, is absent.
                if (stub is null || stub.Reference.ItemId != reference.Id
                    || !string.Equals(stub.Reference.StoreId, storeId, StringComparison.Ordinal))
                {
                    return null;
                }

                // The version answered for: 0 for a moving or unversioned selector, otherwise the
                // persisted version number; a negative number means it cannot be resolved.
                var fetched = stub.Reference.Version;
                // For example a persisted version 3 yields 3, while a current or unversioned
                // answer yields 0.
                var persisted = fetched.IsMoving || fetched.IsUnversioned
                    ? 0
                    : store.Editable.PersistedVersionOf(fetched);
                return persisted < 0 ? null : RequestItemReads.DescriptorOf(stub, persisted);
            }
            catch (Exception exception) when (!(exception is ObjectDisposedException or OperationCanceledException))
            {
                return null;
            }
        }

        private ContentStoreRegistration? RegistrationOf(string? storeName)
        {
            var storeId = AccessRefs.StoreIdOf(this._stores, storeName);
            return storeId is null ? null : this._registrations(storeId);
        }

        private ContentBackend? BackendOf(string storeId)
        {
            try
            {
                return this._stores.Resolve(storeId);
            }
            catch (Exception exception) when (!(exception is OperationCanceledException))
            {
                return null;
            }
        }
    }
}
