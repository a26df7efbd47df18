namespace VWC.Components
{

    /// <summary>
    /// Current world state.
    /// </summary>
    public enum GameState
    {
        /// <summary>
        /// Values follow the app flow from login to riding.
        /// </summary>
        Login,
        MainPage,
        ANTConnect,
        GameRoute
    }
}
