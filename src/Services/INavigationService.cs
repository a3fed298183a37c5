/*
 * Window navigation: show, hide, toggle or resize the mini player, player and reader panel; open
 * settings, quick text and voice library; export audio; exit.
 */
namespace DorreTix.Services
{
    public interface INavigationService
    {
        void ShowMiniPlayer();
        void HideMiniPlayer();
        void ToggleMiniPlayer();
        void ShowPlayer();
        void HidePlayer();
        void ExpandPlayer();
        void CollapsePlayer();
        void ShowSettings();
        void ShowQuickText();
        void ShowVoiceLibrary();
        void ExportReadingAudio();
        void ToggleReaderPanel();
        void ShowReaderPanel(bool activate = true);
        void HideReaderPanel();
        void ExitApplication();
    }
}
