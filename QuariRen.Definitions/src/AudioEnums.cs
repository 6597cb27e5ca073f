namespace QuariRen.Definitions
{
    /// <summary>
    /// Availability status of an audio clip.
    /// </summary>
    public enum AudioClipStatus
    {
        /// <summary>
        /// The clip is not available.
        /// </summary>
        Unavailable,
    }

    /// <summary>
    /// Mixer group of an audio cue.
    /// </summary>
    public enum AudioCueGroupId
    {
        /// <summary>
        /// Master group.
        /// </summary>
        Master,
        /// <summary>
        /// Music group.
        /// </summary>
        Music,
        /// <summary>
        /// Voice group.
        /// </summary>
        Voice,
        /// <summary>
        /// Sound effects group.
        /// </summary>
        Sfx,
        /// <summary>
        /// Ambient group.
        /// </summary>
        Ambient,
        /// <summary>
        /// User interface group.
        /// </summary>
        Ui,
    }

    /// <summary>
    /// Playback priority of an audio cue.
    /// </summary>
    public enum AudioCuePriorityId
    {
        /// <summary>
        /// Low priority.
        /// </summary>
        Low,
        /// <summary>
        /// Normal priority.
        /// </summary>
        Normal,
        /// <summary>
        /// High priority.
        /// </summary>
        High,
    }

    /// <summary>
    /// Section an audio cue belongs to.
    /// </summary>
    public enum AudioCueSectionId
    {
        /// <summary>
        /// General cue.
        /// </summary>
        Cue,
        /// <summary>
        /// Weapon sound.
        /// </summary>
        Weapon,
        /// <summary>
        /// Motor sound.
        /// </summary>
        Motor,
        /// <summary>
        /// Ambience.
        /// </summary>
        Ambience,
        /// <summary>
        /// Music.
        /// </summary>
        Music,
    }
}
