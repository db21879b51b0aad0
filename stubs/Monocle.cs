// Host stand-in, not the game's engine: a plain scene and entity loop, input that the start sets,
// and a text renderer in place of the real one. Written from what src/ForsakenRunesModule.cs calls
// and what example/ needs to drive it. Every draw call records one line of text in Draw.Drawn.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public static class Engine
    {
        public static Scene Scene { get; set; }
        public static float DeltaTime { get; } = 1f / 60f;
    }

    public class Scene
    {
        readonly List<Entity> entities = new List<Entity>();
        readonly List<Entity> toAdd = new List<Entity>();
        readonly List<Entity> toRemove = new List<Entity>();

        public Scene()
        {
            Tracker = new Tracker(entities);
        }

        public float TimeActive { get; private set; }
        public Tracker Tracker { get; }

        // Adds and removals take effect at the start of the next update, so an entity may add
        // another while the scene renders, and a removed entity still knows its scene until then.
        public void Add(Entity entity)
        {
            toAdd.Add(entity);
        }

        internal void Remove(Entity entity)
        {
            toRemove.Add(entity);
        }

        public virtual void Begin()
        {
            UpdateLists();
        }

        public virtual void Update()
        {
            UpdateLists();
            TimeActive += Engine.DeltaTime;
            foreach (Entity entity in entities)
                entity.Update();
        }

        public virtual void Render()
        {
            // Deeper entities are drawn first, so a lower depth lies on top.
            foreach (Entity entity in entities.OrderByDescending(e => e.Depth))
                entity.Render();
        }

        // Every entity leaves at the next update.
        internal void RemoveAll()
        {
            toRemove.AddRange(entities);
        }

        void UpdateLists()
        {
            foreach (Entity entity in toRemove)
                if (entities.Remove(entity)) entity.Removed(this);
            foreach (Entity entity in toAdd)
            {
                entities.Add(entity);
                entity.Scene = this;
            }
            toRemove.Clear();
            toAdd.Clear();
        }
    }

    public class Tracker
    {
        readonly List<Entity> entities;

        internal Tracker(List<Entity> entities)
        {
            this.entities = entities;
        }

        public T GetEntity<T>() where T : Entity
        {
            return entities.OfType<T>().FirstOrDefault();
        }
    }

    public class Entity
    {
        public Vector2 Position;
        public int Tag;
        public int Depth;

        public Scene Scene { get; internal set; }

        public virtual void Update()
        {
        }

        public virtual void Render()
        {
        }

        public virtual void Removed(Scene scene)
        {
            Scene = null;
        }

        public void RemoveSelf()
        {
            if (Scene != null) Scene.Remove(this);
        }
    }

    public class Component
    {
        public bool Visible = true;
    }

    public class StateMachine
    {
        public int State;
    }

    public class VirtualButton
    {
        public bool Check { get; private set; }
        public bool Pressed { get; private set; }

        // The start says on every frame whether the button is held; it counts as pressed on the
        // first frame only.
        public void SetHeld(bool held)
        {
            Pressed = held && !Check;
            Check = held;
        }
    }

    public class VirtualIntegerAxis
    {
        public int Value;
    }

    public class Atlas
    {
        readonly string folder;

        public Atlas(string folder)
        {
            this.folder = folder;
        }

        // The mod's files lie beside the running program. A missing file throws, as a missing
        // texture does in the game.
        public MTexture this[string path]
        {
            get
            {
                byte[] header = new byte[24];
                using (FileStream file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, folder, path + ".png")))
                    file.ReadExactly(header);
                // A PNG's IHDR chunk holds the width and height, big-endian, at bytes 16 and 20.
                return new MTexture(path, BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)),
                    BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
            }
        }
    }

    public class MTexture
    {
        public MTexture(string atlasPath, int width, int height)
        {
            AtlasPath = atlasPath;
            Width = width;
            Height = height;
        }

        public string AtlasPath { get; }
        public int Width { get; }
        public int Height { get; }

        public void DrawCentered(Vector2 position, Color color, Vector2 scale)
        {
            Draw.Record(AtlasPath + " " + Width + "x" + Height, position, scale, color);
        }
    }

    public static class Draw
    {
        // What was drawn since the start last cleared it, one line a call.
        public static readonly List<string> Drawn = new List<string>();

        public static void Rect(float x, float y, float width, float height, Color color)
        {
            Record("rect " + width + "x" + height, new Vector2(x, y), Vector2.One, color);
        }

        internal static void Record(string what, Vector2 position, Vector2 scale, Color color)
        {
            Drawn.Add(string.Format(CultureInfo.InvariantCulture, "{0} at {1:0.##},{2:0.##} scale {3:0.##} color {4},{5},{6},{7}",
                what, position.X, position.Y, scale.X, color.R, color.G, color.B, color.A));
        }
    }
}
