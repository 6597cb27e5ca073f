/*
 * Exposes a factory that wraps the core BasicCommander behind the IHostAiDriver interface; each
 * driver builds one commander from a HostAiContext and forwards every Tick to it.
 */
using System;
using QuariRen.Core;
using QuariRen.Core.AI;

namespace QuariRen.Hosting
{
    public static class HostAiDrivers
    {
        public static Func<HostAiContext, IHostAiDriver> BasicCommander { get; } = context => new BasicCommanderDriver(context);

        private sealed class BasicCommanderDriver : IHostAiDriver
        {
            private readonly QuariRen.Core.AI.BasicCommander commander;

            public BasicCommanderDriver(HostAiContext context)
            {
                // A null context fails here, when the driver is created, rather than later on the
                // first Tick.
                if (context == null) throw new ArgumentNullException(nameof(context));
                commander = new QuariRen.Core.AI.BasicCommander(context.Actor, context.Commands, context.World, context.Difficulty, 1.0, context.Personality);
            }

            public void Tick(double dt, double now) => commander.Tick(dt, now);
        }
    }
}
