/*
 * Holds plain data records for catalogue assets, sign-in sessions, users and membership state,
 * plus an exception that carries a service error code and chooses a readable message for it. The
 * records have no behaviour of their own; callers fill and read their properties.
 */
using System;

namespace SOLRIDOR
{
    public sealed class Tile { public int x { get; set; } public int y { get; set; } public int size { get; set; } }
    public sealed class Asset {
        public string category_key { get; set; }
        public string[] category_path { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public string[] tags { get; set; }
        public string section { get; set; }
        public string group { get; set; }
        public string kind { get; set; }
        public string preview { get; set; }
        public Tile preview_tile { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public string sha256 { get; set; }
    }
    public sealed class Catalogue { public string version { get; set; } public Asset[] assets { get; set; } }
    public sealed class Member { public bool active { get; set; } }
    public sealed class Session { public string access_token { get; set; } public string refresh_token { get; set; } public int expires_in { get; set; } }
    public sealed class User { public string id { get; set; } public string email { get; set; } public string email_confirmed_at { get; set; } public bool is_anonymous { get; set; } }

    /// <summary>
    /// Keeps the raw code in Code for program logic, while Message carries the text meant for the
    /// user.
    /// </summary>
    public sealed class ApiError : Exception
    {
        public string Code;
        /// <summary>
        /// The message is fixed once, here, from MessageFor, so assigning Code afterwards leaves
        /// Message unchanged; for example, new ApiError("trial_expired") gets Code "trial_expired"
        /// and the trial-ended text.
        /// </summary>
        public ApiError(string code) : base(MessageFor(code)) { Code = code; }

        static string MessageFor(string c)
        {
            // Matching is exact and case-sensitive, so "Trial_Expired", a null code or any
            // unlisted code all fall to the default service-unreachable message.
            switch (c)
            {
                case "sign_in_required": return "Sign in again to continue.";
                case "invalid_credentials": return "The email or password was not accepted. Check your details or reset your password on the website.";
                case "membership_required": return "An active trial or Studio membership is required to download this PNG.";
                case "trial_expired": return "Your trial has ended. Open Membership on the website for continued access.";
                // The figure 50 is written into this text and is not read from any value.
                case "trial_limit_reached": return "Your trial includes 50 different assets. Choose one you already downloaded during the active trial, or open Membership on the website.";
                case "access_on_hold": return "Download access is on hold. Contact support@company.example.";
                case "asset_not_released": return "This original is not available for member download yet.";
                case "download_limit": return "Downloads are temporarily busy. Wait a minute and try again.";
                case "file_unavailable": return "This original is still being uploaded. Try again later.";
                default: return "The service is not ready or could not be reached. Please try again shortly.";
            }
        }
    }
}
