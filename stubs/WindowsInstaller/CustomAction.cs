// Stand-in for the WiX DTF types that mark and answer a custom action, and for its CustomActionData:
// "key=value" pairs separated by ';', where ";;" stands for a literal ';'.
namespace Microsoft.Deployment.WindowsInstaller
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Only Success and NotExecuted exist in this stub, while the DTF enum also has Failure and
    /// UserExit.
    /// </summary>
    public enum ActionResult
    {
        Success,
        NotExecuted,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public sealed class CustomActionData : Dictionary<string, string>
    {
        public CustomActionData(string keyValueList)
        {
            var text = keyValueList ?? string.Empty;
            var pair = new StringBuilder();
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] != ';')
                {
                    pair.Append(text[i]);
                }
                else if (i + 1 < text.Length && text[i + 1] == ';')
                {
                    pair.Append(';');
                    i++;
                }
                else
                {
                    AddPair(pair.ToString());
                    pair.Clear();
                }
            }
            AddPair(pair.ToString());
        }

        private void AddPair(string pair)
        {
            var separator = pair.IndexOf('=');
            if (separator > 0)
            {
                this[pair.Substring(0, separator)] = pair.Substring(separator + 1);
            }
        }
    }
}
