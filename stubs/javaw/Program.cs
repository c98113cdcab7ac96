/*
 * Stand-in for the Java runtime and the EcoChange client that it starts. The launcher unpacks it
 * as jre-min/bin/javaw and starts it with the client's command line: it prints each argument on a
 * line of its own, writes the same lines to javaw.log beside itself, and ends.
 */
using System;
using System.IO;

namespace javaw
{
    static class Program
    {
        static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                Console.WriteLine(arg);
            }
            string logPath = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "javaw.log");
            File.WriteAllLines(logPath, args);
        }
    }
}
