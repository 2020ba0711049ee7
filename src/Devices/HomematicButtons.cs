/*
 * Turns a hub device's KEY and KEY_BLIND channels into one button panel with two entries per key:
 * the even entry for a short press and the odd entry for a long press. pressed maps an incoming
 * press value to an entry index and raises onPressed. setPress sends a press to the hub and
 * records it, so that the hub's echo of that press within five seconds is not reported as a new
 * one. take swaps in a fresh state while keeping the key order, which keeps every entry index
 * stable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public class HomematicButtons : BaseClass.SOLNOTECListButtonsDevice, IHomematicDevice
    {
        /// <summary>
        /// Raised with this panel and the entry index, which is the key's position times two, plus
        /// one for a long press.
        /// </summary>
        public Action<HomematicButtons, int> onPressed;

        private SOLNOTECHomematic homematicOwner;
        public SOLNOTECHomematic Owner => homematicOwner;

        private void assign(SOLNOTECHomematic owner)
        {
            homematicOwner = owner;
        }

        private HomematicState homematicState;
        public HomematicState State => homematicState;

        private void assign(HomematicState state)
        {
            homematicState = state;
        }

        public BaseClass.SOLNOTECBaseDevice Device => this;
        public string DeviceId => ID;

        /// <summary>
        /// The position of a key in this list, not its channel Index, decides its pair of entry
        /// indices.
        /// </summary>
        private List<HomematicChannel> keyChannels;
        public List<HomematicChannel> Keys => keyChannels;

        private void assign(List<HomematicChannel> keys)
        {
            keyChannels = keys;
        }

        // when each key last sent a long press - repeats within a second are dropped
        private readonly Dictionary<int, DateTime> lastLongPress = new Dictionary<int, DateTime>();
        // the index last sent by setPress, and when
        private DateTime ownPressTime = DateTime.MinValue;
        /// <summary>
        /// A value of -1 means no sent press is waiting for its echo.
        /// </summary>
        private int ownPressIndex = -1;

        public HomematicButtons(SOLNOTECHomematic owner, HomematicState state, List<HomematicChannel> keys)
        {
            assign(owner); assign(state); assign(keys);
            usePress = true;
            HomematicDevice.establish(this, owner, state, null,
                string.IsNullOrEmpty(state.Name) ? state.Type + " " + state.Address : state.Name);
            // establish set the ID to the device address because no channel was passed, and the
            // suffix is added to that address here.
            ID = state.Address + "#buttons";
            update();
            isInitialized = true;
        }

        public override string ToString()
        {
            return string.Format("HomematicButtons() ID = {0} Name = {1} Keys = {2} Available = {3}",
                ID, Name, Keys.Count, isAvailable);
        }

        public void take(HomematicState state)
        {
            assign(state);
            // Each key is replaced by the new state's channel with the same Index, or kept as it
            // was if the state lacks that channel, so positions and indices do not move.
            assign(Keys.Select(c => state.channel(c.Index) ?? c).ToList());
        }

        // two entries per key - its press and its LED
        public List<string> Names()
        {
            onConsole?.Invoke(string.Format("HomematicButtons.Names() ID = {0} Keys = {1}", ID, Keys.Count));
            List<string> names = new List<string>();
            for (int i = 0; i < Keys.Count; i++)
            {
                HomematicChannel c = Keys[i];
                string name = (c.Name ?? string.Empty).Trim();
                // no name, a default channel name or the device's own name gets a numbered one
                if (name == string.Empty || name.EndsWith(string.Format(":{0}", c.Index)) || name == State.Name) name = string.Format("Button {0}", i + 1);

                names.Add(name);
                names.Add(name + " LED");
            }
            return names;
        }

        // buttons report only as they are pressed
        public void update()
        {
            onConsole?.Invoke("HomematicButtons.update() ID = " + ID);
            HomematicDevice.available(this);
        }

        public void pressed(HomematicChannel key, string press)
        {
            onConsole?.Invoke("HomematicButtons.pressed() ID = " + ID + " " + key.Address + " " + press);
            // Keys are matched by address, and a press from a channel outside this panel is
            // ignored.
            int position = Keys.FindIndex(c => c.Address == key.Address);
            if (position < 0) return;
            DateTime t = DateTime.UtcNow;

            if (press == "PRESS_LONG_RELEASE")
            {
                // Clearing the record lets the next long press on this key fire at once.
                lastLongPress.Remove(position);
                return;
            }

            // a long press counts once - repeats within a second are dropped
            if (press == "PRESS_LONG" || press == "PRESS_CONT")
            {
                // Every repeat updates the time stamp, so a key that keeps repeating less than a
                // second apart fires only once. Example: PRESS_LONG at 0.0 s fires, PRESS_CONT at 0.6 s
                // is dropped, and PRESS_CONT at 1.8 s fires again.
                bool repeated = lastLongPress.TryGetValue(position, out DateTime last) && (t - last).TotalSeconds < 1;
                lastLongPress[position] = t;
                if (repeated) return;
                press = "ON";
            }
            // Any other press value, after PRESS_LONG_RELEASE has been handled, is dropped.
            if (press != "PRESS_SHORT" && press != "ON") return;
            // Example: a long press on the key at position 2 gives entry 5.
            int entry = position * 2 + (press == "ON" ? 1 : 0);

            // the echo of our own setPress is no press
            if (entry == ownPressIndex && (DateTime.UtcNow - ownPressTime).TotalSeconds < 5) { ownPressIndex = -1; return; }
            // Only the first matching echo is swallowed because the match resets ownPressIndex, so
            // a real press on the same entry after that is reported.
            onPressed?.Invoke(this, entry);
        }

        public override void setPress(int index, string[] values)
        {
            onConsole?.Invoke(string.Format("HomematicButtons.setPress() ID = {0} Index = {1}", ID, index));
            // Valid entries run from 0 to twice the key count minus one, and anything else is
            // ignored.
            if (index < 0 || index >= Keys.Count * 2) return;

            // mark our own actuation so its echo is ignored
            ownPressIndex = index;
            ownPressTime = DateTime.UtcNow;
            // Example: index 3 sends "PRESS_LONG" to the key at position 1, and index 2 sends
            // "PRESS_SHORT" to that same key.
            Owner.setValue(this, Keys[index / 2].Address, index % 2 == 0 ? "PRESS_SHORT" : "PRESS_LONG", true);
        }
    }
}
