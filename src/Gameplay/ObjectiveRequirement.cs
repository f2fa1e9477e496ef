namespace Gameplay
{
    public class ObjectiveRequirement { }
}
