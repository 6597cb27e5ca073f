/*
 * Bundles what an AI driver receives when it is created: the actor it plays, the ingress it
 * submits commands through, its world view, the map blueprint, a difficulty string and a
 * personality, all fixed once the context is built.
 */
using QuariRen.Core;
using QuariRen.Core.AI;

namespace QuariRen.Hosting
{
    public sealed class HostAiContext
    {
        public ActorContext Actor { get; }
        public ICommandIngress Commands { get; }
        public IAiWorldView World { get; }
        public MapBlueprint Blueprint { get; }
        public string Difficulty { get; }
        public AiPersonality Personality { get; }

        /// <summary>
        /// Internal so only the host builds contexts; personality defaults to Balanced.
        /// </summary>
        internal HostAiContext(ActorContext actor, ICommandIngress commands, IAiWorldView world, MapBlueprint blueprint, string difficulty, AiPersonality personality = AiPersonality.Balanced)
        {
            Actor = actor;
            Commands = commands;
            World = world;
            Blueprint = blueprint;
            Difficulty = difficulty;
            Personality = personality;
        }
    }
}
