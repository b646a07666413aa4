/*
 * Runs the real game and its video background control on a graphics device, then reads pixels back
 * to check what was drawn. Tests first run a game for one frame so that MuGame.Instance and
 * GraphicsManager.Instance exist before a control loads or draws. Render clears to black, draws
 * one control inside its own sprite batch and returns the back buffer, so any non-black pixel came
 * from the control. FrameGame instead captures the frame that MuGame draws itself.
 */
using Client.Main.Controllers;
using Client.Main.Controls;
using Client.Main.Controls.UI;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Xunit;

namespace Client.Main.Tests;

// One class, so the tests run one at a time: MonoGame runs one game at once.
// xunit orders them by a hash of their names: the start test runs first, as Run deletes the GL
// contexts of games disposed before it, after their display has closed.
public class VideoBackgroundControlTests
{
    // The colour of the shipped Content/Background.xnb placeholder.
    private static readonly Color Placeholder = new(40, 80, 160);

    [Fact]
    public async Task StartPlaysShippedVideoAndDisposesGameOnExit()
    {
        var log = new StringWriter();
        var console = Console.Out;
        var before = MuGame.Instance;
        var disposed = false;
        Console.SetOut(TextWriter.Synchronized(log));
        // Moving the working directory away from the build output checks that content is found
        // through the absolute base-directory path.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        // Runs beside the blocking entry point: it waits for a game instance other than the one
        // seen before, then asks it to exit.
        var exit = Task.Run(() =>
        {
            SpinWait.SpinUntil(() => MuGame.Instance != before);
            MuGame.Instance.Disposed += (_, _) => disposed = true;
            MuGame.Instance.Exit();
        });
        try
        {
            typeof(MuGame).Assembly.EntryPoint.Invoke(null, new object[] { Array.Empty<string>() });
        }
        finally
        {
            Console.SetOut(console);
        }

        await exit;
        Assert.True(disposed);
        // The expected path is the absolute content root that MuGame sets, not one under the
        // temporary working directory.
        var video = Path.Combine(AppContext.BaseDirectory, "Content", "loading.mp4");
        Assert.Contains($"Video initialized successfully: {video}", log.ToString());
    }

    [Fact]
    public async Task VideoPlaysAndRestartsWhenClipEnds()
    {
        using var game = new MuGame();
        game.RunOneFrame();
        using var video = new VideoBackgroundControl();
        await video.Load();
        // A frame with no black pixel left means the video covered the whole cleared buffer. The
        // wait is capped at ten seconds.
        Assert.True(SpinWait.SpinUntil(() => !Render(video).Contains(Color.Black), 10000));
        // The test lets the clip end on its own, then expects a single Update to start playback
        // again.
        Assert.True(SpinWait.SpinUntil(() => !video.IsPlaying, 10000));
        video.Update(new GameTime());
        Assert.True(SpinWait.SpinUntil(() => video.IsPlaying, 10000));
    }

    [Fact]
    public void MissingVideoFallsBackToBackgroundOverWholeFrame()
    {
        var content = Directory.CreateTempSubdirectory().FullName;
        // Only the background texture is copied, so the temporary content folder has no
        // loading.mp4 to play.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Content", "Background.xnb"), Path.Combine(content, "Background.xnb"));
        using var game = new FrameGame();
        game.Content.RootDirectory = content;
        game.RunOneFrame();
        // A single colour across the captured frame shows the placeholder filled all of it.
        Assert.Equal(new[] { Placeholder }, game.Frame.Distinct());
    }

    [Fact]
    public async Task ChildControlsFollowBackgroundAndDrawOverIt()
    {
        using var game = new MuGame();
        game.RunOneFrame();
        var child = new Box();
        var background = new VideoBackgroundControl("missing.mp4") { Controls = { child } };
        await background.Load();
        background.Update(new GameTime());
        var viewport = game.GraphicsDevice.Viewport;
        Assert.Equal(new Point(viewport.Width, viewport.Height), background.ViewSize);
        // Distinct keeps first-seen order, and reading starts at the top-left where the red square
        // sits, so red before the placeholder shows the child drew over the background.
        Assert.Equal(new[] { Color.Red, Placeholder }, Render(background).Distinct());

        background.Visible = false;
        // Hidden, neither the background nor its child draws, leaving only the black clear.
        Assert.Equal(new[] { Color.Black }, Render(background).Distinct());
        background.Dispose();
        // The child saw each call once, in order, passed on by its parent.
        Assert.Equal(new[] { "Load", "Update", "Draw", "Dispose" }, child.Calls);
        Assert.False(game.Content.Load<Texture2D>("Background").IsDisposed);
    }

    private static Color[] Render(GameControl control)
    {
        GraphicsManager.Instance.Sprite.GraphicsDevice.Clear(Color.Black);
        GraphicsManager.Instance.Sprite.Begin();
        control.Draw(new GameTime());
        GraphicsManager.Instance.Sprite.End();
        return FrameGame.ReadFrame();
    }

    // Keeps the frame that MuGame drew, read before it is presented.
    private sealed class FrameGame : MuGame
    {
        public Color[] Frame;

        public static Color[] ReadFrame()
        {
            var device = Instance.GraphicsDevice;
            var pixels = new Color[device.Viewport.Width * device.Viewport.Height];
            device.GetBackBufferData(pixels);
            return pixels;
        }

        protected override void EndDraw()
        {
            Frame = ReadFrame();
            base.EndDraw();
        }
    }

    // A child control that records what its parent passes on and draws a red square at the corner.
    private sealed class Box : GameControl
    {
        public List<string> Calls { get; } = new();

        private Texture2D _texture;

        public override Task Load()
        {
            Calls.Add("Load");
            _texture = new Texture2D(MuGame.Instance.GraphicsDevice, 1, 1);
            _texture.SetData(new[] { Color.Red });
            return base.Load();
        }

        public override void Update(GameTime gameTime) => Calls.Add("Update");

        public override void Draw(GameTime gameTime)
        {
            Calls.Add("Draw");
            GraphicsManager.Instance.Sprite.Draw(_texture, new Rectangle(0, 0, 5, 5), Color.White);
        }

        public override void Dispose()
        {
            Calls.Add("Dispose");
            _texture.Dispose();
        }
    }
}
