using System;

namespace Vellenor.Util
{
    /// <summary>
    /// Writes trace messages to standard output; a message shows when the current level is at or
    /// above its own level.
    /// </summary>
    public static class Debugging
    {
        private static int _level = 1;

        public static int level
        {
            get { return _level; }
            set { _level = value; }
        }

        public static void Level1(string msg)
        {
            Write(1, msg);
        }

        public static void Level2(string msg)
        {
            Write(2, msg);
        }

        public static void Level3(string msg)
        {
            Write(3, msg);
        }

        private static void Write(int msgLevel, string msg)
        {
            if (_level >= msgLevel)
                Console.WriteLine(msg);
        }
    }
}
