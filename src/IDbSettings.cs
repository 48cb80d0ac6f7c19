namespace GallaTor.Data.Common {
    /// <summary>
    /// Settings of one database server, tagged with the type of database they are for.
    /// </summary>
    public interface IDbSettings {
        DatabaseType DatabaseType { get; }
    }
}
