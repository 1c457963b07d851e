using System;

namespace BonelabCinematicCamera.Fusion
{
    /// <summary>
    /// Pure helpers saved in session metadata and rendered as world labels.
    /// </summary>
    public static class FusionDisplayNames
    {
        /// <summary>Longest player name retained in a label or metadata block.</summary>
        public const int MaxUsernameLength = 32;

        /// <summary>
        /// A blank value uses the fallback, and a blank fallback uses "Player". The result is
        /// trimmed and cut to 32 characters, so a 40-character name keeps its first 32.
        /// </summary>
        public static string CleanUsername(string? value, string fallback = "Player")
        {
            string trimmed = string.IsNullOrWhiteSpace(value) ? fallback : value!.Trim();
            if (string.IsNullOrWhiteSpace(trimmed)) trimmed = "Player";
            return trimmed.Length <= MaxUsernameLength
                ? trimmed
                : trimmed.Substring(0, MaxUsernameLength);
        }

        public static string Camera(string? username)
            => CleanUsername(username) + "'s Camera";

        public static string Gallery(string? username)
            => CleanUsername(username) + "'s Gallery";
    }
}
