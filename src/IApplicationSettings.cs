namespace GallaTor.Hosting {
    /// <summary>
    /// Marks a class as a section of the application's settings.
    /// </summary>
    public interface IApplicationSettings {
    }
}
