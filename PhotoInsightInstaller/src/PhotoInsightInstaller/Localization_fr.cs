/*
 * Declares the French set of installer UI strings, mirroring the English class property for
 * property so either can serve as the same ILocalization. Every getter returns a constant verbatim
 * literal with accented characters, so the source file must keep an encoding that preserves them.
 */
using System;
using BootstrapperCore;
using BootstrapperCore.Languages;

namespace PhotoInsightInstaller
{
    /// <summary>
    /// Keeps the same base class and interface as the English variant; a property added to
    /// ILocalization has to be added here too or the class stops compiling.
    /// </summary>
    internal class Localization_fr : ViewModelBase, ILocalization
    {
        /// <summary>
        /// Shows the language under its own name.
        /// </summary>
        public String Language { get { return @"Français"; } }

        public String Title { get { return @"Installer PhotoInsight"; } }

        public String InstallDestinationLabel { get { return @"Dossier d'installation"; } }

        public String InstallButtonLabel { get { return @"Installer"; } }

        public String BrowseButtonLabel { get { return @"Parcourir ..."; } }

        public String CreateDesktopShortcutLabel { get { return @"Créer un raccourci sur le bureau"; } }

        public String UninstallButtonLabel { get { return @"Désinstaller"; } }

        public String UninstallConfirmationMessage { get { return @"Etes-vous sûr de vouloir désinstaller PhotoInsight ?"; } }

        public String CloseButtonLabel { get { return @"Fermer"; } }

        public String MoreRecentVersionMessage { get { return @"Vous avez déjà installé une version plus récente"; } }

        public String LaunchPhotoInsightLabel { get { return @"Démarrer PhotoInsight"; } }

        public String InstallationCompleted { get { return @"Installation terminée"; } }

        public String InstallationFailed { get { return @"L'installation a échoué"; } }

        public String UninstallationCompleted { get { return @"Désinstallation terminée"; } }

        public String UninstallationFailed { get { return @"La désinstallation a échoué"; } }
    }
}
