namespace Bridge.Core
{
    /// <summary>Reads the most recent track djay Pro added to its history (the user's history file).</summary>
    public interface IDjayHistory
    {
        /// <summary>The most recent track in djay Pro's history, or null if there isn't one.
        /// Throws if the history file can't be read.</summary>
        DjayHistoryItem? Latest();
    }
}
