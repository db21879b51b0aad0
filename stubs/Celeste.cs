// Host stand-in, not the game or its mod loader: the level, the player, input, the atlas and the
// loader's content lookup, written from what src/ForsakenRunesModule.cs calls and what example/
// needs to drive it. The player has no physics and no art: its own render records a line of text.
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public class Session
    {
    }

    public class LightingRenderer
    {
        public float Alpha;
        public Color BaseColor = Color.Black;
    }

    public class Level : Scene
    {
        public Session Session;
        public LightingRenderer Lighting = new LightingRenderer();

        public override void Begin()
        {
            On.Celeste.Level.CallBegin(this, self => base.Begin());
        }

        // A retry or a respawn after a death reloads the level in the same session: every entity
        // leaves, and the caller adds the new player.
        public void Reload()
        {
            RemoveAll();
        }
    }

    // HUD entities draw in the 1920x1080 screen space, six times the 320x180 game view.
    [Flags]
    public enum Tags
    {
        PauseUpdate = 1,
        HUD = 2
    }

    public enum Facings
    {
        Right = 1,
        Left = -1
    }

    public class PlayerDeadBody : Entity
    {
    }

    public class Player : Entity
    {
        public const int StNormal = 0;
        public const int StDummy = 11;
        public StateMachine StateMachine = new StateMachine();
        public Vector2 Speed;
        public Facings Facing = Facings.Right;
        public Component Sprite = new Component();
        public Component Hair = new Component();

        public Player(Vector2 position)
        {
            Position = position;
        }

        // There are no solids here: the player stands whenever it does not move vertically.
        public bool OnGround()
        {
            return Speed.Y == 0f;
        }

        public override void Update()
        {
            if (StateMachine.State != StNormal) return;
            Speed = new Vector2(Input.MoveX.Value * 90f, Input.Jump.Check ? -105f : 0f);
            if (Input.MoveX.Value != 0) Facing = (Facings)Input.MoveX.Value;
        }

        public override void Render()
        {
            On.Celeste.Player.CallRender(this, OwnRender);
        }

        public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true)
        {
            return On.Celeste.Player.CallDie(this, direction, evenIfInvincible, registerDeathInStats, OwnDie);
        }

        static void OwnRender(Player self)
        {
            if (self.Sprite.Visible) Draw.Record("player sprite facing " + self.Facing, self.Position, Vector2.One, Color.White);
            if (self.Hair.Visible) Draw.Record("player hair", self.Position, Vector2.One, Color.White);
        }

        static PlayerDeadBody OwnDie(Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
        {
            // A player that has already left its level does not die again.
            if (self.Scene == null) return null;
            PlayerDeadBody body = new PlayerDeadBody { Position = self.Position };
            self.Scene.Add(body);
            self.RemoveSelf();
            return body;
        }
    }

    public static class Input
    {
        public static readonly VirtualButton Jump = new VirtualButton();
        public static readonly VirtualButton MenuConfirm = new VirtualButton();
        public static readonly VirtualButton MenuLeft = new VirtualButton();
        public static readonly VirtualButton MenuRight = new VirtualButton();
        public static readonly VirtualButton MenuUp = new VirtualButton();
        public static readonly VirtualButton MenuDown = new VirtualButton();
        public static readonly VirtualIntegerAxis MoveX = new VirtualIntegerAxis();
    }

    public static class GFX
    {
        public static readonly Atlas Game = new Atlas(Path.Combine("Graphics", "Atlases", "Gameplay"));
    }

    public static class ActiveFont
    {
        public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color,
            float stroke, Color strokeColor)
        {
            Draw.Record("text \"" + text + "\"", position, scale, color);
        }
    }
}

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public abstract Type SettingsType { get; }
        public abstract Type SessionType { get; }
        public abstract Type SaveDataType { get; }

        public abstract void Load();
        public abstract void Unload();
    }

    public class EverestModuleSettings
    {
    }

    public class EverestModuleSession
    {
    }

    public class EverestModuleSaveData
    {
    }

    public class ModAsset
    {
        readonly string file;

        internal ModAsset(string file)
        {
            this.file = file;
        }

        public Stream Stream { get { return File.OpenRead(file); } }
    }

    public static class Everest
    {
        public static class Content
        {
            // The mod's files lie beside the running program; a missing one gives null.
            public static ModAsset Get(string path, bool includeDirectories)
            {
                string file = Path.Combine(AppContext.BaseDirectory, path);
                return File.Exists(file) ? new ModAsset(file) : null;
            }
        }
    }
}
