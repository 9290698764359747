using System;
using Ixrovik.Setup;

namespace Ixrovik.Licensing
{
    /// <summary>
    /// The fail-closed license gate shared by authenticated API surfaces: when the license cannot be
    /// confirmed valid, the request is refused.
    /// </summary>
    public static class LicenseGatePolicy
    {
        /// <summary>
        /// Evaluates the gate in its fixed order: the controller-level setup exemption (honoured only
        /// while setup is in progress), then the license validation itself.
        /// </summary>
        /// <returns>The refusal message when the gate is closed, or null when a request may
        /// proceed.</returns>
        /// <param name="state">The CMS setup state; the exemption applies only while setup is in
        /// progress.</param>
        /// <param name="controllerAllowsSetupBypass">Whether the serving controller grants the
        /// setup-in-progress exemption at all.</param>
        /// <param name="validate">Produces the license validation result, and is not called at all
        /// when the exemption applies.</param>
        public static string Evaluate(
            SetupState state,
            bool controllerAllowsSetupBypass,
            Func<LicenseValidationResult> validate)
        {
            // The delegate is checked before the exemption, so a null delegate throws even while
            // setup is in progress.
            if (validate == null)
                throw new ArgumentNullException(nameof(validate));

            // Both conditions are required: a null state, or setup no longer in progress, means
            // the license is always validated, even for controllers that allow the bypass.
            if (state?.IsSetupInProgress == true && controllerAllowsSetupBypass)
                return null;

            var validation = validate();
            // A missing result counts as a refusal, so the gate stays closed when validation
            // cannot answer.
            if (validation == null)
                return "License validation failed: unavailable - the license service returned no result.";

            // The refusal text embeds Status and Message, for example "License validation failed:
            // expired - License has expired". Disabled() is valid and lets requests through.
            return validation.IsValid
                ? null
                : $"License validation failed: {validation.Status} - {validation.Message}";
        }
    }
}
