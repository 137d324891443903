/*
 * Lists the read-only strings each setup-window language supplies, from the window title and
 * button labels to the messages shown after install and uninstall.
 * PhotoInsightBootstrapperApplication picks one implementation and sets it as the window's
 * DataContext.
 */
using System;

namespace BootstrapperCore.Languages
{
    /// <summary>
    /// The setup window's texts in one language.
    /// </summary>
    public interface ILocalization
    {
        /// <summary>
        /// The bootstrapper chooses a localization by the UI culture, not by this property.
        /// </summary>
        String Language { get; }
        String Title { get; }
        String InstallDestinationLabel { get; }
        String InstallButtonLabel { get; }
        String BrowseButtonLabel { get; }
        String CreateDesktopShortcutLabel { get; }
        String UninstallButtonLabel { get; }
        String UninstallConfirmationMessage { get; }
        String CloseButtonLabel { get; }
        String MoreRecentVersionMessage { get; }
        String LaunchPhotoInsightLabel { get; }
        String InstallationCompleted { get; }
        String InstallationFailed { get; }
        String UninstallationCompleted { get; }
        String UninstallationFailed { get; }
    }
}
