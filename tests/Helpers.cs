using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldaRex.Tests
{
    internal static class Helpers
    {
        /// <summary>
        /// A private field of one of the program's forms, such as a text box the user types into.
        /// </summary>
        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// The lines of a state or log file that the stand-ins for Windows keep in WINDOWS_STUB_DIR.
        /// </summary>
        public static string[] StubLines(string file)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STUB_DIR") ?? "/tmp/windows-stub", file);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        /// <summary>
        /// The last line that mstsc.exe or explorer.exe logged, waiting a while for the started process.
        /// </summary>
        public static string LastLaunch(string log, int linesBefore)
        {
            for (int i = 0; i < 100 && StubLines(log).Length <= linesBefore; i++) System.Threading.Thread.Sleep(100);
            return StubLines(log).Last();
        }

        public static string[] Credential(string target)
        {
            return StubLines("credentials.txt").Select(l => l.Split('\t')).FirstOrDefault(f => f[0] == target);
        }
    }
}
