/*
 * Throwing validators for entity rows, plus one row type, UnitAbilityDefinition, that uses them.
 * Each helper takes the parameter name first, so the exception it raises names the offending
 * argument. The Opt variants skip validation when the nullable value is absent.
 * UnitAbilityDefinition runs all its checks before assigning, so an instance exists only with a
 * defined ability kind and finite, in-range numbers.
 */
using System;

namespace QuariRen.Definitions
{
    internal static class EntityValidationHelper
    {
        /// <summary>
        /// Same identifier rule as TechIdPolicy, but this one throws with a message naming the rule
        /// broken, including the first bad character. With allowNeutralSentinel set, "__neutral__"
        /// returns early, before the letter check would reject it.
        /// </summary>
        public static void ValidateId(string name, string id, bool allowNeutralSentinel = false)
        {
            if (id is null) { throw new ArgumentNullException(name); }
            if (allowNeutralSentinel && id == "__neutral__") { return; }
            if (id.Length < 1 || id.Length > 64)
                throw new ArgumentException($"{name} length must be 1..64", name);
            if (!((id[0] >= 'a' && id[0] <= 'z') || (id[0] >= 'A' && id[0] <= 'Z')))
                throw new ArgumentException($"{name} must begin with an ASCII letter", name);
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                if (!((c >= 'a' && c <= 'z') ||
                      (c >= 'A' && c <= 'Z') ||
                      (c >= '0' && c <= '9') || c == '_'))
                    throw new ArgumentException($"{name} contains invalid character: '{c}'", name);
            }
        }

        public static void ValidateDisplayName(string name, string displayName)
        {
            if (displayName is null) { throw new ArgumentNullException(name); }
            // The length counts UTF-16 code units and must be from 1 to 128 inclusive; any
            // char.IsControl character, such as a tab or newline, is rejected.
            if (displayName.Length < 1 || displayName.Length > 128)
                throw new ArgumentException($"{name} length must be 1..128", name);
            for (int i = 0; i < displayName.Length; i++)
            {
                if (char.IsControl(displayName[i]))
                    throw new ArgumentException($"{name} cannot contain control characters", name);
            }
        }

        public static void ValidateDouble(string name, double v, double min, double max, bool exclusiveMin = false)
        {
            // Non-finite values fail with ArgumentException before the range test. Without this
            // check NaN would get through, because every comparison with NaN is false.
            if (double.IsNaN(v) || double.IsInfinity(v))
                throw new ArgumentException($"{name} must be a finite number", name);
            // With exclusiveMin set, the lower bound itself is rejected: for min 0.0, the value
            // 0.0 becomes invalid, while 1e-9 passes either way.
            if (exclusiveMin ? (v <= min || v > max) : (v < min || v > max))
                throw new ArgumentOutOfRangeException(name, $"{name} out of range [{min}, {max}]");
        }

        public static void ValidateDoubleOpt(string name, double? v, double min, double max, bool exclusiveMin = false)
        {
            if (v.HasValue) { ValidateDouble(name, v.Value, min, max, exclusiveMin); }
        }

        public static void ValidateInt(string name, int v, int min, int max)
        {
            if (v < min || v > max)
                throw new ArgumentOutOfRangeException(name, $"{name} out of range [{min}, {max}]");
        }

        public static void ValidateIntOpt(string name, int? v, int min, int max)
        {
            if (v.HasValue) { ValidateInt(name, v.Value, min, max); }
        }

        public static void ValidateEnum<T>(string name, T val) where T : struct, System.Enum
        {
            // Enum.IsDefined rejects integer values that are cast to the enum but match no named
            // member.
            if (!Enum.IsDefined(typeof(T), val))
                throw new ArgumentException($"Invalid enum value for {name}: {val}", name);
        }
    }

    public sealed class UnitAbilityDefinition
    {
        public UnitAbilityKind Name { get; }
        public double SpeedMultiplier { get; }
        public double Duration { get; }
        public double Cooldown { get; }

        public UnitAbilityDefinition(
            UnitAbilityKind name,
            double speedMultiplier,
            double duration,
            double cooldown)
        {
            EntityValidationHelper.ValidateEnum(nameof(name), name);
            // The speed multiplier must be above zero, while duration and cooldown may be zero.
            // All three are capped at 1e9 inclusive.
            EntityValidationHelper.ValidateDouble(nameof(speedMultiplier), speedMultiplier, 0.0, 1e9, exclusiveMin: true);
            EntityValidationHelper.ValidateDouble(nameof(duration), duration, 0.0, 1e9);
            EntityValidationHelper.ValidateDouble(nameof(cooldown), cooldown, 0.0, 1e9);

            Name = name;
            SpeedMultiplier = speedMultiplier;
            Duration = duration;
            Cooldown = cooldown;
        }
    }
}
