// The start: does the host's part and no more. It creates the mod's module and loads it, begins a
// level with a player, then runs one frame of 1/60 s for each line of standard input and prints
// what the host stand-in in stubs/ drew in the line's last frame.
//
// A line's words are the buttons held: left right up down jump confirm. A button counts as pressed
// on the first frame its word appears. "die" kills the player, "respawn" reloads the level in the
// same session, as a retry or a respawn after a death does, with a new player, "restart" begins a
// new level with a new session; each acts once, before the line's frames. A leading number runs
// the line for that many frames. At the end of input the module is unloaded and one frame more is
// rendered. An optional argument sets the level's lighting darkness (Lighting.Alpha).
using System;
using System.Globalization;
using System.Linq;
using Celeste;
using Celeste.Mod.ForsakenRunes;
using Microsoft.Xna.Framework;
using Monocle;

namespace ForsakenRunes.Example
{
    static class Program
    {
        static readonly string[] words = { "left", "right", "up", "down", "jump", "confirm", "die", "respawn", "restart" };
        static float darkness;
        static Level level;
        static Player player;
        static int frame;

        static void Main(string[] args)
        {
            if (args.Length > 0) darkness = float.Parse(args[0], CultureInfo.InvariantCulture);
            ForsakenRunesModule module = new ForsakenRunesModule();
            module.Load();
            BeginLevel();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] held = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                int frames;
                if (held.Length > 0 && int.TryParse(held[0], out frames)) held = held.Skip(1).ToArray();
                else frames = 1;
                foreach (string unknown in held.Except(words))
                    Console.Error.WriteLine("unknown word: " + unknown);

                if (held.Contains("restart")) BeginLevel();
                if (held.Contains("respawn"))
                {
                    level.Reload();
                    AddPlayer();
                }
                if (held.Contains("die")) player.Die(Vector2.Zero);
                for (int i = 0; i < frames; i++)
                    RunFrame(held);
                PrintDrawn("frame " + frame);
            }

            module.Unload();
            Draw.Drawn.Clear();
            level.Render();
            PrintDrawn("after Unload()");
        }

        static void BeginLevel()
        {
            level = new Level { Session = new Session() };
            level.Lighting.Alpha = darkness;
            Engine.Scene = level;
            AddPlayer();
            level.Begin();
        }

        static void AddPlayer()
        {
            player = new Player(new Vector2(160f, 120f));
            level.Add(player);
        }

        static void RunFrame(string[] held)
        {
            Input.MenuLeft.SetHeld(held.Contains("left"));
            Input.MenuRight.SetHeld(held.Contains("right"));
            Input.MenuUp.SetHeld(held.Contains("up"));
            Input.MenuDown.SetHeld(held.Contains("down"));
            Input.Jump.SetHeld(held.Contains("jump"));
            Input.MenuConfirm.SetHeld(held.Contains("confirm"));
            Input.MoveX.Value = (held.Contains("right") ? 1 : 0) - (held.Contains("left") ? 1 : 0);
            level.Update();
            Draw.Drawn.Clear();
            level.Render();
            frame++;
        }

        static void PrintDrawn(string heading)
        {
            Console.WriteLine(heading + ":");
            foreach (string drawn in Draw.Drawn)
                Console.WriteLine("  " + drawn);
        }
    }
}
