/*
 * Defines two data holders. SwitchingProfileInformation records a profile-switching status and its
 * timestamp, and AppSettings.LastProfileSwitch keeps one of them. ControllerDefinedClientSettings
 * carries show/hide, toggle and attention-level values for client features. All these values are
 * init-only except NewUserOnboarding, which can still be set after the object is built. Its
 * ToString lists every property by name for logging.
 */
using System;
using Shared.Extensions;

namespace Shared.Client.App
{
    public class SwitchingProfileInformation
    {
        public ProfileSwitching SwitchingStatus { get; set; }

        public DateTimeOffset Timestamp { get; set; }
    }
    
    public class ControllerDefinedClientSettings
    {
        public ShowOrHide ListEntitlements { get; init; }
        public AttentionLevelSetting AttentionLevel { get; init; }
        public Toggle AutoStart { get; init; }
        public ShowOrHide ShowAddAndRemoveProfiles { get; init; }
        public Toggle SamlAutoSignIn { get; init; }
        public Toggle KeepMeSignedIn { get; init; }
        public ShowOrHide Quit { get; init; }
        public ShowOrHide SignOut { get; init; }
        public ShowOrHide SuspendAndResume { get; init; }

        public ShowOrHide NewUserOnboarding { get; set; }

        public override string ToString()
        {
            return $"{nameof(ListEntitlements)}: {ListEntitlements}, " +
                   $"{nameof(AttentionLevel)}: {AttentionLevel}, " +
                   $"{nameof(AutoStart)}: {AutoStart}, " +
                   $"{nameof(ShowAddAndRemoveProfiles)}: {ShowAddAndRemoveProfiles}, " +
                   $"{nameof(SamlAutoSignIn)}: {SamlAutoSignIn}, " +
                   $"{nameof(KeepMeSignedIn)}: {KeepMeSignedIn}, " +
                   $"{nameof(Quit)}: {Quit}, " +
                   $"{nameof(SignOut)}: {SignOut}, " +
                   $"{nameof(SuspendAndResume)}: {SuspendAndResume}, " +
                   $"{nameof(NewUserOnboarding)}: {NewUserOnboarding}";
        }
    }
}
