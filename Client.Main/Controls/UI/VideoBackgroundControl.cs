using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Client.Main.Controllers;
using LibVLCSharp.Shared;

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Client.Main.Controls.UI;

/// <summary>
/// Video background control using LibVLC for native video playback.
/// Plays video as full-screen background behind login UI.
/// </summary>
public class VideoBackgroundControl : GameControl
{
    private LibVLC _libVLC;
    private MediaPlayer _mediaPlayer;
    private Texture2D _fallbackTexture;
    private Texture2D _videoTexture;
    private byte[] _frame;
    private volatile bool _newFrame;
    
    private readonly string _videoPath;
    private ILogger<VideoBackgroundControl> _logger;
    private bool _videoInitialized;
    private bool _useFallback;

    public bool IsPlaying => _mediaPlayer?.IsPlaying ?? false;

    public VideoBackgroundControl(string videoPath = "loading.mp4")
    {
        _videoPath = videoPath;
        _logger = MuGame.AppLoggerFactory?.CreateLogger<VideoBackgroundControl>();
        AutoViewSize = false;
    }

    public override void Draw(GameTime gameTime)
    {
        if (!this.Visible)
        {
            return;
        }

        // If video failed to load, draw fallback texture
        if (_useFallback && _fallbackTexture != null)
        {
            var sprite = GraphicsManager.Instance?.Sprite;
            if (sprite != null)
            {
                // The texture is stretched to the current viewport on every frame, so a resize is
                // followed without reloading.
                sprite.Draw(
                    _fallbackTexture,
                    new Rectangle(0, 0, MuGame.Instance.GraphicsDevice.Viewport.Width, MuGame.Instance.GraphicsDevice.Viewport.Height),
                    Color.White
                );
                _logger?.LogDebug("🎬 Drawing fallback background texture");
            }
        }
        else if (_videoInitialized && _mediaPlayer != null && _mediaPlayer.IsPlaying)
        {
            // A new frame is uploaded once; the texture is stretched to the viewport like the fallback.
            if (_newFrame)
            {
                _newFrame = false;
                _videoTexture.SetData(_frame);
            }

            GraphicsManager.Instance?.Sprite.Draw(
                _videoTexture,
                new Rectangle(0, 0, MuGame.Instance.GraphicsDevice.Viewport.Width, MuGame.Instance.GraphicsDevice.Viewport.Height),
                Color.White
            );
            _logger?.LogDebug("🎥 Video playing");
        }

        // Draw child controls
        for (int i = 0; i < this.Controls.Count; i++)
        {
            this.Controls[i].Draw(gameTime);
        }
    }

    public override async Task Load()
    {
        try
        {
            // Initialize LibVLC
            try
            {
                LibVLCSharp.Shared.Core.Initialize();
            }
            catch
            {
                // Already initialized or not available - continue
            }
            
            // A LibVLC instance is created before the file check, so a missing file still leaves
            // one alive; Dispose releases it along with the player.
            _libVLC = new LibVLC();

            _logger?.LogInformation("📺 Initializing video background with: {VideoPath}", _videoPath);

            // Resolve video path
            var fullPath = Path.Combine(MuGame.Instance.Content.RootDirectory, _videoPath);
            if (!File.Exists(fullPath))
            {
                _logger?.LogWarning("⚠️ Video file not found: {Path}, using fallback", fullPath);
                LoadFallback();
                await base.Load();
                return;
            }

            // Create media player with file path directly
            _mediaPlayer = new MediaPlayer(_libVLC);
            using var media = new Media(_libVLC, fullPath, FromType.FromPath);

            _mediaPlayer.Media = media;

            // LibVLC decodes each frame at the viewport's size into a pinned buffer that Draw copies
            // to a texture, so the video is shown in the game window.
            var viewport = MuGame.Instance.GraphicsDevice.Viewport;
            _frame = GC.AllocateArray<byte>(viewport.Width * viewport.Height * 4, pinned: true);
            _videoTexture = new Texture2D(MuGame.Instance.GraphicsDevice, viewport.Width, viewport.Height);
            _mediaPlayer.SetVideoFormat("RGBA", (uint)viewport.Width, (uint)viewport.Height, (uint)viewport.Width * 4);
            _mediaPlayer.SetVideoCallbacks(LockFrame, null, (_, _) => _newFrame = true);

            // Start playback
            _mediaPlayer.Play();
            // Set right after Play() is called, not when playback is confirmed; Update restarts the
            // clip when it stops and falls back if it fails.
            _videoInitialized = true;

            _logger?.LogInformation("✅ Video initialized successfully: {Path}", fullPath);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "❌ Failed to initialize video: {Message}", ex.Message);
            LoadFallback();
        }

        await base.Load();
    }

    public override void Update(GameTime gameTime)
    {
        // Monitor video playback: a clip that fails, or ends with no length, could not be played and
        // falls back; one that stopped restarts, and one that is still starting is left alone.
        var state = _mediaPlayer?.State;
        if (_videoInitialized && (state == VLCState.Error || (state == VLCState.Ended && _mediaPlayer.Length <= 0)))
        {
            _videoInitialized = false;
            LoadFallback();
        }
        else if (_videoInitialized && state is VLCState.Ended or VLCState.Stopped)
        {
            _logger?.LogWarning("⚠️ Video stopped, restarting...");
            try
            {
                // A throw here is logged and swallowed so one bad restart does not stop the rest
                // of the update; the next frame tries again.
                // LibVLC ignores Play() on a player whose clip has ended until it is stopped.
                if (state == VLCState.Ended)
                {
                    _mediaPlayer.Stop();
                }

                _mediaPlayer.Play();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "❌ Failed to restart video: {Message}", ex.Message);
            }
        }

        base.Update(gameTime);
    }

    public override void Dispose()
    {
        try
        {
            // Stop comes before disposing the player, and the player is disposed before the LibVLC
            // instance it was created from.
            _mediaPlayer?.Stop();
            _mediaPlayer?.Dispose();
            _libVLC?.Dispose();
            _videoTexture?.Dispose();
            // The fallback texture belongs to the shared content manager, which disposes it.
            _fallbackTexture = null;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "❌ Error disposing video: {Message}", ex.Message);
        }

        base.Dispose();
    }

    private IntPtr LockFrame(IntPtr opaque, IntPtr planes)
    {
        Marshal.WriteIntPtr(planes, Marshal.UnsafeAddrOfPinnedArrayElement(_frame, 0));
        return IntPtr.Zero;
    }

    /// <summary>
    /// Load fallback background texture when video fails.
    /// </summary>
    private void LoadFallback()
    {
        try
        {
            // Set before the load so Draw takes the fallback branch even if loading throws; with a
            // null texture Draw then renders only the child controls.
            _useFallback = true;

            // Try to load existing background texture as fallback
            var content = MuGame.Instance?.Content;
            if (content != null)
            {
                // Loaded through the shared content manager by asset name, relative to the same
                // root directory the video path is resolved against.
                _fallbackTexture = content.Load<Texture2D>("Background");
                
                // Size the control to the viewport - Draw() will render the fallback texture
                ViewSize = new Point(
                    MuGame.Instance.GraphicsDevice.Viewport.Width,
                    MuGame.Instance.GraphicsDevice.Viewport.Height
                );

                _logger?.LogInformation("✅ Loaded fallback background texture");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "❌ Failed to load fallback texture: {Message}", ex.Message);
        }
    }
}
