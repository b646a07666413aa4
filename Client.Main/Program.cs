/// <summary>
/// Creates the game, runs it, and disposes it when Main returns.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        using var game = new Client.Main.MuGame();
        game.Run();
    }
}
