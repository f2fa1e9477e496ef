namespace DwarfInn
{
    /// <summary>An interaction of the inn mode, which the shared interaction code tells apart.</summary>
    public class CleaningToolInteraction : Interaction.NetworkInteraction { }
}
