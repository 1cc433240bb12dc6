// Stand-in for Windows Installer's session as the WiX DTF Session class gives it to custom actions:
// the installer's properties, their formatting, the installer log (standard output here) and the
// database. The host that runs the custom actions makes it.
namespace Microsoft.Deployment.WindowsInstaller
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    public class Session
    {
        private static readonly Regex FormatToken = new Regex(@"\[(\\.|[^\[\]\\]+)\]");

        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public Session(Database database)
        {
            Database = database ?? throw new ArgumentNullException(nameof(database));
        }

        public Database Database { get; }

        /// <summary>The properties that are set, for the host.</summary>
        public IEnumerable<KeyValuePair<string, string>> Properties => properties;

        /// <summary>A property's value; an unset property reads as an empty string.</summary>
        public string this[string property]
        {
            get { return properties.TryGetValue(property, out var value) ? value : string.Empty; }
            set { properties[property] = value ?? string.Empty; }
        }

        /// <summary>Replaces each [Name] with the property's value and each [\x] with the character x.</summary>
        public string Format(string format)
        {
            return FormatToken.Replace(format, match => match.Groups[1].Value[0] == '\\' ? match.Groups[1].Value.Substring(1) : this[match.Groups[1].Value]);
        }

        /// <summary>Writes a line of the installer log; like the installer, formats it first.</summary>
        public void Log(string msg)
        {
            Console.WriteLine(Format(msg));
        }

        public void Log(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }
    }
}
