namespace Brarovo.Deployment.CustomActions.Common {
    using System.Text.RegularExpressions;

    public static class StringExtensions {
        /// <summary>
        /// Escapes '[' and ']' as "[\[]" and "[\]]", so that session.Log, which formats its
        /// message, prints them as they are. Null stays null.
        /// </summary>
        public static string EscapeBrackets(this string value) {
            return value == null ? null : Regex.Replace(value, @"[\[\]]", match => @"[\" + match.Value + "]");
        }
    }
}
