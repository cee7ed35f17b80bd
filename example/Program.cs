// Starts the example host: one command a line from standard input, typed or piped.
using System;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            var host = new Host(Console.Out);
            Console.WriteLine("Round ready: you are player 0, player 1 is connected. Commands: wait, die, revive, join, leave, move, spectate, press, player, round, box, set, screen, hud, status, draw, quit.");
            string line;
            while ((line = Console.ReadLine()) != null && host.Execute(line))
            {
            }
        }
    }
}
