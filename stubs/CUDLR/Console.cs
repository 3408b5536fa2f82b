// Stand-in for the CUDLR remote debug console (not CUDLR itself): [Command] methods run by name from a typed
// line, and what the console logs, written to standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CUDLR
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandAttribute : Attribute
    {
        public string m_command;
        public string m_help;
        public bool m_runOnMainThread;

        public CommandAttribute(string cmd, string help, bool runOnMainThread = true)
        {
            m_command = cmd;
            m_help = help;
            m_runOnMainThread = runOnMainThread;
        }
    }

    public static class Console
    {
        public static event Action<string> logged;

        public static void Log(string str, bool inMainThread = false)
        {
            System.Console.Out.WriteLine(str);
            logged?.Invoke(str);
        }

        static IEnumerable<(CommandAttribute command, MethodInfo method)> Commands()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.FullName.StartsWith("System") && !a.FullName.StartsWith("Microsoft"))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .SelectMany(m => m.GetCustomAttributes<CommandAttribute>().Select(c => (c, m)));
        }

        /// <summary>Runs a typed line: its first word names the command, the others are its arguments.</summary>
        public static void Run(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            var found = Commands().FirstOrDefault(c => c.command.m_command == words[0]);
            if (found.method == null)
            {
                Log("command not found: " + words[0]);
                return;
            }
            var parameters = found.method.GetParameters();
            var args = parameters.Length == 0 ? null : new object[] { words.Skip(1).ToArray() };
            try
            {
                // The method runs at once on the calling thread, whatever m_runOnMainThread says.
                // CUDLR queues main-thread commands and runs them later from its update.
                found.method.Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                Log($"Exception running {words[0]}: {e.InnerException}");
            }
        }
    }
}
