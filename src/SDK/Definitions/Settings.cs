/*
 * The settings of one paired wrapper: how the controller shows it and which prompts its pages
 * offer. Values only.
 */
namespace SOLNOTEC.SDK.Definitions
{
    public class Settings
    {
        public bool isTesting;
        public string ui = string.Empty;
        public bool isDevice;
        public string coverType = string.Empty;
        public string textClose = string.Empty;
        public bool promptScreen, promptClick, promptFields, promptPin, promptAuto, promptFeedback, promptTileOnly, promptPolling, promptIcons;
        public bool defClick, defFeedback, defHome, defRoom, defTileOnly;
        public string defAuto = string.Empty;
        public bool hasActions, hasEvents, hasClick, hasTileOnly, hasPin;
        public bool useSaveState = true;
        public string uiTitle = string.Empty;
    }
}
