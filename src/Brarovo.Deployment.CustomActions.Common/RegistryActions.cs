/*
 * Two Windows Installer custom actions that adjust registry data during an installation.
 * RegExpandMiltiValueEntries scans the Registry table for values holding {~Name} placeholders.
 * ExpandPlaceHolder replaces each placeholder with the named session property and tidies the [~]
 * separators left behind, and the row is then swapped for a temporary one. ExRegLocator walks the
 * rows of the ExRegLocator table, opens each key in the chosen hive and 32- or 64-bit view, and
 * stores the value it finds in a session property. GetValue and ConvertRegistryValue turn the raw
 * registry value into MSI-style text and, for file or directory locators, into a full path that
 * must exist.
 */
namespace Brarovo.Deployment.CustomActions.Common {
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using Microsoft.Deployment.WindowsInstaller;
    using Microsoft.Win32;

    public static class RegistryActions {
#pragma warning disable SA1600 // Elements must be documented
        #region Regular Expressions

        /// <summary>
        /// Matches a placeholder such as {~MY_PROP}, capturing the property name (letters, digits
        /// and underscores) in the "name" group.
        /// </summary>
        static readonly Regex propertyPlaceholdeRegex = new Regex(@"(?:\{~(?'name'[a-zA-Z_0-9]+)\})", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches one or more [~] separators, each optionally followed by whitespace, at the end
        /// of the text, so that a multi-string value does not end in empty entries.
        /// </summary>
        static readonly Regex trailingNullRegesx = new Regex(@"(\[\~\]\s*)+\Z", RegexOptions.Compiled);
        /// <summary>
        /// Matches a run of consecutive [~] separators so that the run can be collapsed to one,
        /// which drops the empty entries left by blank placeholders.
        /// </summary>
        static readonly Regex repeatedNullRegEx = new Regex(@"(\[\~\]\s*)+", RegexOptions.Compiled);

        /// <summary>
        /// Separators as one-character strings so that GetValue can test a directory path's ending
        /// with EndsWith.
        /// </summary>
        static readonly string DirectorySeparator = System.IO.Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture);
        static readonly string AltDirectorySeparator = System.IO.Path.AltDirectorySeparatorChar.ToString(CultureInfo.InvariantCulture);

        #endregion Regular Expressions

        /// <summary>
        /// Rewrites Registry table values that contain {~Name} placeholders, for this session only.
        /// Rows without "{~" are left untouched, and the action always reports success.
        /// </summary>
        [CustomAction]
        public static ActionResult RegExpandMiltiValueEntries(Session session) {
            using (session.AttachCustomActionTracing("RegExpandMiltiValueEntries")) {
                var database = session.Database;
                // The table's own select string fetches every column, so the record put back by
                // InsertTemporary is complete.
                using (var view = database.OpenView(database.Tables["Registry"].SqlSelectString)) {
                    view.Execute();
                    foreach (var record in view) {
                        using (record) {                            
                            var rawValue = record.GetString("Value");
                            if (!rawValue.Contains(@"{~")) {
                                continue;
                            }

                            Trace.TraceInformation("Processing row Id: {0}, Value: {1}", record["Registry"], rawValue.EscapeBrackets());
                            // The persistent row is deleted before the temporary one is inserted
                            // with the same Registry key, so the two rows do not clash on the
                            // primary key.
                            view.Delete(record);
                            rawValue = ExpandPlaceHolder(session, rawValue);
                            Trace.TraceInformation("Result: {0}", rawValue.EscapeBrackets());
                            record["Value"] = rawValue;
                            // A temporary row lives only in the session's in-memory database, so
                            // the stored package keeps the placeholder text.
                            view.InsertTemporary(record);
                        }
                    }
                }
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Substitutes the session property for every {~Name}, then strips trailing separators,
        /// then collapses repeated ones. Example: with B empty, "a[~]{~B}[~]c" becomes "a[~][~]c"
        /// and then "a[~]c", while "a[~]{~B}" becomes "a[~]" and then "a". A leading separator is
        /// kept.
        /// </summary>
        static string ExpandPlaceHolder(this Session session, string input) {
            string replaced = propertyPlaceholdeRegex.Replace(input, match => session[match.Groups["name"].Value]);
            replaced = trailingNullRegesx.Replace(replaced, string.Empty);
            replaced = repeatedNullRegEx.Replace(replaced, "[~]");
            return replaced;
        }

        /// <summary>
        /// Sets session properties from registry values listed in the ExRegLocator table. A row
        /// that fails is logged and skipped, and the action still returns Success. When the table
        /// is not persistent in the database, nothing runs and NotExecuted is returned.
        /// </summary>
        [CustomAction]
        public static ActionResult ExRegLocator(Session session) {
            if (!session.Database.IsTablePersistent(ExRegLocatorTableName)) {
                return ActionResult.NotExecuted;
            }
            var exRegLocatorTable = session.Database.Tables[ExRegLocatorTableName];
            using (session.AttachCustomActionTracing(ExRegLocatorTableName)) {
                using (var view = session.Database.OpenView(exRegLocatorTable.SqlSelectString)) {
                    view.Execute();
                    foreach (var record in view) {
                        using (record) {
                            try {
                                var property = (string)record["Property"];
                                var rootRaw = (RegistryRoot)record["Root"];
                                var key = (string)record["Key"];
                                var name = (string)record["Name"];
                                // A null Type column counts as a FileName locator.
                                var type = (LocatorTypes)(record["Type"] ?? LocatorTypes.FileName);

                                // Like every other exception in the row, this one is caught below
                                // and only logged, so a row without a target property is skipped.
                                if (string.IsNullOrEmpty(property)) {
                                    throw new ArgumentNullException("property");
                                }

                                RegistryHive rootRegHive;
                                switch (rootRaw) {
                                case RegistryRoot.UserOrMachine: {
                                        // Only ALLUSERS equal to exactly "1" selects HKLM; any
                                        // other value, including unset, selects HKCU.
                                        rootRegHive = session["ALLUSERS"] == "1" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
                                        break;
                                    }
                                case RegistryRoot.ClassesRoot:
                                    rootRegHive = RegistryHive.ClassesRoot;
                                    break;
                                case RegistryRoot.CurrentUser:
                                    rootRegHive = RegistryHive.CurrentUser;
                                    break;
                                case RegistryRoot.LocalMachine:
                                    rootRegHive = RegistryHive.LocalMachine;
                                    break;
                                case RegistryRoot.Users:
                                    rootRegHive = RegistryHive.Users;
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException("rawRoot", rootRaw, "ExRegLocator: Unexpected value in Root column");
                                }

                                // The 32-bit registry view is used unless the Type column has the
                                // SixtyFourBit flag set.
                                var view32or64 = RegistryView.Registry32;
                                if ((type & LocatorTypes.SixtyFourBit) == LocatorTypes.SixtyFourBit) {
                                    view32or64 = RegistryView.Registry64;
                                }

                                using (var localHiveKey = RegistryKey.OpenBaseKey(rootRegHive, view32or64))
                                using (var localKey = localHiveKey.OpenSubKey(key)) {
                                    // A missing key leaves the property unchanged; the using
                                    // blocks still dispose the base key on continue.
                                    if (localKey == null) {
                                        session.Log("key {0}: '{1}' not exists", rootRegHive, key);
                                        continue;
                                    }
                                    session.Log("Opened {0}: '{1}'", rootRegHive, key);
                                    var result = GetValue(localKey, name, type);
                                    // A null result (value absent, kind None, or path not found)
                                    // leaves any earlier property value in place.
                                    if (result == null) {
                                        continue;
                                    }
                                    session[property] = result;
                                }
                            } catch (Exception ex) {
                                // Per-row failures, such as an unknown Root, a binary value or an
                                // invalid path, are logged here so the remaining rows still run.
                                session.Log(ex.Message);
                            }
                        }
                    }
                }
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Reads one value, where a null name means the key's default value. The value is converted
        /// to text, and the locator type then decides whether that text is returned as is or must
        /// resolve to an existing file or directory. Returns null when the value or the path is
        /// missing.
        /// </summary>
        static string GetValue(RegistryKey regKey, string name, LocatorTypes type) {
            var value = regKey.GetValue(name);
            if (value == null) {
                Trace.TraceInformation("Value '{0}' not exists", name ?? "(default)");
                return null;
            }
            var kind = regKey.GetValueKind(name);
            var converted = ConvertRegistryValue(value, kind);
            Trace.TraceInformation("Read {1} value: '{0}' = '{2}'", name ?? "(default)", kind, converted.EscapeBrackets());
            // Only the FileName and RawValue bits of the type take part in choosing the case.
            switch (type & (LocatorTypes.FileName | LocatorTypes.RawValue)) {
            case LocatorTypes.Directory:
                converted = Environment.ExpandEnvironmentVariables(value as string ?? converted);
                // Takes a string value without the "#%" marker of an expandable string, expands
                // environment variables and resolves a relative path against the current directory.
                converted = Path.GetFullPath(converted);
                // Unlike the file case, the directory case needs an existing directory, and the
                // path it returns always ends in a separator.
                if (!Directory.Exists(converted)) {
                    Trace.TraceInformation("Directory not found: {0}", converted);
                    return null;
                }
                // Example: "C:\Tools" becomes "C:\Tools\", while "C:\Tools\" or "C:/Tools/" is
                // left as it is.
                converted = converted.EndsWith(DirectorySeparator) || converted.EndsWith(AltDirectorySeparator) ? converted : converted + DirectorySeparator;
                goto case LocatorTypes.RawValue;
            case LocatorTypes.FileName:
                // A string value is expanded directly; for other kinds, the converted text such as
                // "#5" becomes the path.
                converted = Environment.ExpandEnvironmentVariables(value as string ?? converted);
                converted = Path.GetFullPath(converted);
                if (File.Exists(converted)) {
                    goto case LocatorTypes.RawValue;
                } else {
                    Trace.TraceInformation("File not found: {0}", converted);
                    return null;
                }
            case LocatorTypes.RawValue:
                return converted;
            default:
                // Thrown when the masked type matches none of the cases; ExRegLocator catches it
                // and logs it.
                throw new InvalidOperationException(string.Format("Unsupported locator type: {0}", type));
            }
        }

        /// <summary>
        /// Renders a registry value in Registry table value syntax: "#%" marks an expandable string
        /// and "#" an integer. A DWord of 42 gives "#42", and a multi-string {"a","b"} gives
        /// "a[~]b". Binary values throw, and kind None gives null.
        /// </summary>
        static string ConvertRegistryValue(object value, RegistryValueKind kind) {
            if (value == null) {
                return null;
            }
            switch (kind) {
            case RegistryValueKind.Unknown:
            case RegistryValueKind.String:
                return value.ToString();
            case RegistryValueKind.ExpandString:
                return string.Format("#%{0}", value);
            case RegistryValueKind.Binary:
                throw new InvalidOperationException("binary values is unsupported");
            case RegistryValueKind.DWord:
            case RegistryValueKind.QWord:
                return string.Format("#{0}", value);
            case RegistryValueKind.MultiString:
                return string.Join(@"[~]", (string[])value);
            case RegistryValueKind.None:
                return null;
            default:
                throw new ArgumentOutOfRangeException("kind", kind, "Unexpected value type.");
            }
        }

        /// <summary>
        /// Name of the custom table that ExRegLocator reads and checks for persistence.
        /// </summary>
        const string ExRegLocatorTableName = "ExRegLocator";

        /// <summary>
        /// Names of the standard Registry table and of its key and value columns.
        /// </summary>
        static class MsiTableRegistry {
            public const string TableName = "Registry";

            public static class ColumnNames {
                public const string Id = "Registry";
                public const string Value = "Value";
            }
        }
        #pragma warning restore SA1600 // Elements must be documented
    }
}
