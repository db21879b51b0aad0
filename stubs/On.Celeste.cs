// Host stand-in, not the loader's generated hooks: one event for each game method that the mod
// hooks. Each hook gets the method's own body, or the hook registered before it, as orig.
using System;
using Microsoft.Xna.Framework;

namespace On.Celeste
{
    static class Hooks
    {
        // Each hook wraps the ones registered before it, so the first one's orig is the own body.
        internal static T Chain<T>(Delegate hooks, T orig, Func<Delegate, T, T> wrap)
        {
            foreach (Delegate hook in hooks?.GetInvocationList() ?? Array.Empty<Delegate>())
                orig = wrap(hook, orig);
            return orig;
        }
    }

    public static class Level
    {
        public delegate void orig_Begin(global::Celeste.Level self);
        public delegate void hook_Begin(orig_Begin orig, global::Celeste.Level self);
        public static event hook_Begin Begin;

        internal static void CallBegin(global::Celeste.Level self, orig_Begin orig)
        {
            Hooks.Chain(Begin, orig, (hook, inner) => level => ((hook_Begin)hook)(inner, level))(self);
        }
    }

    public static class Player
    {
        public delegate void orig_Render(global::Celeste.Player self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.Player self);
        public static event hook_Render Render;

        public delegate global::Celeste.PlayerDeadBody orig_Die(global::Celeste.Player self, Vector2 direction,
            bool evenIfInvincible, bool registerDeathInStats);
        public delegate global::Celeste.PlayerDeadBody hook_Die(orig_Die orig, global::Celeste.Player self,
            Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public static event hook_Die Die;

        internal static void CallRender(global::Celeste.Player self, orig_Render orig)
        {
            Hooks.Chain(Render, orig, (hook, inner) => player => ((hook_Render)hook)(inner, player))(self);
        }

        internal static global::Celeste.PlayerDeadBody CallDie(global::Celeste.Player self, Vector2 direction,
            bool evenIfInvincible, bool registerDeathInStats, orig_Die orig)
        {
            return Hooks.Chain(Die, orig, (hook, inner) => (player, d, e, r) => ((hook_Die)hook)(inner, player, d, e, r))(
                self, direction, evenIfInvincible, registerDeathInStats);
        }
    }
}
