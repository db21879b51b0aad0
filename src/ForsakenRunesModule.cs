/*
 * Replaces the Celeste player's drawn appearance with a chosen character sprite, and shows a
 * character menu at the start of each game Session. The module hooks level start, player rendering
 * and player death. The level-start hook loads all textures and sounds once into static fields,
 * and resets the choice whenever a new Session object appears. The render hook opens a
 * CharacterSelection entity and freezes the player until it reports a choice through
 * ChooseCharacter, then hides the game's sprite and hair and draws animated frames in their place.
 * A death adds a DeltaruneHeartDeath entity that draws through the module's static heart helpers,
 * and progress and failures are appended to a status text file.
 */
using System;
using System.IO;
using System.Linq;
using Celeste;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Monocle;

namespace Celeste.Mod.ForsakenRunes
{
    public class ForsakenRunesModuleSettings : EverestModuleSettings
    {
    }

    public class ForsakenRunesModuleSession : EverestModuleSession
    {
    }

    public class ForsakenRunesModuleSaveData : EverestModuleSaveData
    {
    }

    /// <summary>
    /// All state is static, so one choice and one replaced player are shared by the whole process;
    /// the hooks added in Load are removed in Unload with the same methods.
    /// </summary>
    public sealed class ForsakenRunesModule : EverestModule
    {
        static bool assetsChecked = false;
        static bool renderStatusWritten = false;
        static bool voicePlaybackStatusWritten = false;
        static MTexture[] noelleLeftFrames;
        static MTexture[] noelleRightFrames;
        static MTexture[] ralseiLeftFrames;
        static MTexture[] ralseiRightFrames;
        static MTexture[] ralseiJumpFrames;
        static MTexture[] susieLeftFrames;
        static MTexture[] susieRightFrames;
        static MTexture[] krisLeftFrames;
        static MTexture[] krisRightFrames;
        static MTexture[] berdlyLeftFrames;
        static MTexture[] berdlyRightFrames;
        /// <summary>
        /// replacedPlayer is the one Player whose Sprite and Hair were hidden, and the two flags
        /// after it hold their visibility from before; RestorePlayerAppearance puts those back and
        /// clears it.
        /// </summary>
        static Player replacedPlayer;
        static bool originalSpriteVisible;
        static bool originalHairVisible;
        /// <summary>
        /// Holds the Session the current choice belongs to, compared by reference: a different
        /// Session instance counts as a new game and resets the choice to Noelle.
        /// </summary>
        static object selectionSession;
        /// <summary>
        /// selectionCompleted means a character was chosen for this Session; selectionActive means
        /// a menu entity is open. The render hook opens a menu only when both are false.
        /// </summary>
        static bool selectionCompleted;
        static bool selectionActive;
        internal static PlayableCharacter SelectedCharacter = PlayableCharacter.Noelle;
        internal static MTexture DialogueCorner;
        /// <summary>
        /// Indexed by the integer value of PlayableCharacter, so the file list in
        /// LoadCharacterVoiceSounds must follow the enum's order; a null slot makes that character
        /// silent.
        /// </summary>
        static SoundEffect[] characterVoiceSounds;
        static MTexture[] heartFrames;
        static MTexture heartBreakFrame;
        static MTexture[] heartShardFrames;

        public override Type SettingsType { get { return typeof(ForsakenRunesModuleSettings); } }
        public override Type SessionType { get { return typeof(ForsakenRunesModuleSession); } }
        public override Type SaveDataType { get { return typeof(ForsakenRunesModuleSaveData); } }

        public override void Load()
        {
            // Level.Begin loads assets before the player renders that need them; Player.Render
            // does the sprite swap and Player.Die adds the heart effect.
            On.Celeste.Level.Begin += OnLevelBegin;
            On.Celeste.Player.Render += OnPlayerRender;
            On.Celeste.Player.Die += OnPlayerDie;
        }

        public override void Unload()
        {
            On.Celeste.Level.Begin -= OnLevelBegin;
            On.Celeste.Player.Render -= OnPlayerRender;
            On.Celeste.Player.Die -= OnPlayerDie;
            // Unhooking alone would leave a replaced player's sprite and hair hidden, so their
            // saved visibility is restored here.
            RestorePlayerAppearance();
            if (characterVoiceSounds != null)
            {
                foreach (SoundEffect sound in characterVoiceSounds)
                    if (sound != null) sound.Dispose();
                characterVoiceSounds = null;
            }
        }


        /// <summary>
        /// Runs every frame for each rendered player and checks in order: no Level, menu open,
        /// Madeline, or missing frames each fall back to the game's own drawing. Otherwise the
        /// game's sprite and hair are hidden and a replacement frame is drawn after the original
        /// render.
        /// </summary>
        static void OnPlayerRender(On.Celeste.Player.orig_Render orig, Player player)
        {
            Level level = player.Scene as Level;
            if (level == null)
            {
                // Outside a Level nothing is drawn in place of the player, so a swapped player
                // gets its own sprite back first.
                if (replacedPlayer == player) RestorePlayerAppearance();
                orig(player);
                return;
            }

            // Une partie/session Celeste est une nouvelle instance Session.
            // Cela permet de demander a nouveau le choix.
            if (selectionSession != level.Session)
            {
                // Same reset as in OnLevelBegin; whichever hook sees the new Session first clears
                // the choice, and the other then finds nothing to do.
                selectionSession = level.Session;
                selectionCompleted = false;
                selectionActive = false;
                SelectedCharacter = PlayableCharacter.Noelle;
            }

            if (!selectionCompleted && !selectionActive)
            {
                // The flag is set before adding the menu so later frames do not add a second one;
                // CharacterSelection clears it through ChooseCharacter or, on removal,
                // CloseSelection.
                selectionActive = true;
                level.Add(new CharacterSelection(player));
                WriteStatus("Character selection mini-interface requested from player render.");
            }

            if (selectionActive)
            {
                // Etat 11 = immobile.
                player.StateMachine.State = Player.StDummy;
                // While the menu is open the player is held in place each frame and drawn with the
                // game's own sprite.
                player.Speed = Vector2.Zero;
                orig(player);
                return;
            }

            if (SelectedCharacter == PlayableCharacter.Madeline)
            {
                // Madeline keeps the game's own appearance.
                if (replacedPlayer == player) RestorePlayerAppearance();
                orig(player);
                return;
            }

            // Each character needs its own left and right arrays, and Ralsei also its jump array;
            // the first clause covers Noelle and any other value that falls through to the Noelle
            // frames. A failed LoadLocalAssets leaves all of these null, so the game's sprite is
            // shown.
            if ((SelectedCharacter != PlayableCharacter.Ralsei
                  && SelectedCharacter != PlayableCharacter.Susie
                  && SelectedCharacter != PlayableCharacter.Kris
                  && SelectedCharacter != PlayableCharacter.Berdly
                  && (noelleLeftFrames == null || noelleRightFrames == null))
                || (SelectedCharacter == PlayableCharacter.Ralsei
                    && (ralseiLeftFrames == null || ralseiRightFrames == null || ralseiJumpFrames == null))
                || (SelectedCharacter == PlayableCharacter.Susie
                    && (susieLeftFrames == null || susieRightFrames == null))
                || (SelectedCharacter == PlayableCharacter.Kris
                    && (krisLeftFrames == null || krisRightFrames == null))
                || (SelectedCharacter == PlayableCharacter.Berdly
                    && (berdlyLeftFrames == null || berdlyRightFrames == null)))
            {
                if (replacedPlayer == player) RestorePlayerAppearance();
                WriteStatus("Selected character's local sprites are missing.");
                orig(player);
                return;
            }
            // Logged only for the first swapped frame in the process.
            if (!renderStatusWritten)
            {
                renderStatusWritten = true;
                WriteStatus("Playable character render hook active.");
            }

            if (replacedPlayer != player)
            {
                // Visibility is saved only when a new player is swapped in, so the hidden state
                // set below is never saved as the original.
                replacedPlayer = player;
                originalSpriteVisible = player.Sprite.Visible;
                originalHairVisible = player.Hair.Visible;
            }

            // Hiding the sprite and hair before orig lets the game draw the rest of the player,
            // while the replacement is drawn afterwards on top.
            player.Sprite.Visible = false;
            player.Hair.Visible = false;
            orig(player);

            // Airborne frames cycle at 12 per second, walking frames at 8 per second once
            // horizontal speed is over 1, and a standing player shows frame 0. At TimeActive 1.3 s
            // in the air, 1.3 × 12 = 15.6, cast to 15, and 15 % 4 gives frame 3.
            bool airborne = !player.OnGround();
            int frameIndex = airborne ? (int)(Engine.Scene.TimeActive * 12f) % 4
                : System.Math.Abs(player.Speed.X) > 1f ? (int)(Engine.Scene.TimeActive * 8f) % 4 : 0;
            // Facing picks the right or left array of the chosen character; any character not
            // named here uses the Noelle arrays.
            MTexture[] frames = player.Facing == Facings.Right
                ? (SelectedCharacter == PlayableCharacter.Ralsei
                    ? ralseiRightFrames
                    : SelectedCharacter == PlayableCharacter.Susie
                        ? susieRightFrames
                        : SelectedCharacter == PlayableCharacter.Kris
                            ? krisRightFrames
                            : SelectedCharacter == PlayableCharacter.Berdly ? berdlyRightFrames : noelleRightFrames)
                : (SelectedCharacter == PlayableCharacter.Ralsei
                    ? ralseiLeftFrames
                    : SelectedCharacter == PlayableCharacter.Susie
                        ? susieLeftFrames
                        : SelectedCharacter == PlayableCharacter.Kris
                            ? krisLeftFrames
                            : SelectedCharacter == PlayableCharacter.Berdly ? berdlyLeftFrames : noelleLeftFrames);
            // Ralsei in the air uses the jump array at 10 frames per second instead of frameIndex;
            // at TimeActive 1.3 s that is 13 % 4, frame 1.
            MTexture currentFrame = SelectedCharacter == PlayableCharacter.Ralsei && airborne
                ? ralseiJumpFrames[(int)(Engine.Scene.TimeActive * 10f) % ralseiJumpFrames.Length]
                : frames[frameIndex];
            // Each character's textures are drawn at their own scale, with 0.6 for Noelle and any
            // other value.
            float sourceScale = SelectedCharacter == PlayableCharacter.Ralsei ? 0.65f
                : SelectedCharacter == PlayableCharacter.Susie ? 0.78f
                    : SelectedCharacter == PlayableCharacter.Kris ? 0.75f
                        : SelectedCharacter == PlayableCharacter.Berdly ? 0.75f : 0.6f;
            // Kris, and Berdly on frames 1 and 3, are drawn one scaled pixel lower.
            float footOffset = SelectedCharacter == PlayableCharacter.Kris
                || (SelectedCharacter == PlayableCharacter.Berdly
                    && (frameIndex == 1 || frameIndex == 3)) ? 1f : 0f;
            // DrawCentered puts the frame's middle at this point, so raising it by half the scaled
            // height puts the frame's bottom edge on the player's Y. A 40-pixel frame at scale 0.6
            // is raised by 12; for Kris at 0.75 it is raised by 15, less the 0.75 foot offset, so
            // 14.25.
            Vector2 position = new Vector2(
                player.Position.X,
                player.Position.Y - currentFrame.Height * sourceScale * 0.5f + footOffset * sourceScale);
            // The tint follows the level's lighting so the replacement darkens along with the rest
            // of the scene.
            Color tint = TintForLevel(Color.White, level);
            currentFrame.DrawCentered(position, tint, new Vector2(sourceScale));
        }

        /// <summary>
        /// Without Lighting the base tint comes back unchanged. Otherwise each channel is scaled by
        /// a factor that moves from 1 toward the lighting base color's channel as the lighting
        /// alpha rises. With alpha 0.5 and a base red of 20, Lerp(1, 20/255, 0.5) ≈ 0.539, so a red
        /// of 255 becomes 137 after the byte cast truncates; alpha is kept.
        /// </summary>
        static Color TintForLevel(Color baseTint, Level level)
        {
            if (level == null || level.Lighting == null) return baseTint;

            // Celeste applies its lighting by darkening the scene, not by adding
            // a complete screen overlay. Darkening a player sprite canvas creates
            // a visible "power square" around the replacement character. Instead,
            // only remove the same proportion of light that Celeste removes.
            float darkness = MathHelper.Clamp(level.Lighting.Alpha, 0f, 1f);
            Color lightColor = level.Lighting.BaseColor;
            return new Color(
                (byte)(baseTint.R * MathHelper.Lerp(1f, lightColor.R / 255f, darkness)),
                (byte)(baseTint.G * MathHelper.Lerp(1f, lightColor.G / 255f, darkness)),
                (byte)(baseTint.B * MathHelper.Lerp(1f, lightColor.B / 255f, darkness)),
                baseTint.A);
        }

        /// <summary>
        /// The position is read before orig runs, and the heart is added only if orig returns a
        /// body and the level and every heart texture are present.
        /// </summary>
        static PlayerDeadBody OnPlayerDie(On.Celeste.Player.orig_Die orig, Player player, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
        {
            Vector2 deathPosition = player.Position;
            PlayerDeadBody body = orig(player, direction, evenIfInvincible, registerDeathInStats);
            Level level = player.Scene as Level;
            if (body != null && level != null && heartFrames != null && heartBreakFrame != null && heartShardFrames != null)
                level.Add(new DeltaruneHeartDeath(deathPosition));
            return body;
        }

        /// <summary>
        /// Returns the first left-facing frame as the menu and quote portrait. Madeline has no
        /// branch, and a character whose frames failed to load also gives null, which the menu
        /// replaces with the name's first letter.
        /// </summary>
        internal static MTexture Preview(PlayableCharacter character)
        {
            if (character == PlayableCharacter.Noelle && noelleLeftFrames != null) return noelleLeftFrames[0];
            if (character == PlayableCharacter.Ralsei && ralseiLeftFrames != null) return ralseiLeftFrames[0];
            if (character == PlayableCharacter.Susie && susieLeftFrames != null) return susieLeftFrames[0];
            if (character == PlayableCharacter.Kris && krisLeftFrames != null) return krisLeftFrames[0];
            if (character == PlayableCharacter.Berdly && berdlyLeftFrames != null) return berdlyLeftFrames[0];
            return null;
        }

        /// <summary>
        /// Called by the menu on confirm; setting selectionCompleted and clearing selectionActive
        /// ends the render hook's freeze while the menu stays on screen to show its quote.
        /// </summary>
        internal static void ChooseCharacter(PlayableCharacter character)
        {
            SelectedCharacter = character;
            selectionCompleted = true;
            selectionActive = false;
            WriteStatus("Selected character: " + character.ToString());
        }

        /// <summary>
        /// Only clears selectionActive: if no choice was made, the render hook sees both flags
        /// false and opens a new menu on the next frame.
        /// </summary>
        internal static void CloseSelection()
        {
            selectionActive = false;
        }

        internal static int HeartAnimationFrameCount
        {
            // Falls back to 1 when no heart frames exist, so the modulo in
            // DeltaruneHeartDeath.Render never divides by zero.
            get { return heartFrames == null ? 1 : heartFrames.Length; }
        }

        internal static void DrawHeartFrame(int frame, Vector2 position, float scale, Color color)
        {
            // The frame number is wrapped with modulo, so callers may pass any non-negative
            // counter.
            if (heartFrames != null && heartFrames.Length > 0)
                heartFrames[frame % heartFrames.Length].DrawCentered(position, color, new Vector2(scale));
        }

        internal static void DrawBrokenHeart(Vector2 position, float scale, Color color)
        {
            // A missing texture draws nothing.
            if (heartBreakFrame != null) heartBreakFrame.DrawCentered(position, color, new Vector2(scale));
        }

        internal static void DrawHeartShards(int frame, Vector2 position, float scale, Color color)
        {
            if (heartShardFrames != null && heartShardFrames.Length > 0)
                heartShardFrames[frame % heartShardFrames.Length].DrawCentered(position, color, new Vector2(scale));
        }

        internal static void RecordStatus(string message)
        {
            WriteStatus(message);
        }

        /// <summary>
        /// Plays the sample at full volume with no pitch shift or pan. The first call that reaches
        /// playback or throws writes one status line, and later calls write none; a missing array
        /// or slot returns silently. The int cast is used directly as an index into the six slots.
        /// </summary>
        internal static void PlayCharacterVoice(PlayableCharacter character)
        {
            try
            {
                if (characterVoiceSounds == null || characterVoiceSounds[(int)character] == null) return;

                bool playbackRequested = characterVoiceSounds[(int)character].Play(1f, 0f, 0f);
                if (!voicePlaybackStatusWritten)
                {
                    voicePlaybackStatusWritten = true;
                    WriteStatus("Voice sample playback requested for " + character.ToString()
                        + "; audio engine accepted: " + playbackRequested.ToString() + ".");
                }
            }
            catch (Exception error)
            {
                if (!voicePlaybackStatusWritten)
                {
                    voicePlaybackStatusWritten = true;
                    WriteStatus("Voice sample playback failed: " + error.Message);
                }
            }
        }

        static void RestorePlayerAppearance()
        {
            if (replacedPlayer != null)
            {
                replacedPlayer.Sprite.Visible = originalSpriteVisible;
                replacedPlayer.Hair.Visible = originalHairVisible;
                replacedPlayer = null;
            }
        }

        /// <summary>
        /// The original Begin runs first so the level is set up before assets load. Assets load
        /// only once per process, on the first level to begin, because the flag is never cleared.
        /// </summary>
        static void OnLevelBegin(On.Celeste.Level.orig_Begin orig, Level level)
        {
            orig(level);
            if (!assetsChecked)
            {
                assetsChecked = true;
                LoadLocalAssets();
            }

            if (selectionSession != level.Session)
            {
                selectionSession = level.Session;
                selectionCompleted = false;
                selectionActive = false;
                SelectedCharacter = PlayableCharacter.Noelle;
            }
        }


        /// <summary>
        /// Fills local arrays first and copies them into the static fields only after every lookup
        /// succeeds, so a throwing lookup leaves no partly filled set; the catch then nulls every
        /// frame array so the render hook falls back to the game's sprite.
        /// </summary>
        static void LoadLocalAssets()
        {
            try
            {
                MTexture[] noelleLeft = new MTexture[4];
                MTexture[] noelleRight = new MTexture[4];
                MTexture[] ralseiLeft = new MTexture[4];
                MTexture[] ralseiRight = new MTexture[4];
                MTexture[] susieLeft = new MTexture[4];
                MTexture[] susieRight = new MTexture[4];
                MTexture[] krisLeft = new MTexture[4];
                MTexture[] krisRight = new MTexture[4];
                MTexture[] berdlyLeft = new MTexture[4];
                MTexture[] berdlyRight = new MTexture[4];
                MTexture dialogueCorner = GFX.Game["forsakenrunes/DialogueCorner"];
                // Each character has four frames per direction, numbered 0 to 3 in the asset
                // names, matching the % 4 in OnPlayerRender.
                for (int i = 0; i < 4; i++)
                {
                    noelleLeft[i] = GFX.Game["forsakenrunes/NoelleLeft" + i];
                    noelleRight[i] = GFX.Game["forsakenrunes/NoelleRight" + i];
                    ralseiLeft[i] = GFX.Game["forsakenrunes/RalseiLeft" + i];
                    ralseiRight[i] = GFX.Game["forsakenrunes/RalseiRight" + i];
                    susieLeft[i] = GFX.Game["forsakenrunes/SusieLeft" + i];
                    susieRight[i] = GFX.Game["forsakenrunes/SusieRight" + i];
                    krisLeft[i] = GFX.Game["forsakenrunes/KrisLeft" + i];
                    krisRight[i] = GFX.Game["forsakenrunes/KrisRight" + i];
                    berdlyLeft[i] = GFX.Game["forsakenrunes/BerdlyLeft" + i];
                    berdlyRight[i] = GFX.Game["forsakenrunes/BerdlyRight" + i];
                }
                MTexture[] ralseiJump = new MTexture[4];
                for (int i = 0; i < ralseiJump.Length; i++)
                {
                    ralseiJump[i] = GFX.Game["forsakenrunes/RalseiJump" + i];
                }
                noelleLeftFrames = noelleLeft;
                noelleRightFrames = noelleRight;
                ralseiLeftFrames = ralseiLeft;
                ralseiRightFrames = ralseiRight;
                ralseiJumpFrames = ralseiJump;
                susieLeftFrames = susieLeft;
                susieRightFrames = susieRight;
                krisLeftFrames = krisLeft;
                krisRightFrames = krisRight;
                berdlyLeftFrames = berdlyLeft;
                berdlyRightFrames = berdlyRight;
                DialogueCorner = dialogueCorner;
                // Heart and voice loading have their own try blocks, so their failures do not undo
                // the sprites.
                LoadHeartFrames();
                LoadCharacterVoiceSounds();
                WriteStatus("Noelle, Ralsei, Susie, Kris, and Berdly sprites loaded.");
            }
            catch (Exception error)
            {
                noelleLeftFrames = null;
                noelleRightFrames = null;
                ralseiLeftFrames = null;
                ralseiRightFrames = null;
                ralseiJumpFrames = null;
                susieLeftFrames = null;
                susieRightFrames = null;
                krisLeftFrames = null;
                krisRightFrames = null;
                berdlyLeftFrames = null;
                berdlyRightFrames = null;
                WriteStatus("Sprite loading error: " + error.GetType().FullName + " - " + error.Message);
            }
        }

        /// <summary>
        /// Loads two pulsing heart frames, one broken frame and four shard frames; on failure all
        /// three fields are nulled, which turns off the effect in OnPlayerDie.
        /// </summary>
        static void LoadHeartFrames()
        {
            try
            {
                heartFrames = new MTexture[] { GFX.Game["forsakenrunes/heart0"], GFX.Game["forsakenrunes/heart1"] };
                heartBreakFrame = GFX.Game["forsakenrunes/heartbreak"];
                heartShardFrames = new MTexture[] { GFX.Game["forsakenrunes/shards0"], GFX.Game["forsakenrunes/shards1"],
                    GFX.Game["forsakenrunes/shards2"], GFX.Game["forsakenrunes/shards3"] };
                WriteStatus("Deltarune heart break animation loaded.");
            }
            catch (Exception error)
            {
                heartFrames = null;
                heartBreakFrame = null;
                heartShardFrames = null;
                WriteStatus("Heart animation loading failed: " + error.Message);
            }
        }

        /// <summary>
        /// Slot i of the list matches PlayableCharacter value i, and two slots use the same file.
        /// An asset that is not found leaves its slot null and the loop goes on; an exception
        /// disposes every sound made so far and leaves the array null.
        /// </summary>
        static void LoadCharacterVoiceSounds()
        {
            string[] filenames = new string[] { "snd_txtnoe.wav", "snd_text.wav", "snd_txtral.wav",
                "snd_txtsus.wav", "snd_text.wav", "snd_txtber.wav" };
            SoundEffect[] sounds = new SoundEffect[filenames.Length];
            try
            {
                for (int i = 0; i < filenames.Length; i++)
                {
                    ModAsset asset = Everest.Content.Get("Audio/" + filenames[i], false);
                    if (asset == null) continue;

                    // The using block closes each asset stream once its sound has been created.
                    using (Stream stream = asset.Stream)
                    {
                        sounds[i] = SoundEffect.FromStream(stream);
                    }
                }
                characterVoiceSounds = sounds;
                WriteStatus("Character-specific Deltarune dialogue sounds loaded.");
            }
            catch (Exception error)
            {
                foreach (SoundEffect sound in sounds)
                    if (sound != null) sound.Dispose();
                characterVoiceSounds = null;
                WriteStatus("Character dialogue sound loading failed: " + error.Message);
            }
        }

        /// <summary>
        /// Appends a time-stamped line to status.txt under the local application data folder,
        /// creating the folder if needed. Every exception is swallowed, so logging from a render
        /// hook cannot stop a frame.
        /// </summary>
        static void WriteStatus(string message)
        {
            // Diagnostic silencieux : le resultat attendu est l'apparition
            // des sprites sur la plateforme depart, pas un texte de test.
            try
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Celeste", "ForsakenRunes");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "status.txt"),
                    DateTime.Now.ToString("HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch { }
        }
    }

    /// <summary>
    /// Draws a heart at the death point that pulses for 0.34 s, shows broken for 0.16 s, then
    /// spreads into fading shards for 0.32 s, and removes itself after 0.82 s in total.
    /// </summary>
    internal sealed class DeltaruneHeartDeath : Entity
    {
        float timer;
        const float appearDuration = 0.34f;
        const float breakDuration = 0.16f;
        const float shardDuration = 0.32f;

        public DeltaruneHeartDeath(Vector2 deathPosition)
        {
            // PauseUpdate keeps the timer running while the game is paused, and the very low depth
            // draws it in front of entities with greater depth.
            Tag = (int)Tags.PauseUpdate;
            Position = deathPosition;
            Depth = -1000000;
        }

        public override void Update()
        {
            base.Update();
            timer += Engine.DeltaTime;
            if (timer >= appearDuration + breakDuration + shardDuration)
                RemoveSelf();
        }

        public override void Render()
        {
            base.Render();
            // In the first phase the heart frames alternate at 24 per second; at timer 0.1, 2.4 is
            // cast to 2, and 2 % 2 gives frame 0.
            if (timer < appearDuration)
            {
                int frame = (int)(timer * 24f) % ForsakenRunesModule.HeartAnimationFrameCount;
                ForsakenRunesModule.DrawHeartFrame(frame, Position, 2f, Color.White);
            }
            else if (timer < appearDuration + breakDuration)
            {
                ForsakenRunesModule.DrawBrokenHeart(Position, 2f, Color.White);
            }
            else
            {
                // In the shard phase alpha falls from 1 to 0, the frame steps from 0 to 3 and the
                // scale grows from 2. At timer 0.66, shardTimer is 0.16, so alpha is 0.5, the
                // frame is (int)(0.5 × 4) = 2 and the scale is 2.32.
                float shardTimer = timer - appearDuration - breakDuration;
                float alpha = 1f - MathHelper.Clamp(shardTimer / shardDuration, 0f, 1f);
                int frame = Math.Min(3, (int)((shardTimer / shardDuration) * 4f));
                ForsakenRunesModule.DrawHeartShards(frame, Position, 2f + shardTimer * 2f, Color.White * alpha);
            }
        }
    }

    /// <summary>
    /// The integer values index the menu's names array and the voice sound slots, and the menu
    /// casts its selected index back to this type, so the members must stay in this order and in
    /// step with those arrays.
    /// </summary>
    internal enum PlayableCharacter
    {
        Noelle,
        Madeline,
        Ralsei,
        Susie,
        Kris,
        Berdly
    }

    /// <summary>
    /// Full-screen menu entity with two phases: first a character is picked with left, right and
    /// confirm, then that character's two-line quote is typed out with voice blips until a
    /// dismissing press.
    /// </summary>
    internal sealed class CharacterSelection : Entity
    {
        /// <summary>
        /// Index into names, and also the PlayableCharacter value it is cast to.
        /// </summary>
        int selected;
        Player player;
        /// <summary>
        /// Seconds left before held directional input may move the selection again.
        /// </summary>
        float inputRepeat;
        bool activeLogged;
        bool quoteMode;
        /// <summary>
        /// Set when the quote opens, so a button still held from the choice cannot dismiss it;
        /// cleared once confirm and jump are both released after the text is fully shown.
        /// </summary>
        bool quoteWaitingForRelease;
        string[] quoteLines;
        MTexture quotePortrait;
        /// <summary>
        /// quoteRevealedCharacters counts characters across both lines together;
        /// quoteCharacterTimer is the time left until the next one appears.
        /// </summary>
        int quoteRevealedCharacters;
        float quoteCharacterTimer;
        readonly string[] names = new string[] { "NOELLE", "MADELINE", "RALSEI", "SUSIE", "KRIS", "BERDLY" };

        public CharacterSelection(Player player)
        {
            this.player = player;
            // Starts on the current choice, which is Noelle after a Session reset.
            selected = (int)ForsakenRunesModule.SelectedCharacter;
            // The HUD tag draws the menu in the 1920x1080 screen space, six times the 320x180
            // game view, and PauseUpdate keeps it responding while paused.
            Tag = (int)Tags.HUD | (int)Tags.PauseUpdate;
        }

        public override void Removed(Scene scene)
        {
            base.Removed(scene);
            // A retry or a respawn reloads the level and removes the menu before a choice is made.
            // Clearing the flag lets the render hook open a new one for the new player instead of
            // keeping that player frozen.
            ForsakenRunesModule.CloseSelection();
        }

        public override void Update()
        {
            base.Update();
            Level level = Scene as Level;
            if (level == null) return;
            // With no player passed in, the level's tracked Player is used; with none found the
            // update does nothing.
            if (player == null) player = level.Tracker.GetEntity<Player>();
            if (player == null) return;

            // Held in place every frame for the menu's whole life, including the quote phase after
            // ChooseCharacter has released the render hook's freeze.
            player.StateMachine.State = Player.StDummy;
            player.Speed = Vector2.Zero;

            if (quoteMode)
            {
                // Reading quoteLines[1] relies on GetQuote returning two lines, which each of its
                // cases does.
                int totalQuoteCharacters = quoteLines[0].Length + quoteLines[1].Length;

                if (quoteRevealedCharacters < totalQuoteCharacters)
                {
                    // A press while text is still appearing shows the whole quote at once.
                    if (Input.MenuConfirm.Pressed || Input.Jump.Pressed)
                    {
                        quoteRevealedCharacters = totalQuoteCharacters;
                    }
                    else
                    {
                        // One character appears every 0.035 s, and the loop reveals several in one
                        // update after a long frame. With the timer at 0 and a 0.1 s frame, it
                        // starts at -0.1 and reveals three characters, ending at 0.005.
                        quoteCharacterTimer -= Engine.DeltaTime;
                        while (quoteCharacterTimer <= 0f && quoteRevealedCharacters < totalQuoteCharacters)
                        {
                        char revealedCharacter = GetQuoteCharacter(quoteRevealedCharacters);
                        quoteRevealedCharacters++;
                        quoteCharacterTimer += 0.035f;
                        // Spaces appear without a voice blip.
                        if (!char.IsWhiteSpace(revealedCharacter))
                            ForsakenRunesModule.PlayCharacterVoice(ForsakenRunesModule.SelectedCharacter);
                        }
                    }
                }
                else if (quoteWaitingForRelease)
                {
                    if (!Input.MenuConfirm.Check && !Input.Jump.Check)
                        quoteWaitingForRelease = false;
                }
                else if (Input.MenuConfirm.Pressed || Input.Jump.Pressed)
                {
                    ForsakenRunesModule.RecordStatus("Character quote dismissed by player.");
                    // Dismissal hands control back to the player and removes the menu, whose
                    // Removed then calls CloseSelection; the earlier choice stays completed.
                    player.StateMachine.State = Player.StNormal;
                    RemoveSelf();
                }

                return;
            }
            if (!activeLogged)
            {
                activeLogged = true;
                ForsakenRunesModule.RecordStatus("Character selection menu active.");
            }

            inputRepeat -= Engine.DeltaTime;
            int oldSelected = selected;
            bool left = Input.MenuLeft.Pressed || Input.MenuUp.Pressed;
            bool right = Input.MenuRight.Pressed || Input.MenuDown.Pressed;
            // Left or up, or a left direction held once inputRepeat runs out, moves back one and
            // wraps: from 0, (0 + 6 - 1) % 6 = 5, the last name. Holding repeats every 0.22 s.
            if (inputRepeat <= 0f && oldSelected >= 0 && (left || Input.MoveX.Value < 0))
            {
                selected = (oldSelected + names.Length - 1) % names.Length;
                inputRepeat = 0.22f;
            }
            else if (inputRepeat <= 0f && oldSelected >= 0 && (right || Input.MoveX.Value > 0))
            {
                selected = (oldSelected + 1) % names.Length;
                inputRepeat = 0.22f;
            }

            // Confirm is checked after navigation, so a move in the same frame is included. The
            // choice is recorded at once and the same entity switches to the quote phase instead
            // of being removed.
            if (Input.MenuConfirm.Pressed || Input.Jump.Pressed)
            {
                ForsakenRunesModule.ChooseCharacter((PlayableCharacter)selected);
                quotePortrait = ForsakenRunesModule.Preview((PlayableCharacter)selected);
                quoteLines = GetQuote((PlayableCharacter)selected);
                quoteMode = true;
                quoteWaitingForRelease = true;
                quoteRevealedCharacters = 0;
                quoteCharacterTimer = 0f;
                ForsakenRunesModule.RecordStatus("Character quote displayed for " + names[selected] + ".");
                // Do not leave this mini-interface yet.
            }
        }

        public override void Render()
        {
            base.Render();
            // The quote phase draws only the dialogue box.
            if (quoteMode)
            {
                RenderQuote();
                return;
            }
            // Coordinates are in the 1920 by 1080 HUD space set by the HUD tag.
            Draw.Rect(30f, 210f, 1860f, 672f, new Color(8, 8, 18, 245));
            ActiveFont.DrawOutline("CHOISIS TON PERSONNAGE", new Vector2(960f, 258f), new Vector2(0.5f), new Vector2(2.1f), Color.White, 1f, Color.Black);
            float preferredSpacing = 288f;
            // The spacing is capped at 288 units. With 6 names, 1680 / 5 = 336, so 288 is used and
            // the first option sits at x = 960 - 5 * 288 / 2 = 240.
            float spacing = System.Math.Min(preferredSpacing, 1680f / (names.Length - 1));
            float first = 960f - ((names.Length - 1) * spacing * 0.5f);
            for (int i = 0; i < names.Length; i++)
            {
                float x = first + i * spacing;
                // The highlight box is 228 wide, centred on the option's x.
                if (i == selected)
                    Draw.Rect(x - 114f, 432f, 228f, 348f, new Color(55, 55, 82));
                MTexture option = ForsakenRunesModule.Preview((PlayableCharacter)i);
                // Without a preview texture the name's first letter is drawn instead, which is
                // always so for Madeline.
                if (option != null)
                    option.DrawCentered(new Vector2(x, 558f), Color.White, new Vector2(1.86f));
                else
                    ActiveFont.DrawOutline(names[i].Substring(0, 1), new Vector2(x, 516f), new Vector2(0.5f), new Vector2(3f), Color.White, 1f, Color.Black);
                ActiveFont.DrawOutline(names[i], new Vector2(x, 714f), new Vector2(0.5f), new Vector2(0.9f), i == selected ? Color.Yellow : Color.White, 1f, Color.Black);
            }
            ActiveFont.DrawOutline("GAUCHE / DROITE : CHOISIR   |   SAUT : VALIDER", new Vector2(960f, 840f), new Vector2(0.5f), new Vector2(1.08f), Color.LightGray, 1f, Color.Black);
        }

        /// <summary>
        /// Returns exactly two lines for every value; the default case covers Berdly and any value
        /// not listed.
        /// </summary>
        static string[] GetQuote(PlayableCharacter character)
        {
            switch (character)
            {
                case PlayableCharacter.Noelle:
                    return new string[] { "Je vais grimper cette montagne...", "meme si ca me fait un peu peur !" };
                case PlayableCharacter.Madeline:
                    return new string[] { "Une montagne de plus.", "Je peux le faire, un pas apres l'autre." };
                case PlayableCharacter.Ralsei:
                    return new string[] { "Je vais monter la montagne", "pour toi, Kris !" };
                case PlayableCharacter.Susie:
                    return new string[] { "Cette montagne ne me fait meme pas peur.", "Allez, on grimpe !" };
                case PlayableCharacter.Kris:
                    return new string[] { "C'est parti. Je vais atteindre", "le sommet de cette montagne." };
                default:
                    return new string[] { "Je vais atteindre le sommet", "par la force de mon genie !" };
            }
        }

        /// <summary>
        /// Draws a white frame with a black inner box, then splits the revealed count over the two
        /// lines. With a 26-character first line and 30 revealed, the first line shows in full and
        /// the second shows 4 characters. The continue hint appears only once both lines are
        /// complete.
        /// </summary>
        void RenderQuote()
        {
            Draw.Rect(48f, 708f, 1824f, 360f, Color.White);
            Draw.Rect(66f, 726f, 1788f, 324f, Color.Black);
            if (ForsakenRunesModule.DialogueCorner != null)
            {
                ForsakenRunesModule.DialogueCorner.DrawCentered(new Vector2(108f, 768f), Color.White, new Vector2(4.5f));
            }
            int firstLineCount = System.Math.Min(quoteRevealedCharacters, quoteLines[0].Length);
            int secondLineCount = System.Math.Max(0, quoteRevealedCharacters - quoteLines[0].Length);
            string firstLine = quoteLines[0].Substring(0, firstLineCount);
            // The Min keeps the Substring length within the second line.
            string secondLine = quoteLines[1].Substring(0, System.Math.Min(secondLineCount, quoteLines[1].Length));
            ActiveFont.DrawOutline("* " + firstLine, new Vector2(960f, 768f), new Vector2(0.5f, 0f), new Vector2(1.92f), Color.White, 1f, Color.Black);
            ActiveFont.DrawOutline("* " + secondLine, new Vector2(960f, 888f), new Vector2(0.5f, 0f), new Vector2(1.92f), Color.White, 1f, Color.Black);
            if (quoteRevealedCharacters >= quoteLines[0].Length + quoteLines[1].Length)
                ActiveFont.DrawOutline("SAUT : CONTINUER", new Vector2(960f, 1002f), new Vector2(0.5f, 1f), new Vector2(0.96f), Color.LightGray, 1f, Color.Black);
        }

        /// <summary>
        /// Maps an index over both lines joined together to one character, so index
        /// quoteLines[0].Length is the second line's first character.
        /// </summary>
        char GetQuoteCharacter(int index)
        {
            if (index < quoteLines[0].Length) return quoteLines[0][index];
            return quoteLines[1][index - quoteLines[0].Length];
        }
    }
}
