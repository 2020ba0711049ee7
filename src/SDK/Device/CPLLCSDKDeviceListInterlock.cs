/*
 * Makes the device's button list an interlock list, then reads its current entry and changes its
 * mode by casting the base's _list field to that type.
 */
namespace SOLNOTEC.SDK.Device
{
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.SDK.Extension;

    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) { }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceButtonListInterlock::ctor - Device: {0}, Instance: {1}, Number: {2}", cd.Name, item, number));

            // Builds the interlock list from the caller's item name and button count, which
            // default to 10 in the constructor.
            return new CPLLCSDKExtensionUIListInterlock(cs, co.coverType, 100, item, number);
        }

        public string Current
        {
            // Returns an empty string when _list is null, is not an interlock list, or reports a
            // null Current.
            get => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
        }
        public void setMode(string mode)
        {
            onConsole?.Invoke("CPLLCSDKDeviceButtonListInterlock::setMode - Device: " + cd.Name + ", Mode: " + mode);

            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
