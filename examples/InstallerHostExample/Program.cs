/*
 * Runs one custom action from the assembly that holds RegistryActions without an installer. The
 * first argument picks the method. The other arguments fill an in-memory Session in the order
 * given: arguments ending in .idt are imported as tables, and any other argument sets a property,
 * so a later duplicate name wins. After the call the program prints the ActionResult, every
 * property sorted by name, and each table with its rows, so the action's effect on properties and
 * tables can be read off the output.
 */
namespace Brarovo.Examples.InstallerHostExample
{
    using System;
    using System.Linq;
    using System.Reflection;

    using Brarovo.Deployment.CustomActions.Common;

    using Microsoft.Deployment.WindowsInstaller;

    /// <summary>
    /// Plays the installer's part for one custom action:
    /// mono InstallerHostExample.exe ACTION [FILE.idt …] [NAME=VALUE …]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The search covers public static methods of every type in that assembly, needs an
            // exact name match and needs CustomActionAttribute; with no arguments it gives null,
            // and the program exits with 2.
            var action = args.Length == 0 ? null : typeof(RegistryActions).Assembly.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(method => method.Name == args[0] && method.IsDefined(typeof(CustomActionAttribute)));
            if (action == null)
            {
                Console.Error.WriteLine("Usage: mono InstallerHostExample.exe ACTION [FILE.idt ...] [NAME=VALUE ...]");
                return 2;
            }

            var session = new Session(new Database());
            foreach (var argument in args.Skip(1))
            {
                if (argument.EndsWith(".idt", StringComparison.OrdinalIgnoreCase))
                {
                    session.Database.Import(argument);
                }
                else
                {
                    // Only the first '=' splits, so "A=b=c" sets A to "b=c". An argument with no
                    // '=' gives -1, and Substring then throws.
                    var separator = argument.IndexOf('=');
                    session[argument.Substring(0, separator)] = argument.Substring(separator + 1);
                }
            }

            // The session is the only argument. An exception thrown inside the action arrives
            // wrapped in a TargetInvocationException.
            var result = (ActionResult)action.Invoke(null, new object[] { session });

            Console.WriteLine($"ActionResult: {result}");
            foreach (var property in session.Properties.OrderBy(pair => pair.Key))
            {
                Console.WriteLine($"Property {property.Key} = {property.Value}");
            }
            foreach (var table in session.Database.Tables.Values)
            {
                Console.WriteLine($"Table {table.Name}: {string.Join("\t", table.Columns)}");
                // SqlSelectString names every column in table order, so each record[column] below
                // lines up with the header printed above.
                using (var view = session.Database.OpenView(table.SqlSelectString))
                {
                    view.Execute();
                    foreach (var record in view)
                    {
                        Console.WriteLine("  " + string.Join("\t", table.Columns.Select(column => record[column])));
                    }
                }
            }
            return 0;
        }
    }
}
