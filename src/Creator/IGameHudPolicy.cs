namespace Creator
{
    /// <summary>Lets a project replace the shared run panel with its own, visually distinct HUD surface.</summary>
    public interface IGameHudPolicy
    {
        /// <summary>
        /// When true, the shared run panel is hidden and the project draws its own HUD instead.
        /// </summary>
        bool SuppressSharedRunHud { get; }
    }
}
