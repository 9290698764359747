/*
 * Builds the source tags stored with granted allowances, such as "preconfigured:profile:" followed
 * by the hyphenated Guid; every tag begins with Prefix, so all of them can be revoked together.
 */
using System;

namespace Ixrovik.Ai
{
    public static class PreconfiguredAllowanceSources
    {
        public const string Prefix = "preconfigured:";

        public static string ForProfile(Guid profileId)
        {
            return $"{Prefix}profile:{profileId:D}";
        }

        public static string ForSkill(Guid skillId)
        {
            return $"{Prefix}skill:{skillId:D}";
        }
    }
}
