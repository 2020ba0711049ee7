/*
 * The controller-side list of a button list device: the item names and the last press; the
 * interlock list also keeps one current item and a mode.
 */
using System.Collections.Generic;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The owner, cover type and size passed to the constructor are not kept; only the item name,
    /// number, items and last press are stored.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        public List<string[]> Items { get; private set; } = new List<string[]>();
        public string Item { get; }
        public int Number { get; }
        /// <summary>
        /// -1 until the first press.
        /// </summary>
        public int Pressed { get; private set; } = -1;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int size, string item, int number)
        {
            Item = item;
            Number = number;
        }

        /// <summary>
        /// The caller's list itself is kept, not a copy; null becomes an empty list.
        /// </summary>
        public void setItems(List<string[]> items) { Items = items ?? new List<string[]>(); }
        public virtual void press(int index) { Pressed = index; }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public string Current { get; private set; }
        public string Mode { get; private set; } = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int size, string item, int number) : base(owner, coverType, size, item, number) { }

        public override void press(int index)
        {
            base.press(index);
            // Current is the name of the pressed item, or null when the index is out of range,
            // while Pressed still records that index.
            Current = index >= 0 && index < Items.Count ? Items[index][0] : null;
        }

        public void setMode(string mode) { Mode = mode ?? string.Empty; }
    }
}
