namespace GallaTor.Data.Common {
    /// <summary>
    /// The database engines that settings and workers are written for.
    /// </summary>
    public enum DatabaseType {
        PostgreSql
    }
}
