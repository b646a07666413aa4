using Microsoft.Xna.Framework.Graphics;

namespace Client.Main.Controllers;

/// <summary>
/// Holds the sprite batch that the controls draw with, made once the game's device exists.
/// </summary>
public class GraphicsManager
{
    public static GraphicsManager Instance { get; private set; }

    public SpriteBatch Sprite { get; }

    public GraphicsManager(GraphicsDevice graphicsDevice)
    {
        Sprite = new SpriteBatch(graphicsDevice);
        Instance = this;
    }
}
