using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;


namespace Salad
{
    /// <summary>
    /// Drives music fades from Update; it switches itself off once neither fade is active, so the
    /// fade methods set Enabled back on.
    /// </summary>
    public class SaladSounds : GameComponent
    {

        // Mute for SFX and Music
        public const float MUTE = 0f;

        // A blank sound, party?
        public const string SILENCE = "sounds/silence";

        // Does Music Play?
        public bool MusicAllowed;

        // Checks for Music
        public bool CheckedForMusic;

        // Fading in check and timer
        public TimeSpan FadingInTime = TimeSpan.Zero;
        public TimeSpan TotalFadingInTime;
        public bool FadingIn = false;
        public string FadingInAsset = "";

        // Fading out check and timer
        public TimeSpan FadingOutTime = TimeSpan.Zero;
        public TimeSpan TotalFadingOutTime;
        public bool FadingOut = false;
        public string FadingOutAsset = "";

        // Constructor
        public SaladSounds(SaladGame game) : base(game)
        {
            MusicAllowed = false;
            CheckedForMusic = false;
        }

        // Check for Music
        public void CheckForMusic()
        {

            CheckedForMusic = true;
            MusicAllowed = true;

        }

        // Fades music volume into a defined spot
        public void FadeInMusicEffect(string asset, TimeSpan time)
        {

            // A second fade-in is ignored while one runs, so its asset and duration are not
            // replaced mid-fade.
            if (FadingIn) { return; }

            // Start Quiet
            SetSoundEffectVolume(asset, MUTE);

            // Setup Fade in
            FadingIn = true;
            // Volume at each frame is MusicVolume times elapsed/total, e.g. 250 ms into a 1000 ms
            // fade at MusicVolume 0.8 gives 0.2.
            FadingInTime = TimeSpan.Zero;
            TotalFadingInTime = time;
            FadingInAsset = asset;

            // Activate updates
            Enabled = true;

        }

        // Fades music out of the game speakers
        public void FadeOutMusicEffect(string asset, TimeSpan time)
        {

            // A second fade-out is ignored while one runs; unlike fade-in the volume is not reset
            // first, so the first Update snaps it to full MusicVolume.
            if (FadingOut) { return; }

            // Fade out we start out blank
            FadingOut = true;
            FadingOutTime = TimeSpan.Zero;
            TotalFadingOutTime = time;
            FadingOutAsset = asset;
            Enabled = true;

        }

        /// <summary>
        /// Fade-in takes priority: while both flags are set, fade-out waits until fade-in finishes.
        /// </summary>
        public override void Update(GameTime gameTime)
        {

            // Do what's normal
            base.Update(gameTime);

            // Fade In
            if (FadingIn)
            {

                // Cool Fade In
                if (FadingInTime <= TotalFadingInTime)
                {

                    // Fade in according to time
                    float volume = MathHelper.Lerp(MUTE, AppSettingsManager.SaladSettings.MusicVolume, (float)(FadingInTime.TotalMilliseconds / TotalFadingInTime.TotalMilliseconds));
                    // A zero TotalFadingInTime gives 0/0 here, so the first frame's volume is not
                    // a number before the else branch sets the final volume.
                    SetSoundEffectVolume(FadingInAsset, volume);

                    // Alter timer
                    FadingInTime += gameTime.ElapsedGameTime;

                }
                // Maybe time to quit fading in
                else
                {

                    // Song Volume
                    SetSoundEffectVolume(FadingInAsset, AppSettingsManager.SaladSettings.MusicVolume);

                    // Stop
                    FadingIn = false;

                }

            }
            // Fade Out
            else if (FadingOut)
            {

                // Cool fade Out
                if (FadingOutTime <= TotalFadingOutTime)
                {

                    // Fade out according to time
                    float volume = AppSettingsManager.SaladSettings.MusicVolume - MathHelper.Lerp(MUTE, AppSettingsManager.SaladSettings.MusicVolume, (float)(FadingOutTime.TotalMilliseconds / TotalFadingOutTime.TotalMilliseconds));
                    // MusicVolume minus the fade-in value, e.g. 750 ms into 1000 ms at 0.8 gives
                    // 0.8 - 0.6 = 0.2.
                    SetSoundEffectVolume(FadingOutAsset, volume);

                    // Alter timer
                    FadingOutTime += gameTime.ElapsedGameTime;

                }
                // maybe time to quit fading out, i.e. time to stop playing music
                else
                {

                    // Mute it anyway!
                    StopSoundEffectAsSong(FadingOutAsset);

                    // Stop
                    FadingOut = false;

                }

            }
            else
            {
                // No need to update if there is no action needed to be done
                Enabled = false;
            }

        }

        // Sets a sound to be looped
        public void SetSoundToLoop(string asset)
        {

            // Repeat until asset not found
            for (int i = 0; ; i++)
            {

                // Get asset's instance
                SoundEffectInstance instance = AssetHelper.GetSoundEffectInstance(asset, i);
                // Instances are indexed from 0 and the first null index ends the walk, so indices
                // must be contiguous.
                if (instance == null) { return; }

                // Loop what's stopped
                if (instance.State == SoundState.Stopped)
                {
                    // Only stopped instances are changed, so a playing one keeps its current loop
                    // setting.
                    instance.IsLooped = true;
                }

            }

        }

        // Sets the volume for a sound effect
        public void SetSoundEffectVolume(string asset, float volume)
        {

            // Repeat until asset not found
            for (int i = 0; ; i++)
            {

                // Get asset's instance
                SoundEffectInstance instance = AssetHelper.GetSoundEffectInstance(asset, i);
                if (instance == null) { return; }

                // Set Volume
                instance.Volume = volume;

            }

        }


        // Plays a song
        public void PlaySong(string asset)
        {

            // Get song
            Song song = AssetHelper.GetSong(asset);

            // The song is fetched before the settings check, so it is loaded even when music is
            // off.
            if (!AppSettingsManager.SaladSettings.MusicEnabled)
            {
                return;
            }

            // Play
            MediaPlayer.Play(song);
            // Set after Play so the song loops and starts at the configured volume.
            MediaPlayer.IsRepeating = true;
            MediaPlayer.Volume = AppSettingsManager.SaladSettings.MusicVolume;

        }

        // Pauses current song
        public void PauseCurrentSong()
        {

            // Pause song
            MediaPlayer.Pause();

        }


        // Pauses a sound effect
        public void PauseSoundEffect(string asset)
        {

            // Sound effects are off!
            if (!AppSettingsManager.SaladSettings.SFXEnabled)
            {
                return;
            }

            // Repeat until asset not found
            for (int i = 0; ; i++)
            {

                // Get asset's instance
                SoundEffectInstance instance = AssetHelper.GetSoundEffectInstance(asset, i);
                // With SFX disabled nothing is paused, so sounds started while enabled keep
                // playing.
                if (instance == null) { return; }

                // Pause Sound
                if (instance.State == SoundState.Playing)
                {
                    instance.Pause();
                }

            }

        }

        // Resumes a sound effect
        public void ResumeSoundEffect(string asset)
        {

            // Sound effects are off!
            if (!AppSettingsManager.SaladSettings.SFXEnabled)
            {
                return;
            }

            // Repeat until asset not found
            for (int i = 0; ; i++)
            {

                // Get asset's instance
                SoundEffectInstance instance = AssetHelper.GetSoundEffectInstance(asset, i);
                if (instance == null) { return; }

                // Resume Sound
                if (instance.State == SoundState.Paused)
                {

                    // Make sure at constant volume
                    instance.Volume = AppSettingsManager.SaladSettings.SFXVolume;
                    // Volume is reapplied before resuming so a setting changed during the pause
                    // takes effect.
                    instance.Resume();

                }

            }

        }

        // Mutes a sound
        public void MuteSoundEffect(string asset)
        {

            // Repeat until asset not found
            for (int i = 0; ; i++)
            {

                // We need to mute an SFX
                SoundEffectInstance instance = AssetHelper.GetSoundEffectInstance(asset, i);
                // Volume is zeroed while the instance keeps playing, so UnMuteSoundEffect can
                // restore it without restarting.
                if (instance == null) { return; }

                // Mute it
                instance.Volume = MUTE;

            }

        }

        // UnMutes a sound
        public void UnMuteSoundEffect(string asset, bool isSong)
        {

            // Repeat until asset not found
            for (int i = 0; ; i++)
            {

                // We need to unmute an SFX
                SoundEffectInstance instance = AssetHelper.GetSoundEffectInstance(asset, i);
                // isSong picks which volume setting to restore, MusicVolume or SFXVolume.
                if (instance == null) { return; }

                // UnMute it, base on if song or sound effect
                instance.Volume = isSong ? AppSettingsManager.SaladSettings.MusicVolume : AppSettingsManager.SaladSettings.SFXVolume;

            }

        }

        // Plays sound effect
        public void PlaySoundEffect(string asset)
        {

            // Sound effects are off!
            if (!AppSettingsManager.SaladSettings.SFXEnabled)
            {
                return;
            }

            // Repeat until asset not found
            for (int i = 0; ; i++)
            {

                // Get asset's instance
                SoundEffectInstance instance = AssetHelper.GetSoundEffectInstance(asset, i);
                if (instance == null) { return; }

                // Play Sound
                if (instance.State == SoundState.Stopped)
                {
                    instance.Volume = AppSettingsManager.SaladSettings.SFXVolume;
                    // Only the first stopped instance plays, so overlapping calls use separate
                    // instances; if all are busy the call does nothing.
                    instance.Play();

                    return;
                }

            }

        }

        // Stops a sound effect from playing
        public void StopSoundEffect(string asset)
        {

            // Repeat until asset not found
            for (int i = 0; ; i++)
            {

                // Get asset's instance
                SoundEffectInstance instance = AssetHelper.GetSoundEffectInstance(asset, i);
                if (instance == null) { return; }

                // Stop Sound
                if (instance.State == SoundState.Playing)
                {
                    instance.Stop();
                }

            }

        }

        // Play sound effect as a song, allowing looping
        public void PlaySoundEffectAsSong(string asset, bool looped)
        {

            // Get instance
            SoundEffectInstance sfx = AssetHelper.GetSoundEffectInstance(asset, 0);

            // Instance 0 is fetched before the checks; both CheckForMusic and the MusicEnabled
            // setting are needed to play.
            if (!MusicAllowed || !AppSettingsManager.SaladSettings.MusicEnabled)
            {
                return;
            }

            // Sound effect instance as a song
            sfx.Volume = AppSettingsManager.SaladSettings.MusicVolume;
            // IsLooped is only assigned when it differs.
            if (sfx.IsLooped != looped) { sfx.IsLooped = looped; }

            // Play!
            sfx.Play();

        }

        // Resume sound effect as a song
        public void ResumeSoundEffectAsSong(string asset)
        {

            // Get instance
            SoundEffectInstance sfx = AssetHelper.GetSoundEffectInstance(asset, 0);

            // Resume follows the same gating as play, so paused music stays paused while music is
            // disallowed.
            if (!MusicAllowed || !AppSettingsManager.SaladSettings.MusicEnabled)
            {
                return;
            }

            // Sound effect instance as a song
            sfx.Volume = AppSettingsManager.SaladSettings.MusicVolume;

            // Resume!
            sfx.Resume();

        }

        // Pause sound effect as a song
        public void PauseSoundEffectAsSong(string asset)
        {

            // Get instance
            SoundEffectInstance sfx = AssetHelper.GetSoundEffectInstance(asset, 0);

            // Pause!
            if (sfx.State == SoundState.Playing)
            {
                // Only a playing instance is paused; stopped or already paused ones are left
                // alone.
                sfx.Pause();
            }

        }

        // Stop sound effect as a song
        public void StopSoundEffectAsSong(string asset, bool forceStop = true)
        {

            // Get instance
            SoundEffectInstance sfx = AssetHelper.GetSoundEffectInstance(asset, 0);

            // Stop!
            sfx.Stop(forceStop);

        }

    }
}
