// Stand-in for the app's website: bare HTML pages for browser sign-in and registration, and notice
// pages for billing and other website pages. Nothing here is the real website.
using System.Net;

namespace GleanApi
{
    /// <summary>Builds the stand-in's HTML pages; everything echoed into a page is HTML-encoded.</summary>
    internal static class Pages
    {
        /// <summary>The sign-in form (register: also a display name); it posts back to /login or /register.</summary>
        public static IResult SignInForm(string? state, bool register, string? email = null, string? error = null)
        {
            var query = "?state=" + Uri.EscapeDataString(state ?? string.Empty);
            var title = register ? "Create an account" : "Sign in";
            var action = (register ? "/register" : "/login") + query;
            var other = register
                ? $"<p><a href=\"{Enc("/login" + query)}\">Sign in instead</a></p>"
                : $"<p><a href=\"{Enc("/register" + query)}\">Create an account</a></p>";
            var nameField = register ? "<p><label>Display name <input name=\"displayName\"></label></p>" : string.Empty;
            var errorLine = error is null ? string.Empty : $"<p style=\"color:#b00\">{Enc(error)}</p>";
            return Page(title, $"""
                {errorLine}
                <form method="post" action="{Enc(action)}">
                <p><label>Email <input name="email" type="email" value="{Enc(email ?? string.Empty)}" required></label></p>
                <p><label>Password <input name="password" type="password" required></label></p>
                {nameField}
                <p><button type="submit">{title}</button></p>
                </form>
                {other}
                """);
        }

        public static IResult SignedIn(string email) =>
            Page("Signed in", $"<p>Signed in as {Enc(email)}. You can close this page and return to the app.</p>");

        /// <summary>A page that only says what it stands in for.</summary>
        public static IResult Notice(string title, string text) => Page(title, $"<p>{Enc(text)}</p>");

        private static IResult Page(string title, string body) => Results.Content(
            $"""
            <!doctype html>
            <html><head><meta charset="utf-8"><title>{Enc(title)} (stand-in)</title></head>
            <body>
            <p><em>Local stand-in of the website, for development and tests.</em></p>
            <h1>{Enc(title)}</h1>
            {body}
            </body></html>
            """,
            "text/html; charset=utf-8");

        private static string Enc(string text) => WebUtility.HtmlEncode(text);
    }
}
