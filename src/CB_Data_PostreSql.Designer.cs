namespace GallaTor.Data.PostgreSql {
    using System.Reflection;


    /// <summary>
    ///   Classe de ressource fortement typée destinée, entre autres, à la consultation des chaînes localisées.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis réexécutez ResGen
    // avec l'option /str ou régénérez votre projet VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal class CB_Data_PostreSql {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal CB_Data_PostreSql() {
        }
        
        /// <summary>
        ///   Retourne l'instance de ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    var temp = new global::System.Resources.ResourceManager("GallaTor.Data.PostgreSql.CB_Data_PostreSql", typeof(CB_Data_PostreSql).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
        ///   les recherches de ressources à l'aide de cette classe de ressource fortement typée.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à La création d&apos;une commande PostgreSQL avec un object Dapper.DynamicParameters en paramètre n&apos;est pas prise en charge..
        /// </summary>
        internal static string PostgreSqlDapperWorker_CreateDbCommand_NotSupportedException {
            get {
                return ResourceManager.GetString("PostgreSqlDapperWorker_CreateDbCommand_NotSupportedException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à La compaction d&apos;une base PostgreSQL n&apos;est pas supportée par cette librairie..
        /// </summary>
        internal static string PostgreSqlDapperWorker_InternalCompactDatabase_NotImplementedException {
            get {
                return ResourceManager.GetString("PostgreSqlDapperWorker_InternalCompactDatabase_NotImplementedException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à La compaction asynchrone d&apos;une base PostgreSQL n&apos;est pas supportée par cette librairie..
        /// </summary>
        internal static string PostgreSqlDapperWorker_InternalCompactDatabaseAsync_NotImplementedException {
            get {
                return ResourceManager.GetString("PostgreSqlDapperWorker_InternalCompactDatabaseAsync_NotImplementedException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le pool de connexion SQL a été vidé suite à une erreur SQL {0} sur la base de données \&quot;{1}\&quot;..
        /// </summary>
        internal static string PostgreSqlDapperWorker_SqlPoolCleared_Warning {
            get {
                return ResourceManager.GetString("PostgreSqlDapperWorker_SqlPoolCleared_Warning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le pool de connexion SQL a été vidé suite à une erreur SQL {0} sur la base de données \&quot;{1}\&quot; à l&apos;essai #{2}/{3}..
        /// </summary>
        internal static string PostgreSqlDapperWorker_SqlPoolClearedWithAttempts_Warning {
            get {
                return ResourceManager.GetString("PostgreSqlDapperWorker_SqlPoolClearedWithAttempts_Warning", resourceCulture);
            }
        }
    }
}
