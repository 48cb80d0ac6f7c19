using GallaTor.Data.Common;

namespace GallaTor.Data {
    /// <summary>
    /// Parts of a connection string held apart from its text, so each provider can rebuild the
    /// text plain, to connect, or with credentials masked, for logs.
    /// </summary>
    public abstract class DbConnectionString {
        /// <summary>
        /// The settings are read by the derived class, which knows their concrete type.
        /// </summary>
        protected DbConnectionString(IDbSettings settings) { }

        public string DBServerName { get; private set; }

        public int DBServerPort { get; private set; }

        public string DatabaseName { get; private set; }

        public string DBUser { get; private set; }

        public string DBPassword { get; private set; }

        /// <summary>
        /// Gives the plain text to open a connection, or with secured set, the text with user and
        /// password masked.
        /// </summary>
        public string GetConnectionString(bool secured = false) {
            return InternalGetConnectionString(secured);
        }

        protected abstract string InternalGetConnectionString(bool secured);

        protected void SetDBServerName(string sServerName) {
            DBServerName = sServerName;
        }

        protected void SetDBServerPort(int iPort) {
            DBServerPort = iPort;
        }

        protected void SetDatabaseName(string sDatabaseName) {
            DatabaseName = sDatabaseName;
        }

        protected void SetDBUser(string sUser) {
            DBUser = sUser;
        }

        protected void SetDBPassword(string sPassword) {
            DBPassword = sPassword;
        }
    }
}
