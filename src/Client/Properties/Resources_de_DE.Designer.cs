namespace Belmetra.Client.Properties {
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    ///  This file is automatically created by StronglyTypedResourceBuilder
    ///  class via a tool like ResGen or Visual Studio.
    ///  To add or remove a member, edit your .ResX file then rerun ResGen
    ///  with the /str option, or rebuild your VS project.
    ///</summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources_de_DE {
        
        private static System.Resources.ResourceManager resourceMan;
        
        private static System.Globalization.CultureInfo resourceCulture;
        
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources_de_DE() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        ///</summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("Belmetra.Client.Properties.Resources-de-DE", typeof(Resources_de_DE).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        ///</summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Über.
        ///</summary>
        public static string about {
            get {
                return ResourceManager.GetString("about", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verbindung herstellen.
        ///</summary>
        public static string connectingHeader {
            get {
                return ResourceManager.GetString("connectingHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ihre Verbindung zum Index wird hergestellt.
        ///&lt;br&gt;Bitte warten Sie.
        ///</summary>
        public static string connectingMessage {
            get {
                return ResourceManager.GetString("connectingMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Die Datei konnte nicht heruntergeladen werden!
        ///Der Freigabename oder Pfad zum Belmetra-Index wurde falsch definiert oder das System versucht gerade auf eine Netzwerkfreigabe zu verbinden. Versuchen Sie es in &lt;br&gt;einer Minute noch einmal.
        ///</summary>
        public static string dndClipped {
            get {
                return ResourceManager.GetString("dndClipped", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Beenden.
        ///</summary>
        public static string exit {
            get {
                return ResourceManager.GetString("exit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Log-Dateien.
        ///</summary>
        public static string log {
            get {
                return ResourceManager.GetString("log", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized System.Drawing.Icon similar to (Symbol).
        ///</summary>
        public static System.Drawing.Icon belmetra {
            get {
                object obj = ResourceManager.GetObject("belmetra", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Belmetra Suche anzeigen.
        ///</summary>
        public static string open {
            get {
                return ResourceManager.GetString("open", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Möchten Sie die vorhandene Datei überschreiben?.
        ///</summary>
        public static string overwriteFile {
            get {
                return ResourceManager.GetString("overwriteFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Der Vorgang konnte aufgrund eines Fehlers nicht beendet werden.
        ///</summary>
        public static string progressErrorMessage {
            get {
                return ResourceManager.GetString("progressErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Die Anwendung konnte nicht von Belmetra aus gestartet werden.
        ///</summary>
        public static string progressErrorMessageExternalAction {
            get {
                return ResourceManager.GetString("progressErrorMessageExternalAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Die Datei konnte nicht geöffnet werden. Prüfen Sie, ob eine entsprechende Anwendung für den Daten-Typ installiert ist.
        ///</summary>
        public static string progressErrorMessageOpen {
            get {
                return ResourceManager.GetString("progressErrorMessageOpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Die E-Mail konnte nicht geöffnet werden. Prüfen Sie, ob ein Mailtool wie Outlook installiert ist.
        ///</summary>
        public static string progressErrorMessageOpenMail {
            get {
                return ResourceManager.GetString("progressErrorMessageOpenMail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Die Datei konnte nicht gespeichert werden. Prüfen Sie ob eine Datei mit demselben Namen geöffnet ist.
        ///</summary>
        public static string progressErrorMessageSave {
            get {
                return ResourceManager.GetString("progressErrorMessageSave", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Herunterladen.
        ///</summary>
        public static string progressHeader {
            get {
                return ResourceManager.GetString("progressHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fehler.
        ///</summary>
        public static string progressHeaderError {
            get {
                return ResourceManager.GetString("progressHeaderError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Die Datei wird von Belmetra zuvor vorbereitet.&lt;br&gt;Bitte warten Sie.
        ///</summary>
        public static string progressMessage {
            get {
                return ResourceManager.GetString("progressMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Index aktualisieren.
        ///</summary>
        public static string refresh {
            get {
                return ResourceManager.GetString("refresh", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Problem melden.
        ///</summary>
        public static string reportIssue {
            get {
                return ResourceManager.GetString("reportIssue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Erneut verbinden.
        ///</summary>
        public static string retry {
            get {
                return ResourceManager.GetString("retry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Von Belmetra versendet.
        ///</summary>
        public static string sentFromBelmetra {
            get {
                return ResourceManager.GetString("sentFromBelmetra", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Einstellungen.
        ///</summary>
        public static string settings {
            get {
                return ResourceManager.GetString("settings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Belmetra-Index ist nicht verfügbar.
        ///</summary>
        public static string unnconnectablegHeader {
            get {
                return ResourceManager.GetString("unnconnectablegHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Der Belmetra-Index steht unbekannten Gründen nicht zur Verfügung.
        ///Lassen Sie sich das Problem vom Administrator im Belmetra-Log-File anzeigen.
        ///</summary>
        public static string unnconnectableMessage {
            get {
                return ResourceManager.GetString("unnconnectableMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verbindung zum Index konnte nicht hergestellt werden.
        ///</summary>
        public static string unreachableHeader {
            get {
                return ResourceManager.GetString("unreachableHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Der Belmetra-Index steht in diesem Moment nicht zur Verfügung. Versuchen Sie Reconnect oder warten Sie and der Reindexierung.
        ///</summary>
        public static string unreachableMessage {
            get {
                return ResourceManager.GetString("unreachableMessage", resourceCulture);
            }
        }
    }
}
