#pragma warning disable 1591

namespace ObleTo.App.Resources {
    /// <summary>
    ///   Strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public static class Strings {
        
        private static readonly global::System.Resources.ResourceManager Rm = new global::System.Resources.ResourceManager("ObleTo.App.Resources.Strings", typeof(Strings).Assembly);
        
        /// <summary>Optional CultureInfo override. When null, the runtime's current UI culture governs.</summary>
        public static global::System.Globalization.CultureInfo? Culture { get; set; }
        
        // Resolves a key against the explicit culture when set; returns the key itself when no resource is found.
        private static string Get(string key)
            => Rm.GetString(key, Culture) ?? key;
        
        public static string Welcome {
            get => Get("Welcome");
        }

        public static string WelcomeBody {
            get => Get("WelcomeBody");
        }

        public static string ActivationCodeLabel {
            get => Get("ActivationCodeLabel");
        }
        
        public static string ActivationCodeExample {
            get => Get("ActivationCodeExample");
        }

        public static string Continue_ {
            get => Get("Continue");
        }

        public static string MoveToThisDevice {
            get => Get("MoveToThisDevice");
        }

        public static string Connected {
            get => Get("Connected");
        }

        public static string Connecting {
            get => Get("Connecting");
        }

        public static string ConnectError {
            get => Get("ConnectError");
        }

        public static string NotConnected {
            get => Get("NotConnected");
        }

        public static string Connect {
            get => Get("Connect");
        }

        public static string Disconnect {
            get => Get("Disconnect");
        }

        public static string TrayOpen {
            get => Get("TrayOpen");
        }

        public static string TraySettings {
            get => Get("TraySettings");
        }

        public static string TrayAbout {
            get => Get("TrayAbout");
        }

        public static string TrayQuit {
            get => Get("TrayQuit");
        }

        public static string ErrInvalidCode {
            get => Get("ErrInvalidCode");
        }

        public static string ErrCodeExpired {
            get => Get("ErrCodeExpired");
        }

        public static string ErrNoConnection {
            get => Get("ErrNoConnection");
        }
        public static string SignedIn => Get("SignedIn");
        public static string SignOut => Get("SignOut");
        public static string NeedHelp => Get("NeedHelp");
    }
}

#pragma warning restore 1591
