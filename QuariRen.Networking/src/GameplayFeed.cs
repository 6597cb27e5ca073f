/*
 * Holds one player's latest readouts as fixed copies, next to the own-side collections taken from
 * a view projection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Core;

namespace QuariRen.Networking {
  /// <summary>A player's latest readout batch and own view records.</summary>
  public sealed class GameplayFeed {
    public ReadOnlyCollection<ProjectedReadoutDto> Readouts { get; }
    public ReadOnlyCollection<ProjectedAbilityReadoutDto> AbilityReadouts { get; }
    public ReadOnlyCollection<ViewCrateDto> Crates { get; }
    public ReadOnlyCollection<ViewSupportDto> OwnSupport { get; }
    public ReadOnlyCollection<ViewCaptureDto> OwnCaptures { get; }
    public ReadOnlyCollection<ViewTransportDto> OwnTransports { get; }
    public ReadOnlyCollection<ViewUnitAbilityDto> OwnUnitAbilities { get; }
    public ReadOnlyCollection<ViewAbilityStatusDto> OwnAbilities { get; }

    internal GameplayFeed(ViewProjection view,
      IList<ProjectedReadoutDto> readouts,
      IList<ProjectedAbilityReadoutDto> abilities) {
      // The incoming lists are copied, so later changes by the caller do not show through these
      // read-only views.
      Readouts = new List<ProjectedReadoutDto>(readouts).AsReadOnly();
      AbilityReadouts = new List<ProjectedAbilityReadoutDto>(abilities).AsReadOnly();
      // The projection's collections are kept as the same objects here, not copied.
      Crates = view.Crates;
      OwnSupport = view.OwnSupport;
      OwnCaptures = view.OwnCaptures;
      OwnTransports = view.OwnTransports;
      OwnUnitAbilities = view.OwnUnitAbilities;
      OwnAbilities = view.OwnAbilities;
    }
  }
}
