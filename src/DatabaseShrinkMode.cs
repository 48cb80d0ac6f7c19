namespace GallaTor.Data.Configuration {
    /// <summary>
    /// How a database is compacted; each provider reads the mode its engine supports.
    /// </summary>
    public enum DatabaseShrinkMode {
    }
}
