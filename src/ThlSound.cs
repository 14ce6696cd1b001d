namespace DalvaNo
{
    /// <summary>The alert on a predicted THL onset.</summary>
    public static class ThlSound
    {
        public static void Play()
        {
            // Best effort: a machine with no audio device must not break the THL tick.
            try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
        }
    }
}
