/*
 * Declares the audio vocabulary: a delegate that maps a cue id and variant number to an AudioClip,
 * and enums for mixer group, cue section, clip provenance and priority. Every enum value is given
 * explicitly, starting from zero.
 */
using System;
using System.Diagnostics;
using QuariRen.Core;
using UnityEngine;
using Conditional = System.Diagnostics.ConditionalAttribute;
using SerializableAttribute = System.SerializableAttribute;
using Debug = UnityEngine.Debug;

namespace QuariRen.Presentation
{
    public delegate AudioClip AudioClipResolver(string cueId, int variant);

    public enum AudioGroup
    {
        Master = 0,
        Music = 1,
        Voice = 2,
        Sfx = 3,
        Ambient = 4,
        Ui = 5
    }

    public enum AudioCueSection
    {
        Cue = 0,
        Weapon = 1,
        Motor = 2,
        Ambience = 3,
        Music = 4
    }

    public enum AudioProvenance
    {
        Unavailable = 0,
        SerializedClip = 1,
        Resolver = 2
    }

    public enum AudioPriority
    {
        Low = 0,
        Normal = 1,
        High = 2
    }
}
