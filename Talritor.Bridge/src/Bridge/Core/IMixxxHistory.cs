namespace Bridge.Core
{
    /// <summary>Reads the most recent track Mixxx put on air (Mixxx's library database).</summary>
    public interface IMixxxHistory
    {
        /// <summary>The most recent track on air, with its key when Mixxx has one,
        /// or null if there isn't one. Throws if the database can't be read.</summary>
        MixxxPlay? Latest();
    }
}
