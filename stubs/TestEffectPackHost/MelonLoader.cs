// Stand-in for the mod loader's logger: messages go to the console.
using System;

namespace MelonLoader
{
    public static class MelonLogger
    {
        public static void Msg(string txt) => Console.WriteLine(txt);
    }
}
