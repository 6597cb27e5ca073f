/*
 * Defines the input layer's pieces: a validated identity for one player session, two sinks that
 * hand a CommandRequest on to gameplay, and a screen-space pick radius with a DPI-based floor. It
 * also provides EventSystem checks for pointer and keyboard capture, drag-box and touch value
 * types, and a local selection model. Selection holds either one building or up to 30 units, plus
 * nine saved control groups. Reconcile and RecallGroup both take a caller-supplied predicate that
 * decides which keys are still live and owned.
 */
using QuariRen.Core;
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuariRen.Input
{
    /// <summary>Stable local identity for one live player session.</summary>
    public sealed class InputIdentity : IEquatable<InputIdentity>
    {
        public InputIdentity(
            long owner,
            int team,
            string sessionId,
            long sessionGeneration)
        {
            // Owner must be non-zero and within ±9007199254740991, team within 1..64, and the
            // session id between 1 and 128 characters long. Any failure throws the same message,
            // so the message does not say which field was bad.
            if (owner == 0
                || owner < -9007199254740991L
                || owner > 9007199254740991L
                || team <= 0 || team > 64
                || !CoreLimits.PositiveId(sessionGeneration)
                || string.IsNullOrEmpty(sessionId) || sessionId.Length > 128)
            {
                throw new ArgumentException("Invalid input identity.");
            }

            // Only printable ASCII from '!' to '~' is allowed, so spaces and control characters
            // are rejected. For example, "ab c" throws.
            foreach (char c in sessionId)
            {
                if (c < '!' || c > '~')
                {
                    throw new ArgumentException("Invalid input identity.");
                }
            }

            Owner = owner;
            Team = team;
            SessionId = sessionId;
            SessionGeneration = sessionGeneration;
        }

        public long Owner { get; }
        public int Team { get; }
        public string SessionId { get; }
        public long SessionGeneration { get; }

        public bool Equals(InputIdentity other)
        {
            // SessionId is compared ordinally, so ids that differ only in letter case are
            // different identities.
            return other != null
                && Owner == other.Owner
                && Team == other.Team
                && SessionGeneration == other.SessionGeneration
                && string.Equals(
                    SessionId,
                    other.SessionId,
                    StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as InputIdentity);
        }

        public override int GetHashCode()
        {
            // XOR of the field hashes, so any two instances that Equals treats as equal hash
            // alike. SessionId is never null here because the constructor rejects null and empty
            // ids.
            return Owner.GetHashCode()
                ^ Team
                ^ SessionId.GetHashCode()
                ^ SessionGeneration.GetHashCode();
        }
    }

    /// <summary>Adapter that keeps input replaceable and free of direct gameplay references.</summary>
    public sealed class CallbackInputCommandSink : IInputCommandSink
    {
        private readonly Func<bool> available;

        private readonly Func<CommandRequest, bool> submit;

        /// <summary>
        /// Set to 1 while a submission is in progress. IsAvailable reports false during that time,
        /// so a call made back from inside the submit delegate is refused.
        /// </summary>
        private int submitting;

        public CallbackInputCommandSink(
            Func<bool> available,
            Func<CommandRequest, bool> submit)
        {
            this.available =
                available ?? throw new ArgumentNullException("available");
            this.submit =
                submit ?? throw new ArgumentNullException("submit");
        }

        public bool IsAvailable
        {
            get
            {
                // Any in-progress submission makes the sink unavailable, before the callback is
                // even consulted.
                if (Volatile.Read(ref submitting) != 0)
                {
                    return false;
                }

                try
                {
                    // An exception thrown by the availability callback is turned into
                    // "unavailable" rather than passed on.
                    return available();
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool TrySubmit(CommandRequest request)
        {
            if (request == null
                || !IsAvailable
                || Interlocked.CompareExchange(ref submitting, 1, 0) != 0)
            {
                return false;
            }

            try
            {
                // Availability is asked again after the flag is claimed, because the earlier
                // IsAvailable check and the claim are not one atomic step. A throwing submit
                // delegate yields false.
                return available() && submit(request);
            }
            catch
            {
                return false;
            }
            finally
            {
                // Runs on success, false and exception alike, so the sink never stays locked after
                // a submission.
                Volatile.Write(ref submitting, 0);
            }
        }
    }

    /// <summary>Adapter into the authoritative queue.</summary>
    internal sealed class LocalInputCommandSink : IInputCommandSink
    {
        private readonly ActorContext actor;
        private readonly ICommandIngress ingress;

        internal LocalInputCommandSink(
            ActorContext actor,
            ICommandIngress ingress)
        {
            this.actor = actor;
            this.ingress = ingress;
        }

        /// <summary>
        /// Available only when both constructor arguments were non-null. Nothing checks them at
        /// construction time.
        /// </summary>
        public bool IsAvailable { get { return actor != null && ingress != null; } }

        public bool TrySubmit(CommandRequest request)
        {
            if (!IsAvailable || request == null) return false;
            // Ingress.Submit returns nothing, so true here only means the request was handed over.
            ingress.Submit(actor, request);
            return true;
        }
    }

    /// <summary>Screen-space selection radius for a unit.</summary>
    public static class PickRadius
    {
        public const float MinPixels = 32f;
        public const float MinInches = 0.25f;

        public static float MinimumPixels(float dpi)
        {
            if (dpi <= 0f || float.IsNaN(dpi) || float.IsInfinity(dpi))
            {
                return MinPixels;
            }

            // For example, 96 dpi gives 24 pixels, which is raised to the 32-pixel floor, while
            // 200 dpi gives 50 pixels.
            return Mathf.Max(MinPixels, dpi * MinInches);
        }

        /// <summary>Finite screen projection of the selection radius, at least the minimum and at most 4096 pixels.</summary>
        public static float For(
            IVisibleEntityView view,
            IRtsCamera camera,
            Vector2 centreScreen,
            float dpi)
        {
            float floor = MinimumPixels(dpi);
            if (view == null || camera == null
                || !(view.SelectionRadius > 0d))
            {
                return floor;
            }

            WorldPosition from = view.Position;
            // The selection radius is measured along world X only. The projected length of that
            // offset is the on-screen radius.
            WorldPosition edge = new WorldPosition(
                from.X + view.SelectionRadius,
                from.Y,
                from.Z);
            Vector2 screen;
            if (camera.TryWorldToScreen(edge, out screen))
            {
                float d = (screen - centreScreen).magnitude;
                if (!float.IsNaN(d) && !float.IsInfinity(d))
                {
                    // Clamped between the floor and 4096. For example, with a 32-pixel floor, a
                    // projected distance of 10 gives 32 and 5000 gives 4096.
                    return Mathf.Max(
                        floor,
                        Mathf.Min(d, 4096f));
                }
            }
            // Reached when projection fails or the distance is not finite.
            return floor;
        }
    }

    /// <summary>Real EventSystem-backed UiCapture, needed by production gates.</summary>
    public sealed class EventSystemUiCapture : IUiCapture
    {
        public bool IsPointerOverUi(Vector2 screenPosition)
        {
            UnityEngine.EventSystems.EventSystem es =
                UnityEngine.EventSystems.EventSystem.current;
            // Without a current EventSystem, neither the pointer nor the keyboard is treated as
            // captured.
            if (es == null) return false;

            UnityEngine.EventSystems.PointerEventData data =
                new UnityEngine.EventSystems.PointerEventData(es)
                {
                    position = screenPosition
                };
            System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult> results =
                new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
            // A hit from any raycaster registered with the EventSystem counts, not only hits on UI
            // graphics.
            es.RaycastAll(data, results);
            return results.Count > 0;
        }

        public bool IsKeyboardCaptured
        {
            get
            {
                UnityEngine.EventSystems.EventSystem es =
                    UnityEngine.EventSystems.EventSystem.current;
                if (es == null) return false;
                GameObject go = es.currentSelectedGameObject;
                // Only a selected object that carries a UnityEngine.UI.InputField counts as
                // capturing the keyboard.
                return go != null
                    && go.GetComponent<UnityEngine.UI.InputField>() != null;
            }
        }
    }

    /// <summary>Tracked state of the mouse LMB drag-box in full-design coordinates.</summary>
    public readonly struct DragBoxState
    {
        public bool IsActive { get; }
        public Vector2 StartPosition { get; }
        public Vector2 CurrentPosition { get; }

        public DragBoxState(
            bool isActive,
            Vector2 start,
            Vector2 current)
        {
            IsActive = isActive;
            StartPosition = start;
            CurrentPosition = current;
        }

        /// <summary>Normalised screen-space rectangle; only valid while IsActive.</summary>
        public Rect ScreenRect
        {
            get
            {
                if (!IsActive) return Rect.zero;
                // Min and max are taken per axis, so the box is correct whichever way it was
                // dragged. For example, start (100,50) and current (40,80) give x 40..100 and y
                // 50..80, a 60 by 30 rectangle.
                float minX = Mathf.Min(
                    StartPosition.x, CurrentPosition.x);
                float maxX = Mathf.Max(
                    StartPosition.x, CurrentPosition.x);
                float minY = Mathf.Min(
                    StartPosition.y, CurrentPosition.y);
                float maxY = Mathf.Max(
                    StartPosition.y, CurrentPosition.y);
                return Rect.MinMaxRect(minX, minY, maxX, maxY);
            }
        }
    }

    /// <summary>
    /// Provisional local selection, reconciled against server truth.
    /// </summary>
    public sealed class SelectionState
    {
        /// <summary>
        /// Control-group slots are numbered 1..9 for callers and stored at array indices 0..8.
        /// </summary>
        public const int MaxControlGroups = 9;

        private readonly System.Collections.Generic.List<EntityKey> selectedUnits =
            new System.Collections.Generic.List<EntityKey>();

        public System.Collections.ObjectModel.ReadOnlyCollection<EntityKey> SelectedUnits
        {
            // The read-only wrapper is a live view over the internal list, so later selection
            // changes show through it.
            get { return selectedUnits.AsReadOnly(); }
        }

        private EntityKey? selectedBuilding;

        public EntityKey? SelectedBuilding
        {
            get { return selectedBuilding; }
        }

        public void Clear()
        {
            selectedUnits.Clear();
            selectedBuilding = null;
        }

        public void SelectBuilding(EntityKey buildingKey)
        {
            // A building selection always replaces every selected unit.
            Clear();
            selectedBuilding = buildingKey;
        }

        /// <summary>Bounded unit selection; false means a real duplicate/overflow.</summary>
        public bool SelectUnit(
            EntityKey unitKey,
            bool additive = false)
        {
            if (!additive)
            {
                Clear();
            }
            else
            {
                // Even an additive unit pick drops the building, which keeps buildings and units
                // mutually exclusive. The building is cleared even when the unit is then refused.
                selectedBuilding = null;
            }

            // After a non-additive Clear this cannot match, so false comes only from an additive
            // duplicate or from the 30-unit cap.
            if (selectedUnits.Contains(unitKey))
            {
                return false;
            }
            if (selectedUnits.Count >= 30)
            {
                return false;
            }

            selectedUnits.Add(unitKey);
            return true;
        }

        /// <summary>Bounded multi-selection.</summary>
        public void SelectUnits(
            System.Collections.Generic.IEnumerable<EntityKey> unitKeys,
            bool additive = false)
        {
            if (!additive)
            {
                Clear();
            }
            else
            {
                selectedBuilding = null;
            }

            foreach (EntityKey key in unitKeys)
            {
                // Once 30 units are selected, the remaining keys are ignored without any signal.
                // Duplicates are skipped silently.
                if (selectedUnits.Count >= 30)
                {
                    return;
                }
                if (!selectedUnits.Contains(key))
                {
                    selectedUnits.Add(key);
                }
            }
        }

        /// <summary>Drop any provisional selections that no longer exist in server truth.</summary>
        public void Reconcile(
            Func<EntityKey, bool> isLiveAndOwned)
        {
            if (isLiveAndOwned == null) return;
            // Iterates backwards so that RemoveAt does not shift the unvisited entries and skip
            // one.
            for (int i = selectedUnits.Count - 1; i >= 0; i--)
            {
                if (!isLiveAndOwned(selectedUnits[i]))
                {
                    selectedUnits.RemoveAt(i);
                }
            }
            if (selectedBuilding.HasValue
                && !isLiveAndOwned(selectedBuilding.Value))
            {
                selectedBuilding = null;
            }
        }

        private readonly System.Collections.Generic.List<EntityKey>[]
            controlGroups = new System.Collections.Generic.List<
                EntityKey>[MaxControlGroups];

        public bool SaveGroup(int slot)
        {
            if (slot < 1 || slot > MaxControlGroups)
            {
                return false;
            }

            // Stores a copy, so later selection changes do not alter the saved group. An empty
            // selection also saves, and HasGroup then reports true for a group with no units.
            controlGroups[slot - 1] =
                new System.Collections.Generic.List<EntityKey>(selectedUnits);
            return true;
        }

        public int RecallGroup(
            int slot,
            Func<EntityKey, bool> isLiveAndOwned)
        {
            if (slot < 1 || slot > MaxControlGroups)
            {
                // An invalid slot or an empty slot returns 0 and leaves the current selection
                // untouched.
                return 0;
            }

            // A group recall replaces the current local selection and provides
            // no server authority of its own.
            System.Collections.Generic.List<EntityKey> saved =
                controlGroups[slot - 1];
            if (saved == null)
            {
                return 0;
            }

            System.Collections.Generic.List<EntityKey> recalled =
                new System.Collections.Generic.List<EntityKey>();
            for (int i = 0; i < saved.Count; i++)
            {
                if (recalled.Count >= 30)
                {
                    break;
                }

                EntityKey key = saved[i];
                // A null predicate keeps every saved key. Filtered-out keys are not removed from
                // the saved group itself.
                if (isLiveAndOwned == null || isLiveAndOwned(key))
                {
                    if (!recalled.Contains(key))
                    {
                        recalled.Add(key);
                    }
                }
            }

            // The selection is replaced even when nothing survived filtering. In that case the
            // current selection is cleared and 0 is returned.
            Clear();
            selectedUnits.AddRange(recalled);
            return recalled.Count;
        }

        public bool HasGroup(int slot)
        {
            if (slot < 1 || slot > MaxControlGroups)
            {
                return false;
            }

            // True for any saved group, including one whose units have all since died.
            return controlGroups[slot - 1] != null;
        }

        public void ClearGroups()
        {
            // Only the saved groups are reset. The current selection is left as it is.
            for (int i = 0; i < MaxControlGroups; i++)
            {
                controlGroups[i] = null;
            }
        }
    }

    /// <summary>Normalised touch contact in full-design screen coordinates.</summary>
    public readonly struct TouchContact
    {
        /// <summary>
        /// All fields are stored exactly as given, with no validation of id, position or phase.
        /// </summary>
        public int FingerId { get; }
        public Vector2 Position { get; }
        public UnityEngine.InputSystem.TouchPhase Phase { get; }

        public TouchContact(
            int fingerId,
            Vector2 position,
            UnityEngine.InputSystem.TouchPhase phase)
        {
            FingerId = fingerId;
            Position = position;
            Phase = phase;
        }
    }
}
