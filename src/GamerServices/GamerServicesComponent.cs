namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Starts gamer services: add one to the game's components. While no session runs, its Update
    /// pumps the transport, so replies from the server and from the LAN arrive.
    /// </summary>
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game)
            : base(game)
        {
            Guide.Initialise(game);
        }

        public override void Update(GameTime gameTime)
        {
            Net.NetworkSession.__PumpFalconPeer();
            base.Update(gameTime);
        }
    }
}
