/*
 * Works out a user's effective permission on a project and checks it against a required one.
 * Administrator accounts get "Owner" straight away. Otherwise the loop climbs from the project
 * through its parents, and the nearest level where the user is the creator or holds a non-blank
 * stored grant decides the result. EnsurePermission passes that result, which may be null, to
 * ProjectPermissionPolicy for the check.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Models;
using Ixrovik.Security;

namespace Ixrovik.Tasks
{
    internal static class ProjectPermissionResolver
    {
        public static async Task EnsurePermissionAsync(TaskStore store, Guid projectId, string username, IEnumerable<string> roleNames, string requiredPermission, string subjectId = null)
        {
            if (store == null)
            {
                throw new ArgumentNullException(nameof(store));
            }

            var effectivePermission = await GetEffectivePermissionAsync(store, projectId, username, roleNames, subjectId);
            ProjectPermissionPolicy.EnsurePermission(effectivePermission, requiredPermission);
        }

        public static async Task<string> GetEffectivePermissionAsync(TaskStore store, Guid projectId, string username, IEnumerable<string> roleNames, string subjectId = null)
        {
            if (store == null)
            {
                throw new ArgumentNullException(nameof(store));
            }

            if (IsAdministratorUser(username))
            {
                return "Owner";
            }

            var project = await store.GetProjectAsync(projectId);
            if (project == null)
            {
                return null;
            }

            // The visited set ends the walk with null if parent links ever loop back to a project
            // already seen.
            var visited = new HashSet<Guid>();
            var current = project;
            while (current != null && visited.Add(current.ProjectId))
            {
                // Each level checks its creator before its stored grants, but a child's grant
                // still wins over an ancestor's creator: a "Read" grant on the child returns
                // "Read" even if the user created the parent.
                if (IsProjectCreator(current, username, subjectId))
                {
                    return "Owner";
                }

                var directPermission = await store.GetUserPermissionAsync(current.ProjectId, username, roleNames, subjectId);
                if (!string.IsNullOrWhiteSpace(directPermission))
                {
                    return ProjectPermissionPolicy.NormalizePermission(directPermission);
                }

                if (!current.ParentProjectId.HasValue)
                {
                    return null;
                }

                // If the parent cannot be loaded, current becomes null, so the loop ends and the
                // method returns null.
                current = await store.GetProjectAsync(current.ParentProjectId.Value);
            }

            return null;
        }

        public static bool IsProjectCreator(Project project, string username, string subjectId = null)
        {
            if (project == null)
            {
                return false;
            }

            // Once a subject id is recorded, only an exact ordinal subject-id match counts, and a
            // matching username is ignored.
            if (!string.IsNullOrWhiteSpace(project.CreatedBySubjectId))
            {
                return !string.IsNullOrWhiteSpace(subjectId)
                    && project.CreatedBySubjectId.Equals(subjectId, StringComparison.Ordinal);
            }

            return project != null
                && !string.IsNullOrWhiteSpace(project.CreatedBy)
                && !string.IsNullOrWhiteSpace(username)
                && project.CreatedBy.Equals(username, StringComparison.InvariantCultureIgnoreCase);
        }

        internal static bool IsAdministratorUser(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return false;
            }

            try
            {
                return ContentSubjects.DescribeAccount(username)?.IsAdministrator == true;
            }
            catch
            {
                return false;
            }
        }
    }
}
