using System;
using System.Collections.Generic;
using System.Linq;
using Boost.App.Core.Models;
using Boost.App.Core.Services;

namespace Boost.App.Core.Interfaces
{
    /// <summary>
    /// Service for managing feature access control based on user licenses.
    /// </summary>
    public class AccessControlService : IAccessControlService
    {
        private readonly IAuthenticationService _authService;

        /// <summary>
        /// Initializes a new instance of the AccessControlService class.
        /// </summary>
        /// <param name="authService">The authentication service to use for license checking.</param>
        public AccessControlService(IAuthenticationService authService)
        {
            // A null service fails at construction rather than on the first access check.
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        }

        /// <summary>
        /// Determines whether the current user has access to a specific feature.
        /// </summary>
        /// <param name="featureCode">The feature code to check access for.</param>
        /// <returns>True if the user has access to the feature; otherwise, false.</returns>
        public bool HasFeature(string featureCode)
        {
            // Blank codes return false here without asking the authentication service.
            if (string.IsNullOrWhiteSpace(featureCode))
            {
                return false;
            }

            return _authService.HasFeature(featureCode);
        }

        /// <summary>
        /// Determines whether the current user has access to a specific sub-feature.
        /// </summary>
        /// <param name="subFeatureCode">The sub-feature code to check access for.</param>
        /// <returns>True if the user has access to the sub-feature; otherwise, false.</returns>
        public bool HasSubFeature(string subFeatureCode)
        {
            if (string.IsNullOrWhiteSpace(subFeatureCode))
            {
                return false;
            }

            return _authService.HasSubFeature(subFeatureCode);
        }

        /// <summary>
        /// Gets all feature codes available to the current user.
        /// </summary>
        /// <returns>A read-only list of feature codes.</returns>
        public IReadOnlyList<string> GetAllFeatures()
        {
            return _authService.Features;
        }

        /// <summary>
        /// Gets all sub-feature codes available to the current user.
        /// </summary>
        /// <returns>A read-only list of sub-feature codes.</returns>
        public IReadOnlyList<string> GetAllSubFeatures()
        {
            return _authService.SubFeatures;
        }

        /// <summary>
        /// Gets a value indicating whether the current user is an ZENLAVO staff member.
        /// </summary>
        public bool IsZenlavoStaff => _authService.IsZenlavoStaff;

        /// <summary>
        /// Gets a value indicating whether the current user is authenticated.
        /// </summary>
        public bool IsAuthenticated => _authService.IsAuthenticated;

        /// <summary>
        /// Gets the current user's name.
        /// </summary>
        public string CurrentUserName => _authService.CurrentUser.FullName;

        /// <summary>
        /// Gets the current user's email.
        /// </summary>
        public string CurrentUserEmail => _authService.CurrentUser.Email;

        /// <summary>
        /// Gets the current organization's name.
        /// </summary>
        public string CurrentOrganizationName => _authService.CurrentOrganization.Name;

        /// <summary>
        /// Determines whether a feature's assignment has expired.
        /// </summary>
        /// <param name="featureCode">The feature code to check.</param>
        /// <returns>True if the feature assignment has expired; otherwise, false.</returns>
        public bool IsFeatureExpired(string featureCode)
        {
            // A blank code is never reported as expired.
            if (string.IsNullOrWhiteSpace(featureCode))
            {
                return false;
            }

            // Matching ignores case, so an expired list entry of "ABC" also expires "abc".
            return _authService.ExpiredFeatures.Contains(featureCode, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines whether a sub-feature's assignment has expired.
        /// </summary>
        /// <param name="subFeatureCode">The sub-feature code to check.</param>
        /// <returns>True if the sub-feature assignment has expired; otherwise, false.</returns>
        public bool IsSubFeatureExpired(string subFeatureCode)
        {
            if (string.IsNullOrWhiteSpace(subFeatureCode))
            {
                return false;
            }

            return _authService.ExpiredSubFeatures.Contains(subFeatureCode, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the access status for a feature.
        /// </summary>
        /// <param name="featureCode">The feature code to check.</param>
        /// <returns>The feature access status.</returns>
        public FeatureAccessStatus GetFeatureStatus(string featureCode)
        {
            // A null or blank code counts as accessible, not unlicensed, so a control with no
            // feature code set is never gated.
            if (string.IsNullOrWhiteSpace(featureCode))
            {
                return FeatureAccessStatus.Accessible;
            }

            // ZENLAVO staff always have access
            if (IsZenlavoStaff)
            {
                return FeatureAccessStatus.Accessible;
            }

            // Check for expired assignments
            if (IsFeatureExpired(featureCode) || IsSubFeatureExpired(featureCode))
            {
                return FeatureAccessStatus.Expired;
            }

            // Check if user has access
            if (HasFeature(featureCode) || HasSubFeature(featureCode))
            {
                return FeatureAccessStatus.Accessible;
            }

            // User doesn't have the feature at all
            return FeatureAccessStatus.Unlicensed;
        }

        /// <summary>
        /// Gets the feature enforcement information from the authentication data.
        /// </summary>
        public IReadOnlyList<FeatureEnforcementInfo> FeatureEnforcement => _authService.FeatureEnforcement;
    }
}
