/*
 * Sends account lookups and impersonation either to resolver and switcher services found through
 * the service locator or to a native adapter from Content.NativeAdapterAccess. The native adapter
 * is used when a service is missing or implements IKernelContentAccess. Lookups check only the
 * resolver, while impersonation needs both services, so one call can use the registered resolver
 * while another uses the adapter. The rest of the file builds CSRF cookie names suffixed with the
 * public URL's non-default port, recognizes anti-forgery cookie names, and holds an immutable CSRF
 * decision record.
 */
using System;
using System.IO;
using Ixrovik.Users;

namespace Ixrovik.Security
{
    public static class ContentSubjects
    {
        /// <summary>
        /// A blank or null name throws here, unlike the lookup methods below, which return null or
        /// false. The registered switcher is used only when both services resolve and neither is
        /// IKernelContentAccess. It receives a subject described by the resolver, while the native
        /// fallback impersonates by the raw name. The returned IDisposable comes from whichever
        /// path ran.
        /// </summary>
        public static IDisposable ImpersonateAccount(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
                throw new ArgumentException("An account name is required.", nameof(userName));

            IContentSubjectResolver resolver
                = DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IContentSubjectResolver)) as IContentSubjectResolver;

            IActingContextSwitcher switcher
                = DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IActingContextSwitcher)) as IActingContextSwitcher;

            // This condition must stay identical to ImpersonationFlowsAcrossAwaits; if only one
            // changes, that property no longer reports which path this method takes.
            if (resolver != null
                && switcher != null
                && resolver is not IKernelContentAccess
                && switcher is not IKernelContentAccess)
            {
                return switcher.Impersonate(resolver.Describe(userName));
            }

            return NativeFaces("Native account impersonation").Impersonate(userName);
        }

        /// <summary>
        /// True exactly when ImpersonateAccount would use the registered switcher rather than the
        /// native adapter. The services are resolved again on every read, so the result follows the
        /// current service provider.
        /// </summary>
        public static bool ImpersonationFlowsAcrossAwaits
        {
            get
            {
                IContentSubjectResolver resolver
                    = DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IContentSubjectResolver)) as IContentSubjectResolver;

                IActingContextSwitcher switcher
                    = DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IActingContextSwitcher)) as IActingContextSwitcher;

                return resolver != null
                    && switcher != null
                    && resolver is not IKernelContentAccess
                    && switcher is not IKernelContentAccess;
            }
        }

        /// <summary>
        /// Blank names short-circuit to null without touching any resolver. Only the resolver is
        /// checked here, so a registered resolver is used even when the switcher is missing.
        /// </summary>
        public static ContentSubject DescribeAccount(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
                return null;

            IContentSubjectResolver resolver = ReplacementSubjectResolver;
            if (resolver != null)
                return resolver.Describe(userName);

            return NativeFaces("Native account resolution").Describe(userName);
        }

        public static bool ExistsAccount(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
                return false;

            // Same resolver selection as DescribeAccount; a blank name returns false before any
            // lookup.
            IContentSubjectResolver resolver = ReplacementSubjectResolver;
            if (resolver != null)
                return resolver.Exists(userName);

            return NativeFaces("Native account resolution").Exists(userName);
        }

        public static bool IsAccountInRole(string userName, string roleName)
        {
            // Both names must be non-blank; otherwise the answer is false without consulting a
            // resolver.
            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(roleName))
                return false;

            IContentSubjectResolver resolver = ReplacementSubjectResolver;
            if (resolver != null)
                return resolver.IsInRole(userName, roleName);

            return NativeFaces("Native account resolution").IsInRole(
                userName,
                roleName);
        }

        public static ContentSubject DescribeAmbient()
        {
            // Yields null when there is no effective ambient user, because ToSubject maps null to
            // null.
            return ToSubject(AmbientUserContext.Effective);
        }

        public static ContentSubject ToSubject(AmbientUser user)
        {
            // Copies the ambient user's fields into a new ContentSubject in constructor order; a
            // null user gives a null subject rather than an anonymous one.
            return user == null
                ? null
                : new ContentSubject(
                    user.UserName,
                    user.IsAdministrator,
                    user.RoleNames,
                    user.DisplayName,
                    user.Email,
                    user.IsAuthenticated,
                    user.SubjectId);
        }

        /// <summary>
        /// A missing service provider yields null through the null-conditional call. A resolver
        /// that also implements IKernelContentAccess is discarded, so callers fall through to the
        /// native adapter.
        /// </summary>
        private static IContentSubjectResolver ReplacementSubjectResolver
        {
            get
            {
                IContentSubjectResolver resolver
                    = DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IContentSubjectResolver)) as IContentSubjectResolver;
                return resolver as IKernelContentAccess == null ? resolver : null;
            }
        }

        /// <summary>
        /// Each call asks Content.NativeAdapterAccess.Create for the adapter, passing the
        /// capability label and null.
        /// </summary>
        private static INativeAccountFaces NativeFaces(string capability)
            => Content.NativeAdapterAccess.Create<INativeAccountFaces>(capability, null);
    }

    /// <summary>
    /// Anti-forgery and readable CSRF cookie names, each suffixed with the public URL's non-default port.
    /// </summary>
    public sealed class CsrfCookiePair
    {
        public CsrfCookiePair(string antiForgery, string readable)
        {
            AntiForgery = antiForgery;
            Readable = readable;
        }

        public string AntiForgery { get; }
        public string Readable { get; }      // e.g. XSRF-TOKEN-6180
    }

    public static class CsrfCookieNames
    {
        public const string ReadableBaseName = "XSRF-TOKEN";
        public const string StatedNameHeader = "X-Ixrovik-CSRF-Cookie";
        private const string MvcCookieBaseName = "__RequestVerificationToken";

        /// <summary>
        /// For a public URL on port 6180 this yields AntiForgeryConfig.CookieName + "-6180" and
        /// "XSRF-TOKEN-6180". For https on 443 both names carry no suffix.
        /// </summary>
        public static CsrfCookiePair For(Uri publicUrl)
        {
            string port = PortSuffix(publicUrl);
            return new CsrfCookiePair(System.Web.Helpers.AntiForgeryConfig.CookieName + port, ReadableBaseName + port);
        }

        internal static string PortSuffix(Uri publicUrl)
        {
            // The IsAbsoluteUri test must come before IsDefaultPort and Port, which a relative Uri
            // cannot answer. Null, relative, default-port or non-positive-port URLs give an empty
            // suffix, so the base names are used unchanged.
            if (publicUrl == null || !publicUrl.IsAbsoluteUri || publicUrl.IsDefaultPort || publicUrl.Port <= 0)
                return string.Empty;
            return "-" + publicUrl.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Matches, case-insensitively, any name starting with the MVC token base, the exact
        /// configured anti-forgery cookie name, the bare readable name, or the readable name
        /// followed by "-" and one or more digits.
        /// </summary>
        public static bool IsAntiForgeryCookieName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            if (name.StartsWith(MvcCookieBaseName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, System.Web.Helpers.AntiForgeryConfig.CookieName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, ReadableBaseName, StringComparison.OrdinalIgnoreCase))
                return true;

            // "XSRF-TOKEN-" with nothing after the dash is rejected by the length test;
            // "XSRF-TOKEN-6180" passes on to the digit loop.
            if (!name.StartsWith(ReadableBaseName + "-", StringComparison.OrdinalIgnoreCase)
                || name.Length == ReadableBaseName.Length + 1)
                return false;

            for (int index = ReadableBaseName.Length + 1; index < name.Length; index++)
            {
                // Only ASCII '0' to '9' count, so "XSRF-TOKEN-80a" is rejected at the 'a'.
                if (name[index] < '0' || name[index] > '9')
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Data-only decision object so the security policy can be tested without constructing an
    /// HttpContext.
    /// </summary>
    public sealed class CsrfGuardDecision
    {
        public bool IsUnsafeMethod { get; private set; }
        public bool HeaderPresent { get; private set; }
        public bool OriginPresent { get; private set; }
        public bool RefererPresent { get; private set; }
        public bool Allowed { get; private set; }
        public string Reason { get; private set; }

        /// <summary>
        /// The private constructor forces construction through Create, and the private setters
        /// leave every decision fixed once built.
        /// </summary>
        private CsrfGuardDecision() { }

        public static CsrfGuardDecision Create(
            bool isUnsafeMethod,
            bool headerPresent,
            bool originPresent,
            bool refererPresent,
            bool allowed,
            string reason)
        {
            return new CsrfGuardDecision
            {
                IsUnsafeMethod = isUnsafeMethod,
                HeaderPresent = headerPresent,
                OriginPresent = originPresent,
                RefererPresent = refererPresent,
                Allowed = allowed,
                Reason = reason
            };
        }
    }
}
