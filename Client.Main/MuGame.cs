using Client.Main.Controllers;
using Client.Main.Controls.UI;

using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework;

using System;
using System.IO;

namespace Client.Main;

/// <summary>
/// The game: opens the window and runs the login screen's video background.
/// </summary>
public class MuGame : Game
{
    public static MuGame Instance { get; private set; }

    public static ILoggerFactory AppLoggerFactory { get; private set; }

    private readonly GraphicsDeviceManager _graphics;
    private VideoBackgroundControl _background;

    public MuGame()
    {
        Instance = this;
        AppLoggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
        _graphics = new GraphicsDeviceManager(this);
        // Absolute, so the video check and the content manager read the same folder wherever
        // the program is started from.
        Content.RootDirectory = Path.Combine(AppContext.BaseDirectory, "Content");
    }

    protected override void LoadContent()
    {
        new GraphicsManager(GraphicsDevice);
        _background = new VideoBackgroundControl();
        _background.Load().GetAwaiter().GetResult();
    }

    protected override void Update(GameTime gameTime)
    {
        _background.Update(gameTime);
        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        GraphicsDevice.Clear(Color.Black);
        var sprite = GraphicsManager.Instance.Sprite;
        sprite.Begin();
        _background.Draw(gameTime);
        sprite.End();
        base.Draw(gameTime);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _background?.Dispose();
            AppLoggerFactory.Dispose();
        }

        base.Dispose(disposing);
    }
}
