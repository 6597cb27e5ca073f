using System.Collections.Generic;
using QuariRen.Core;

namespace QuariRen.UI
{
    /// <summary>The local player's economy; every number reads 0 while IsAvailable is false.</summary>
    public interface IHudEconomyView
    {
        bool IsAvailable { get; }
        double Credits { get; }
        double MaxStorage { get; }
        double EnergyProduced { get; }
        double EnergyConsumed { get; }
    }

    /// <summary>One buildable (or trainable) row as the sidebar shows it.</summary>
    public interface IHudBuildEntry
    {
        string DefinitionId { get; }
        string DisplayName { get; }
        double Cost { get; }
        BuildAvailabilityState State { get; }
        double BuildTime { get; }
        double Power { get; }
    }

    public interface IHudBuildMenuView
    {
        bool IsAvailable { get; }
        IReadOnlyList<IHudBuildEntry> Entries { get; }
    }

    /// <summary>One queued unit; Progress is 0..1 and QueueIndex is one-based.</summary>
    public interface IHudProductionItem
    {
        string UnitId { get; }
        string DisplayName { get; }
        float Progress { get; }
        bool IsBlocked { get; }
        int QueueIndex { get; }
    }

    public interface IHudProductionView
    {
        bool IsAvailable { get; }
        long ActiveBuildingId { get; }
        IReadOnlyList<IHudProductionItem> QueueItems { get; }
    }

    public interface IHudTrainMenuView
    {
        bool IsAvailable { get; }
        long ActiveBuildingId { get; }
        IReadOnlyList<IHudBuildEntry> TrainEntries { get; }
    }

    /// <summary>Refused orders, polled one at a time with the kind of command each refused.</summary>
    public interface IHudRefusalFeed
    {
        bool TryPollRefusal(out SafeRefusal refusal, out CommandKind commandKind);
    }

    /// <summary>Read-only lookups the selection card and the minimap need from the match.</summary>
    public interface IHudSelectionHostView
    {
        bool TryGetLocalOwner(out long localOwner);
        bool TryGetUnitAbility(EntityKey unit, out UnitAbilitySnapshot ability);
        bool TryGetTransport(EntityKey transport, out TransportSnapshot snapshot);
    }

    /// <summary>The HUD's requests into the match; each is checked and may do nothing.</summary>
    public interface IHudActionIngress
    {
        void RequestPlaceBuilding(string definitionId);
        void RequestProduceUnit(long buildingId, string unitId);
        void RequestCancelProduction(long buildingId, int queueIndex, string unitId);
        void RequestRestartMatch();
    }

    /// <summary>A match's result; Reason is a stable locale key or "".</summary>
    public interface IMatchResultView
    {
        MatchOutcome Outcome { get; }
        bool CanRestart { get; }
        bool IsHost { get; }
        int WinnerTeam { get; }
        string Reason { get; }
    }
}
