namespace Podcasts.i18n.Changelog {
    /// <summary>
    ///   Classe de resource fortement typée, destinée, entre autres, à la consultation des chaînes localisées.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis réexécutez ResGen
    // avec l'option /str ou régénérez votre projet VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Changelog {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Changelog() {
        }
        
        /// <summary>
        ///   Retourne l'instance ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Podcasts.i18n.Changelog.Changelog", typeof(Changelog).Assembly);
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
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string Version0001_2 {
            get {
                return ResourceManager.GetString("Version0001_2", resourceCulture);
            }
        }
        
        public static string Version0001_3 {
            get {
                return ResourceManager.GetString("Version0001_3", resourceCulture);
            }
        }
        
        public static string Version0002_9 {
            get {
                return ResourceManager.GetString("Version0002_9", resourceCulture);
            }
        }
        
        public static string Version0003_0 {
            get {
                return ResourceManager.GetString("Version0003_0", resourceCulture);
            }
        }
        
        public static string Version0003_1 {
            get {
                return ResourceManager.GetString("Version0003_1", resourceCulture);
            }
        }
        
        public static string Version0003_2 {
            get {
                return ResourceManager.GetString("Version0003_2", resourceCulture);
            }
        }
        
        public static string Version0003_5 {
            get {
                return ResourceManager.GetString("Version0003_5", resourceCulture);
            }
        }
        
        public static string Version0003_6 {
            get {
                return ResourceManager.GetString("Version0003_6", resourceCulture);
            }
        }
        
        public static string Version0003_7 {
            get {
                return ResourceManager.GetString("Version0003_7", resourceCulture);
            }
        }
        
        public static string Version0003_8 {
            get {
                return ResourceManager.GetString("Version0003_8", resourceCulture);
            }
        }
        
        public static string Version0003_9 {
            get {
                return ResourceManager.GetString("Version0003_9", resourceCulture);
            }
        }
        
        public static string Version0004_0 {
            get {
                return ResourceManager.GetString("Version0004_0", resourceCulture);
            }
        }
        
        public static string Version0004_1 {
            get {
                return ResourceManager.GetString("Version0004_1", resourceCulture);
            }
        }
        
        public static string Version0004_2 {
            get {
                return ResourceManager.GetString("Version0004_2", resourceCulture);
            }
        }
        
        public static string Version0004_3 {
            get {
                return ResourceManager.GetString("Version0004_3", resourceCulture);
            }
        }
        
        public static string Version0004_4 {
            get {
                return ResourceManager.GetString("Version0004_4", resourceCulture);
            }
        }
        
        public static string Version0004_5 {
            get {
                return ResourceManager.GetString("Version0004_5", resourceCulture);
            }
        }
        
        public static string Version0004_6 {
            get {
                return ResourceManager.GetString("Version0004_6", resourceCulture);
            }
        }
        
        public static string Version0004_7 {
            get {
                return ResourceManager.GetString("Version0004_7", resourceCulture);
            }
        }
        
        public static string Version0004_8 {
            get {
                return ResourceManager.GetString("Version0004_8", resourceCulture);
            }
        }
        
        public static string Version0004_9 {
            get {
                return ResourceManager.GetString("Version0004_9", resourceCulture);
            }
        }
        
        public static string Version0005_0 {
            get {
                return ResourceManager.GetString("Version0005_0", resourceCulture);
            }
        }
        
        public static string Version0005_1 {
            get {
                return ResourceManager.GetString("Version0005_1", resourceCulture);
            }
        }
        
        public static string Version0005_2 {
            get {
                return ResourceManager.GetString("Version0005_2", resourceCulture);
            }
        }
        
        public static string Version0005_3 {
            get {
                return ResourceManager.GetString("Version0005_3", resourceCulture);
            }
        }
        
        public static string Version0005_4 {
            get {
                return ResourceManager.GetString("Version0005_4", resourceCulture);
            }
        }
        
        public static string Version0005_5 {
            get {
                return ResourceManager.GetString("Version0005_5", resourceCulture);
            }
        }
        
        public static string Version0005_7 {
            get {
                return ResourceManager.GetString("Version0005_7", resourceCulture);
            }
        }
        
        public static string Version0005_8 {
            get {
                return ResourceManager.GetString("Version0005_8", resourceCulture);
            }
        }
        
        public static string Version0005_9 {
            get {
                return ResourceManager.GetString("Version0005_9", resourceCulture);
            }
        }
        
        public static string Version0006_0 {
            get {
                return ResourceManager.GetString("Version0006_0", resourceCulture);
            }
        }
        
        public static string Version0006_1 {
            get {
                return ResourceManager.GetString("Version0006_1", resourceCulture);
            }
        }
        
        public static string Version0006_2 {
            get {
                return ResourceManager.GetString("Version0006_2", resourceCulture);
            }
        }
        
        public static string Version0006_4 {
            get {
                return ResourceManager.GetString("Version0006_4", resourceCulture);
            }
        }
        
        public static string Version0006_5 {
            get {
                return ResourceManager.GetString("Version0006_5", resourceCulture);
            }
        }
        
        public static string Version0006_7 {
            get {
                return ResourceManager.GetString("Version0006_7", resourceCulture);
            }
        }
        
        public static string Version0006_8 {
            get {
                return ResourceManager.GetString("Version0006_8", resourceCulture);
            }
        }
        
        public static string Version0006_9 {
            get {
                return ResourceManager.GetString("Version0006_9", resourceCulture);
            }
        }
        
        public static string Version0007_0 {
            get {
                return ResourceManager.GetString("Version0007_0", resourceCulture);
            }
        }
        
        public static string Version0007_1 {
            get {
                return ResourceManager.GetString("Version0007_1", resourceCulture);
            }
        }
        
        public static string Version0007_2 {
            get {
                return ResourceManager.GetString("Version0007_2", resourceCulture);
            }
        }
        
        public static string Version0007_3 {
            get {
                return ResourceManager.GetString("Version0007_3", resourceCulture);
            }
        }
        
        public static string Version0007_4 {
            get {
                return ResourceManager.GetString("Version0007_4", resourceCulture);
            }
        }
        
        public static string Version0007_5 {
            get {
                return ResourceManager.GetString("Version0007_5", resourceCulture);
            }
        }
        
        public static string Version0007_6 {
            get {
                return ResourceManager.GetString("Version0007_6", resourceCulture);
            }
        }
        
        public static string Version0007_7 {
            get {
                return ResourceManager.GetString("Version0007_7", resourceCulture);
            }
        }
        
        public static string Version0007_8 {
            get {
                return ResourceManager.GetString("Version0007_8", resourceCulture);
            }
        }
        
        public static string Version0007_9 {
            get {
                return ResourceManager.GetString("Version0007_9", resourceCulture);
            }
        }
        
        public static string Version0008_0 {
            get {
                return ResourceManager.GetString("Version0008_0", resourceCulture);
            }
        }
        
        public static string Version0008_2 {
            get {
                return ResourceManager.GetString("Version0008_2", resourceCulture);
            }
        }
        
        public static string Version0008_3 {
            get {
                return ResourceManager.GetString("Version0008_3", resourceCulture);
            }
        }
        
        public static string Version0008_4 {
            get {
                return ResourceManager.GetString("Version0008_4", resourceCulture);
            }
        }
        
        public static string Version0008_5 {
            get {
                return ResourceManager.GetString("Version0008_5", resourceCulture);
            }
        }
        
        public static string Version0008_6 {
            get {
                return ResourceManager.GetString("Version0008_6", resourceCulture);
            }
        }
        
        public static string Version0008_7 {
            get {
                return ResourceManager.GetString("Version0008_7", resourceCulture);
            }
        }
        
        public static string Version0008_8 {
            get {
                return ResourceManager.GetString("Version0008_8", resourceCulture);
            }
        }
        
        public static string Version0008_9 {
            get {
                return ResourceManager.GetString("Version0008_9", resourceCulture);
            }
        }
        
        public static string Version0009_0 {
            get {
                return ResourceManager.GetString("Version0009_0", resourceCulture);
            }
        }
        
        public static string Version0009_1 {
            get {
                return ResourceManager.GetString("Version0009_1", resourceCulture);
            }
        }
        
        public static string Version0009_2 {
            get {
                return ResourceManager.GetString("Version0009_2", resourceCulture);
            }
        }
        
        public static string Version0009_3 {
            get {
                return ResourceManager.GetString("Version0009_3", resourceCulture);
            }
        }
        
        public static string Version0009_4 {
            get {
                return ResourceManager.GetString("Version0009_4", resourceCulture);
            }
        }
        
        public static string Version0009_5 {
            get {
                return ResourceManager.GetString("Version0009_5", resourceCulture);
            }
        }
        
        public static string Version0009_6 {
            get {
                return ResourceManager.GetString("Version0009_6", resourceCulture);
            }
        }
        
        public static string Version0009_7 {
            get {
                return ResourceManager.GetString("Version0009_7", resourceCulture);
            }
        }
        
        public static string Version0009_8 {
            get {
                return ResourceManager.GetString("Version0009_8", resourceCulture);
            }
        }
        
        public static string Version0009_9 {
            get {
                return ResourceManager.GetString("Version0009_9", resourceCulture);
            }
        }
        
        public static string Version0010_0 {
            get {
                return ResourceManager.GetString("Version0010_0", resourceCulture);
            }
        }
        
        public static string Version0010_1 {
            get {
                return ResourceManager.GetString("Version0010_1", resourceCulture);
            }
        }
        
        public static string Version0010_2 {
            get {
                return ResourceManager.GetString("Version0010_2", resourceCulture);
            }
        }
        
        public static string Version0011 {
            get {
                return ResourceManager.GetString("Version0011", resourceCulture);
            }
        }
        
        public static string Version0011_1 {
            get {
                return ResourceManager.GetString("Version0011_1", resourceCulture);
            }
        }
        
        public static string Version0011_3 {
            get {
                return ResourceManager.GetString("Version0011_3", resourceCulture);
            }
        }
        
        public static string Version0011_4 {
            get {
                return ResourceManager.GetString("Version0011_4", resourceCulture);
            }
        }
        
        public static string Version0011_5 {
            get {
                return ResourceManager.GetString("Version0011_5", resourceCulture);
            }
        }
        
        public static string Version0011_6 {
            get {
                return ResourceManager.GetString("Version0011_6", resourceCulture);
            }
        }
        
        public static string Version0011_8 {
            get {
                return ResourceManager.GetString("Version0011_8", resourceCulture);
            }
        }
    }
}
