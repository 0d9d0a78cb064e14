// Working replacement of the Expand World Prefabs flag the plugin sets by reflection while creating hunt creatures.
namespace ExpandWorld.Prefab
{
    public static class HandleCreated
    {
        /// <summary>While true, Expand World Prefabs leaves newly created objects alone.</summary>
        public static bool Skip;
    }
}
