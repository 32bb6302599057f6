using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BUTIL;
using HOPE.Util;
using Xunit;

// Main keeps static state and the console is shared: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HOPE_cmd.Tests
{
    // Runs the program's own Main with standard input and output redirected, in a folder of the tests' own.
    public static class Cmd
    {
        static readonly MethodInfo Main = typeof(Proxy).Assembly.EntryPoint;

        static Cmd()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("hope_cmd").FullName);
        }

        public static String Run(String input, params String[] args)
        {
            // a fresh start: Main's static fields as they are before its first run
            foreach (FieldInfo field in Main.DeclaringType.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (field.FieldType.IsInterface || (field.FieldType == typeof(String)))
                    field.SetValue(null, null);
                else if ((field.FieldType == typeof(CommandHandler)) || (field.FieldType == typeof(Dictionary<String, HOPEClient>)))
                    field.SetValue(null, Activator.CreateInstance(field.FieldType));
            }
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            Main.Invoke(null, new Object[] { args });
            return output.ToString();
        }
    }
}
