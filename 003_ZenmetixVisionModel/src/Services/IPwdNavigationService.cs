/*
 * Password-guarded navigation: verifies passwords and navigates to a message target, after unlock,
 * or to the profile configuration.
 */
using Zenmetix.Vision.Model.Messaging.Messages;

namespace Zenmetix.Vision.Model.Services;

public interface IPwdNavigationService
{
    bool CanNavigate { get; set; }

    void Navigate(NavigateToMessage navigateToMessage);

    void NavigateAfterUnlock();

    bool VerifyPassword(string password);

    void NavigateToCurrentProfileConfiguration();
}
