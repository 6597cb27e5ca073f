/*
 * Adapts a BasicCommander to the host AI driver interface. Create builds it from the context's
 * actor, command sink, world, difficulty and personality plus the default game definition's AI
 * tick rate, and Tick forwards each frame's delta and clock unchanged.
 */
#nullable enable

using System;
using QuariRen.Core.AI;
using QuariRen.Definitions;
using QuariRen.Hosting;

namespace QuariRen.Bootstrap
{
    // Host AI driver that ticks a BasicCommander built from the host's AI context.
    public sealed class BasicCommanderDriver : IHostAiDriver
    {
        readonly BasicCommander commander;

        /// <summary>
        /// Private, so instances come only from Create, which rejects a null context.
        /// </summary>
        BasicCommanderDriver(BasicCommander commander) { this.commander = commander; }

        public static IHostAiDriver Create(HostAiContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            return new BasicCommanderDriver(new BasicCommander(context.Actor, context.Commands, context.World, context.Difficulty,
                GameDefinition.Default.AITickRate, context.Personality));
        }

        public void Tick(double dt, double now) { commander.Tick(dt, now); }
    }
}
