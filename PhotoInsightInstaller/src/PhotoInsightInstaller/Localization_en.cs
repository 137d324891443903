/*
 * Declares the English set of installer UI strings as read-only properties of an ILocalization
 * implementation. Each getter returns a fixed literal, so the text never changes at run time and
 * raises no change notifications.
 */
using BootstrapperCore.Languages;
using BootstrapperCore;
using System;

namespace PhotoInsightInstaller
{
    /// <summary>
    /// Derives from ViewModelBase as well as implementing ILocalization, so an instance can stand
    /// in wherever a bindable localization object is expected.
    /// </summary>
    internal class Localization_en : ViewModelBase, ILocalization
    {
        /// <summary>
        /// Returns the language's own display name, unlike the other properties, which are label
        /// and message texts.
        /// </summary>
        public String Language { get { return "English"; } }

        public String Title { get { return @"PhotoInsight Installer"; } }

        public String InstallDestinationLabel { get { return @"Installation destination"; } }

        public String InstallButtonLabel { get { return @"Install"; } }

        public String BrowseButtonLabel { get { return @"Browse ..."; } }

        public String CreateDesktopShortcutLabel { get { return @"Create desktop icon"; } }

        public String UninstallButtonLabel { get { return @"Uninstall"; } }

        public String UninstallConfirmationMessage { get { return @"Are you sure you want to uninstall PhotoInsight?"; } }

        public String CloseButtonLabel { get { return @"Close"; } }

        /// <summary>
        /// Text for a machine that already has a newer version installed.
        /// </summary>
        public String MoreRecentVersionMessage { get { return @"You already have installed a more recent version"; } }

        public String LaunchPhotoInsightLabel { get { return @"Launch PhotoInsight"; } }

        public String InstallationCompleted { get { return @"Installation completed"; } }

        public String InstallationFailed { get { return @"Installation failed"; } }

        public String UninstallationCompleted { get { return @"Uninstallation completed"; } }

        public String UninstallationFailed { get { return @"Uninstallation failed"; } }
    }
}
