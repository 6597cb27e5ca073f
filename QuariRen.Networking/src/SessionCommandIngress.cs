namespace QuariRen.Networking
{
    using System;
    using QuariRen.Core;

    /// <summary>
    /// Server-side adapter that binds an actor and a recipient binding.
    /// Rejects mismatched session identity or stamp without invoking the router.
    /// </summary>
    public sealed class SessionCommandIngress
    {
        public ActorContext Actor { get; }
        public ICommandIngress Router { get; }
        public RecipientBinding Binding { get; }

        public SessionCommandIngress(ActorContext actor, ICommandIngress router, RecipientBinding binding)
        {
            Actor = actor ?? throw new ArgumentNullException(nameof(actor));
            Router = router ?? throw new ArgumentNullException(nameof(router));
            Binding = binding ?? throw new ArgumentNullException(nameof(binding));

            // Both identity checks run at construction, so TrySubmit can compare presented values
            // against Binding alone and route under Actor without rechecking team or session.
            if (actor.Team != binding.ViewerTeam)
            {
                throw new ArgumentException("Actor team mismatch with binding viewer team.", nameof(actor));
            }

            if (actor.SessionId != binding.SessionId)
            {
                throw new ArgumentException("Actor session ID mismatch with binding session ID.", nameof(actor));
            }
        }

        /// <summary>
        /// Submits a request only if the presented identity and stamp match the bound identity and stamp exactly.
        /// Returns false on mismatch (no router invocation).
        /// </summary>
        public bool TrySubmit(string presentedSessionId, long presentedSessionGen, CommandRequest request, out CommandResult result)
        {
            // Every false return leaves result at its default; callers must check the return value
            // before reading result.
            result = default(CommandResult);

            // 1. Exact identity and generation match
            if (string.IsNullOrEmpty(presentedSessionId) ||
                presentedSessionId != Binding.SessionId ||
                presentedSessionGen != Binding.SessionGeneration)
            {
                return false;
            }

            // 2. Request not null
            if (request == null)
            {
                return false;
            }

            // 3. Protocol version gating before any meaningful processing
            if (request.ProtocolVersion != 1)
            {
                return false;
            }

            // 4. Exact MatchUid/Epoch match
            if (request.MatchUid != Binding.Stamp.MatchUid ||
                request.Epoch != Binding.Stamp.Epoch)
            {
                return false;
            }

            // 5. Sequence within the safe integer range
            if (request.Sequence < 1L || request.Sequence > 9007199254740991L)
            {
                return false;
            }

            // 6. Structural budget check (accounts for payload size, selection, target IDs)
            if (EstimateStructuralBudget(request) > 4096L)
            {
                return false;
            }

            // Route exactly once and return its outcome
            result = Router.Submit(Actor, request);
            return true;
        }

        /// <summary>
        /// Adds one to each MatchUid char but two to each Definition or Ability char.
        /// </summary>
        private static long EstimateStructuralBudget(CommandRequest r)
        {
            if (r == null)
            {
                return 0L;
            }

            try
            {
                long size = 64L;
                if (r.MatchUid != null)
                {
                    size = checked(size + (long)r.MatchUid.Length);
                }

                CommandPayload p = r.Payload;
                if (p != null)
                {
                    size = checked(size + 64L); // Payload structure overhead base
                    if (p.Selection != null)
                    {
                        size = checked(size + (long)p.Selection.Count * 8L); // 8 bytes per selection entry
                    }
                    if (p.Definition != null)
                    {
                        size = checked(size + (long)p.Definition.Length * 2L); // UTF-16 chars
                    }
                    if (p.Ability != null)
                    {
                        size = checked(size + (long)p.Ability.Length * 2L); // UTF-16 chars
                    }
                    // Target is read without a null check, so it must be a value type or always
                    // set when Payload is present.
                    if (p.Target.MatchUid != null)
                    {
                        size = checked(size + (long)p.Target.MatchUid.Length);
                    }
                }

                return size;
            }
            catch (OverflowException)
            {
                // Overflow maps to long.MaxValue so the caller's limit check fails instead of
                // wrapping to a small size.
                return long.MaxValue;
            }
        }
    }
}
