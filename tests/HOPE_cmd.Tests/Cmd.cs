using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BUTIL;
using HOPE.Util;
using HOPEServer;
using Xunit;

// Main keeps static state and the console is shared: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HOPE_cmd.Tests
{
    // Runs the program's own Main with standard input and output redirected, in a folder of the tests' own
    // with its hope.ini and register, against the stand-in service started in-process on a free port.
    public static class Cmd
    {
        static readonly MethodInfo Main = typeof(Proxy).Assembly.EntryPoint;
        static readonly String UrlRoot;
        public static readonly HOPEService Server;

        static Cmd()
        {
            // hope.ini and the register are read by relative name, so each test run works in its
            // own empty folder.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("hope_cmd").FullName);
            // Port 0 makes the system pick a free port. It is released so HttpListener can bind
            // it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            UrlRoot = "http://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            WriteIni("test-token");
            File.WriteAllText("register.tab", "type\tid\tname\nprovider\tp1\tNorth Clinic\nprovider\tp2\tSouth Hospital\n"
                + "patient\tpat1\tAnna Berg\npatient\tpat2\tBo Ek\npractitioner\tdoc1\tCarl Dahl\n");
            Server = Program.Start(UrlRoot, "register.tab");
        }

        // The stand-in accepts test-token only.
        public static void WriteIni(String serviceToken)
        {
            File.WriteAllText("hope.ini", "[HOPEClient]\nUrlRoot=" + UrlRoot + "\nServiceToken=" + serviceToken + "\n[HOPEServer]\nServiceTokens=test-token\n");
        }

        public static String Run(String input, params String[] args)
        {
            // a fresh start: Main's static fields as they are before its first run
            foreach (FieldInfo field in Main.DeclaringType.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                // Only these field types are reset. Static fields of any other type keep their
                // values across runs.
                if (field.FieldType.IsInterface || (field.FieldType == typeof(String)))
                    field.SetValue(null, null);
                else if ((field.FieldType == typeof(CommandHandler)) || (field.FieldType == typeof(Dictionary<String, HOPEClient>)))
                    field.SetValue(null, Activator.CreateInstance(field.FieldType));
            }
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            // An exception from Main arrives wrapped in TargetInvocationException. Console output
            // stays redirected after Run.
            Main.Invoke(null, new Object[] { args });
            return output.ToString();
        }
    }
}
