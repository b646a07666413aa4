/*
 * Forms a tree of controls. Load, Update, Draw and Dispose each walk the Controls list in index
 * order and call the same method on every child, so an override that skips the base call cuts off
 * its children.
 */
using Microsoft.Xna.Framework;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Client.Main.Controls;

/// <summary>
/// Base of the UI controls: holds child controls and passes loading, updating, drawing and
/// disposal on to them.
/// </summary>
public abstract class GameControl : IDisposable
{
    public List<GameControl> Controls { get; } = new();

    public bool Visible { get; set; } = true;

    public bool AutoViewSize { get; set; } = true;

    public Point ViewSize { get; set; }

    public virtual async Task Load()
    {
        for (int i = 0; i < Controls.Count; i++)
        {
            // Each child finishes loading before the next one starts.
            await Controls[i].Load();
        }
    }

    public virtual void Update(GameTime gameTime)
    {
        for (int i = 0; i < Controls.Count; i++)
        {
            Controls[i].Update(gameTime);
        }
    }

    public virtual void Draw(GameTime gameTime)
    {
        // A hidden control draws none of its children either, though Update still reaches them.
        if (!Visible)
        {
            return;
        }

        for (int i = 0; i < Controls.Count; i++)
        {
            Controls[i].Draw(gameTime);
        }
    }

    public virtual void Dispose()
    {
        for (int i = 0; i < Controls.Count; i++)
        {
            Controls[i].Dispose();
        }
    }
}
