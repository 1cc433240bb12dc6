/*
 * Runs the custom actions against an in-memory Session and Database. Properties are set through
 * the indexer, and tables come from .idt files written to a fresh folder. Results are read back
 * from properties, or by selecting a table's rows again. The ExRegLocator test also writes real
 * registry keys under CurrentUser and LocalMachine and deletes them in finally.
 */
namespace Brarovo.Tests
{
    using System;
    using System.IO;
    using System.Linq;

    using Brarovo.Deployment.CustomActions.Common;

    using Microsoft.Deployment.WindowsInstaller;
    using Microsoft.Win32;

    using Xunit;

    public class CustomActionTests
    {
        [Fact]
        public void StringReplaceReplacesEveryFormattedPattern()
        {
            var session = Session();
            session["DIR"] = "/opt";
            session["TARGET"] = "old [DIR] old";
            session["OTHER"] = "kept [DIR]";
            // Each entry has the form PROPERTY=search|replacement, split at the first '|', so
            // "new|er" is the whole replacement. TARGET's [DIR] is formatted to /opt and both
            // "old" are replaced. For OTHER, [EMPTY] formats to an empty search, so the value is
            // only formatted.
            session["StringReplaceParams"] = "TARGET=old|new|er;OTHER=[EMPTY]|x";

            Assert.Equal(ActionResult.Success, StringProcessingActions.StringReplaceAction(session));
            Assert.Equal("new|er /opt new|er", session["TARGET"]);
            Assert.Equal("kept /opt", session["OTHER"]);
        }

        [Fact]
        public void RegExReplaceSetsEachPropertyAndSkipsSourcelessEntries()
        {
            var session = Session();
            session["VERSION"] = "12.34.5";
            // The first Replace has no Source, so SKIPPED is never set and reads as empty. The
            // second matches "12.34.5" with groups "12" and "34", giving MAJOR "12" and SHORT
            // "12.34".
            session["RegExReplaceParams"] = "<ReplaceConfig><Replace><Result><Regex>.*</Regex><Property name=\"SKIPPED\">x</Property></Result></Replace>"
                + "<Replace><Source>VERSION</Source><Result><Regex>^(\\d+)\\.(\\d+).*$</Regex><Property name=\"MAJOR\">$1</Property><Property name=\"SHORT\">$1.$2</Property></Result></Replace></ReplaceConfig>";

            StringProcessingActions.RegExReplaceAction(session);

            Assert.Equal(new[] { "12", "12.34", string.Empty }, new[] { session["MAJOR"], session["SHORT"], session["SKIPPED"] });
        }

        [Fact]
        public void MergeKeepsUserEditsAndDeletionsAndAddsNewDesiredOptions()
        {
            var session = Session();
            // For OPTIONS, the user changed a to 5, deleted b and added c, and all three are kept.
            // The desired list adds d, which the base lacks. The result is joined with ';'. For
            // CASED, the desired a=2 is not added, so keys are matched ignoring case and the
            // user's A=5 counts as the same item.
            session["MergeListsActionParams"] = "<MergeConfig>" + Merge("OPTIONS", "a=1 b=2", "a=5 c=7", "a=1 b=2 d=9") + Merge("CASED", string.Empty, "A=5", "a=2") + "</MergeConfig>";

            StringProcessingActions.MergeListsAction(session);

            Assert.Equal("a=5;c=7;d=9", session["OPTIONS"]);
            Assert.Equal("A=5", session["CASED"]);
        }

        [Fact]
        public void RegistryPlaceholdersAreExpandedAndEmptyEntriesRemoved()
        {
            // The header holds three lines: column names, column types and the table name with its
            // key. In Paths, {~EXTRA} is replaced by that property, while {~UNSET} has no value
            // and is dropped with the [~] before it. [DIR] is left as it is. Plain has no '~', so
            // it is kept as it stands.
            var session = Session(Idt("Registry\tRoot\tKey\tName\tValue\tComponent_\ns72\ti2\tl255\tL255\tL0\ts72\nRegistry\tRegistry",
                "Paths\t1\tSoftware\\B\tPaths\t[DIR][~]{~EXTRA}[~]{~UNSET}", "Middle\t1\tSoftware\\B\tM\ta[~]{~UNSET}[~]b", "Plain\t1\tSoftware\\B\tN\t{value}"));
            session["EXTRA"] = "/opt/extra";

            RegistryActions.RegExpandMiltiValueEntries(session);

            // Rows are keyed by the Registry column so each expected value is checked against its
            // own row.
            var values = Rows(session, "Registry").ToDictionary(record => (string)record["Registry"], record => record.GetString("Value"));
            Assert.Equal("[DIR][~]/opt/extra", values["Paths"]);
            Assert.Equal("a[~]b", values["Middle"]);
            Assert.Equal("{value}", values["Plain"]);
        }

        [Fact]
        public void ExRegLocatorReadsEachKindIntoItsProperty()
        {
            // A unique key per run keeps leftovers from other runs out of the hives being read.
            var key = @"Software\BrarovoTests\" + Guid.NewGuid().ToString("N");
            var folder = TestFolder.Create();
            var file = Path.Combine(folder, "tool.exe");
            File.WriteAllText(file, string.Empty);
            try
            {
                using (var user = Registry.CurrentUser.CreateSubKey(key))
                {
                    user.SetValue("Folder", folder);
                    user.SetValue("File", file);
                    user.SetValue("ExpandFolder", folder, RegistryValueKind.ExpandString);
                    user.SetValue("ExpandFile", file, RegistryValueKind.ExpandString);
                    user.SetValue("NoFile", file + ".missing");
                    user.SetValue("Count", 5, RegistryValueKind.DWord);
                    user.SetValue("List", new[] { "a", "b" }, RegistryValueKind.MultiString);
                    user.SetValue("Hive", "user");
                }
                using (var machine = Registry.LocalMachine.CreateSubKey(key))
                {
                    machine.SetValue("Hive", "machine");
                }
                // Type follows LocatorTypes: 0 for a directory, 1 for a file name, 2 for a raw
                // value; FILE's empty Type imports as null. The expected values show that
                // directories gain a trailing separator, a DWORD reads as "#5" and a multi-string
                // is joined with [~].
                var session = Session(Idt("Property\tRoot\tKey\tName\tType\ns72\ti2\ts255\tS255\tI2\nExRegLocator\tProperty",
                    $"FOLDER\t1\t{key}\tFolder\t0", $"FILE\t1\t{key}\tFile\t", $"EXPANDFOLDER\t1\t{key}\tExpandFolder\t0", $"EXPANDFILE\t1\t{key}\tExpandFile\t1", $"NOFILE\t1\t{key}\tNoFile\t1", $"COUNT\t1\t{key}\tCount\t2",
                    $"LIST\t1\t{key}\tList\t2", $"HIVE\t-1\t{key}\tHive\t2", $"NOKEY\t1\t{key}\\none\tX\t2"));
                // With ALLUSERS=1, root -1 reads LocalMachine, so HIVE gets "machine" rather than
                // "user".
                session["ALLUSERS"] = "1";
                // These are preset so the test can show that a missing file or key leaves the
                // property as it was.
                session["NOFILE"] = session["NOKEY"] = "kept";

                Assert.Equal(ActionResult.Success, RegistryActions.ExRegLocator(session));

                Assert.Equal(new[] { folder + Path.DirectorySeparatorChar, folder + Path.DirectorySeparatorChar, file }, new[] { session["FOLDER"], session["EXPANDFOLDER"], session["EXPANDFILE"] });
                Assert.Equal(new[] { file, "kept", "#5", "a[~]b", "machine", "kept" }, new[] { session["FILE"], session["NOFILE"], session["COUNT"], session["LIST"], session["HIVE"], session["NOKEY"] });
            }
            finally
            {
                // With false as the second argument, deleting a key that is absent does not throw,
                // so cleanup also runs after a failed setup.
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void ExRegLocatorWithoutItsTableIsNotExecuted()
        {
            // An empty database has no ExRegLocator table, so the action reports NotExecuted
            // rather than Success.
            Assert.Equal(ActionResult.NotExecuted, RegistryActions.ExRegLocator(Session()));
        }

        private static Session Session(params string[] idtFiles)
        {
            var session = new Session(new Database());
            foreach (var idtFile in idtFiles)
            {
                session.Database.Import(idtFile);
            }
            return session;
        }

        /// <summary>
        /// The header string holds its own newlines, so it supplies all three header lines. Each
        /// call gets a new folder, so the shared file name never collides.
        /// </summary>
        private static string Idt(string header, params string[] rows)
        {
            var path = Path.Combine(TestFolder.Create(), "table.idt");
            File.WriteAllLines(path, new[] { header }.Concat(rows));
            return path;
        }

        private static Microsoft.Deployment.WindowsInstaller.Record[] Rows(Session session, string table)
        {
            using (var view = session.Database.OpenView(session.Database.Tables[table].SqlSelectString))
            {
                // The view throws unless it is executed before enumeration. The records are taken
                // inside the using block.
                view.Execute();
                return view.ToArray();
            }
        }

        private static string Merge(string property, string baseList, string userList, string desiredList)
        {
            // The literal braces produce ${key} and ${value} for the template. The &lt; and &gt;
            // escape the named groups inside the XML attribute. item-id names the group that
            // identifies an item across the three lists.
            return $"<Merge><Source><Base>{baseList}</Base><User>{userList}</User><Desired>{desiredList}</Desired></Source>"
                + $"<Result property=\"{property}\" template=\"${{key}}=${{value}}\" delimiter=\";\" regex=\"(?&lt;key&gt;\\w+)=(?&lt;value&gt;\\w+)\" item-id=\"key\"/></Merge>";
        }
    }
}
