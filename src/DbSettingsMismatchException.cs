using System;

namespace GallaTor.Data.Common {
    /// <summary>
    /// Thrown when settings of one database type are given where another type is expected.
    /// </summary>
    public sealed class DbSettingsMismatchException : Exception {
        public DbSettingsMismatchException(string message) : base(message) { }

        public static void ThrowIfMismatch(DatabaseType expected, IDbSettings settings) {
            ArgumentNullException.ThrowIfNull(settings, nameof(settings));
            if(settings.DatabaseType != expected) {
                throw new DbSettingsMismatchException($"Les paramètres de base de données sont de type {settings.DatabaseType} alors que le type {expected} est attendu.");
            }
        }
    }
}
