/*
 * Custom actions that rewrite session properties from text held in other properties.
 * StringReplaceAction does plain substring replacement driven by CustomActionData pairs, and
 * RegExReplaceAction applies regular-expression replacements described by a RegexReplaceConfig
 * object. MergeListsAction performs a three-way merge of option lists described by a
 * MergeActionConfig object. It parses each list into regex matches, combines them in
 * InternalMergeOptions using two FunctionalEqualityComparer instances, and renders the result
 * through InternalParsedOptionListToString.
 */
namespace Brarovo.Deployment.CustomActions.Common {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Serialization;

    using System.Diagnostics;

    using Microsoft.Deployment.WindowsInstaller;

    public class StringProcessingActions {
#pragma warning disable SA1600 // Elements must be documented
        /// <summary>
        /// StringReplaceParams holds CustomActionData pairs "Target=pattern|replacement". Each
        /// target property is formatted, then every ordinal occurrence of the pattern is replaced.
        /// A pattern that formats to an empty string replaces nothing.
        /// </summary>
        [CustomAction]
        public static ActionResult StringReplaceAction(Session session) {
            using (session.AttachCustomActionTracing("StringReplaceAction")) {
                var replacingsParameters = new CustomActionData(session["StringReplaceParams"]);
                foreach (var binding in replacingsParameters) {
                    var targetPropertyName = binding.Key;
                    // The split is done at the first '|' only, so a replacement may itself contain
                    // '|'. Example: "P=a|b" with P holding "aXa" sets P to "bXb".
                    var replacingParts = binding.Value.Split(new[] {'|'}, 2, StringSplitOptions.RemoveEmptyEntries);
                    var pattern = session.Format(replacingParts[0]);
                    var replacement = replacingParts.Length > 1 ? session.Format(replacingParts[1]) : string.Empty;
                    // The target's current value is formatted too, so any [Property] references in
                    // it are resolved before the replacement.
                    var target = session.Format(session[targetPropertyName]);
                    session[targetPropertyName] = pattern.Length == 0 ? target : target.Replace(pattern, replacement);
                }
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RegExReplaceAction(Session session) {
            using (session.AttachCustomActionTracing("RegExReplaceAction")) {
                // The parameters arrive as a RegexReplaceConfig object built from the
                // RegExReplaceParams property.
                var actionParams = session.GetObjectFromProperty<RegexReplaceConfig>("RegExReplaceParams");
                var replacingsParameters = actionParams.Replace;
                foreach (var replaceParameters in replacingsParameters) {
                    // Source names a session property; an entry without one is skipped.
                    if (string.IsNullOrEmpty(replaceParameters.Source)) {
                        continue;
                    }
                    replaceParameters.Results.ForEach(result => result.Properties.ForEach(property => {
                        Trace.TraceInformation("Processing: PropertyName = {0}, Source= {1}, Regex = {2}, Template = {3}", property.Name, session[replaceParameters.Source].EscapeBrackets(), result.Regex.EscapeBrackets(), property.Template.EscapeBrackets());
                        // The source property is read again for each output property, so when an
                        // output property is the source itself, later results work on the replaced
                        // text. A null template removes the matched text.
                        session[property.Name] = Regex.Replace(session[replaceParameters.Source], result.Regex, property.Template ?? string.Empty);
                        Trace.TraceInformation("Result is: {0}", session[property.Name].EscapeBrackets());
                    }));
                }
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult MergeListsAction(Session session) {
            using (session.AttachCustomActionTracing("MergeListsAction")) {
                var actionParams = session.GetObjectFromProperty<MergeActionConfig>("MergeListsActionParams");
                foreach (var mergeItem in actionParams.MergeItems) {
                    foreach (var mergeParams in mergeItem.Results) {
                        // Multiline lets ^ and $ in the parsing expression match at every line of
                        // a list. A new Regex is built for each result.
                        var parsingExpr = new Regex(mergeParams.ParsingExpression, RegexOptions.Multiline | RegexOptions.CultureInvariant | RegexOptions.Compiled);
                        var resultItemTemplate = mergeParams.ListItemTemplate;
                        // The merge reads the Base, User and Desired lists of the merge item's
                        // Source.
                        var result = InternalMergeOptions(parsingExpr, mergeParams.ItemMatchIdName, mergeItem.Source.BaseList, mergeItem.Source.UserList, mergeItem.Source.DesiredList);
                        session[mergeParams.Property] = InternalParsedOptionListToString(result, mergeParams.ListItemDelimiter, resultItemTemplate);
                    }
                }
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Three-way merge of option lists. User items changed from base are kept, and desired
        /// items are added unless the user deleted or edited the same id. Example: with
        /// "(?'id'\w+)=(?'v'\w+)", base "a=1;b=2;e=7", user "a=1;b=5;c=3", desired
        /// "a=9;b=2;d=4;e=8". User changes are b=5 and c=3, and user removals are b=2 and e=7.
        /// Desired items after dropping ids b and e are a=9 and d=4. The result is a=9, b=5, c=3,
        /// d=4.
        /// </summary>
        internal static IEnumerable<Match> InternalMergeOptions(Regex parsingExpr, string parsingOptionId, string baseOptions, string userOptions, string newOptions) {
            if (parsingExpr == null) {
                throw new ArgumentNullException("parsingExpr");
            }
            if (parsingOptionId == null) {
                throw new ArgumentNullException("parsingOptionId");
            }
            var userList = parsingExpr.Matches(userOptions ?? string.Empty).Cast<Match>().ToList();
            var newList = parsingExpr.Matches(newOptions ?? string.Empty).Cast<Match>().ToList();
            var baseList = parsingExpr.Matches(baseOptions ?? string.Empty).Cast<Match>().ToList();
            // Two matches are equal when all their captured groups (group 0, the whole match, is
            // skipped) are equal ignoring case. The hash joins the same values, so it agrees with
            // the equality.
            var regexMatchContentComparer = new FunctionalEqualityComparer<Match>(
                                                                                  (arg1, arg2) => arg1.Groups.Cast<Group>().Skip(1).Select(g => g.Value).SequenceEqual(arg2.Groups.Cast<Group>().Skip(1).Select(g => g.Value), StringComparer.InvariantCultureIgnoreCase),
                                                                                  match => StringComparer.InvariantCultureIgnoreCase.GetHashCode(string.Join("|", match.Groups.Cast<Group>().Skip(1).Select(g => g.Value)))
                );
            // Two matches are equal when their id groups are equal ignoring case. A group name the
            // pattern lacks gives an empty Value, so all items then share one identity.
            var identityComparer = new FunctionalEqualityComparer<Match>(
                                                                         (arg1, arg2) => string.Equals(arg1.Groups[parsingOptionId].Value, arg2.Groups[parsingOptionId].Value, StringComparison.InvariantCultureIgnoreCase),
                                                                         match => StringComparer.InvariantCultureIgnoreCase.GetHashCode(match.Groups[parsingOptionId].Value));

            // Except yields distinct items, so duplicate entries within a list collapse to one.
            var userAddedOrEditedOptions = userList.Except(baseList, regexMatchContentComparer);
            var userDeletedOrEditedOptions = baseList.Except(userList, regexMatchContentComparer);
            // User items come first in the union, so for a shared id the user's version wins over
            // the desired one.
            var result = userAddedOrEditedOptions.Union(newList.Except(userDeletedOrEditedOptions, identityComparer), identityComparer);
            // The query is deferred; it runs when InternalParsedOptionListToString enumerates it.
            return result.OrderBy(match => match.Groups[parsingOptionId].Value);
        }

        /// <summary>
        /// Each match is rendered with Match.Result, so the template may use $-substitutions such
        /// as ${id}. Example: template "${id}=${v}" with delimiter ";" gives "a=9;b=5;c=3;d=4".
        /// </summary>
        internal static string InternalParsedOptionListToString(IEnumerable<Match> optionList, string optionsDelimiter, string optionTemplate) {
            return string.Join(optionsDelimiter, optionList.Select(match => match.Result(optionTemplate)));
        }
#pragma warning restore SA1600 // Elements must be documented

        /// <summary>
        /// Parameters for RegExReplaceAction. Lists marked with XmlElement appear as repeated
        /// elements without a wrapper, and each property's replacement template is the element's
        /// text.
        /// </summary>
        [XmlRoot("ReplaceConfig")]
        public sealed class RegexReplaceConfig
        {
            [XmlElement(IsNullable = false)]
            public List<ReplaceParameters> Replace { get; set; }

            public sealed class ReplaceParameters
            {
                [XmlElement(IsNullable = false)]
                [DefaultValue("")]
                public string Source {get; set;}

                [XmlElement("Result", IsNullable = false)]
                public List<ReplaceResult> Results { get; set; }
            }

            public sealed class ReplaceResult
            {
                [XmlElement("Regex", IsNullable = false)]
                [DefaultValue("")]
                public string Regex { get; set; }

                [XmlElement("Property", IsNullable = false)]
                public List<PropertyResult> Properties { get; set; }
            }

            public sealed class PropertyResult
            {
                [XmlAttribute("name")]
                public string Name { get; set; }

                [XmlText]
                [DefaultValue("")]
                public string Template { get; set; }
            }
        }

        /// <summary>
        /// Parameters for MergeListsAction. Each Merge element holds a Source with Base, User and
        /// Desired list texts. Each Result names the target property and gives, as attributes, the
        /// parsing regex, the id group name, the item template and the delimiter.
        /// </summary>
        [XmlRoot("MergeConfig")]
        public sealed class MergeActionConfig
        {
            [XmlElement("Merge", IsNullable = false)]
            public List<MergeParameters> MergeItems { get; set; }

            public sealed class MergeParameters
            {
                [XmlElement]
                public MergeSource Source { get; set; }

                [XmlElement("Result", IsNullable = false)]
                public List<MergeResult> Results { get; set; }
            }

            public sealed class MergeSource
            {
                [XmlElement("Base")]
                public string BaseList { get; set; }

                [XmlElement("User")]
                public string UserList { get; set; }

                [XmlElement("Desired")]
                public string DesiredList { get; set; }
            }

            public sealed class MergeResult
            {
                [XmlAttribute("property")]
                public string Property { get; set; }

                [XmlAttribute("template")]
                public string ListItemTemplate { get; set; }

                [XmlAttribute("delimiter")]
                public string ListItemDelimiter { get; set; }

                [XmlAttribute("regex")]
                public string ParsingExpression { get; set; }

                [XmlAttribute("item-id")]
                public string ItemMatchIdName { get; set; }
            }
        }

        /// <summary>
        /// Equality comparer built from two delegates; Except and Union rely on the hash callback
        /// giving equal hashes for items the equality callback calls equal.
        /// </summary>
        sealed class FunctionalEqualityComparer<T> : EqualityComparer<T>
        {
            private readonly Func<T, T, bool> equalsCalback;
            private readonly Func<T, int> getHashcodeCallback;

            public FunctionalEqualityComparer(Func<T, T, bool> equalsCalback, Func<T, int> getHashcodeCallback)
            {
                this.equalsCalback = equalsCalback ?? throw new ArgumentNullException("equalsCalback");
                this.getHashcodeCallback = getHashcodeCallback ?? throw new ArgumentNullException("getHashcodeCallback");
            }

            public override bool Equals(T x, T y) { return this.equalsCalback(x, y); }
            public override int GetHashCode(T obj) { return this.getHashcodeCallback(obj); }
        }
    }
}
