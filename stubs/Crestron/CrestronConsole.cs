// Stand-in for Crestron.SimplSharp's CrestronConsole (the control system's console is not here).
// PrintLine writes to standard output; SendControlSystemCommand answers from the answers its
// caller hands in, as the control system would, else false and "".
using System;
using System.Collections.Concurrent;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        // What the control system answers to each command; set by the caller of the stand-in.
        public static readonly ConcurrentDictionary<string, string> Answers = new ConcurrentDictionary<string, string>();

        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string answer)
        {
            if (command != null && Answers.TryGetValue(command, out string known))
            {
                answer = known;
                return true;
            }
            answer = string.Empty;
            return false;
        }
    }
}
