/*
 * Presents one hub cover channel as a shade. Readings come from Channel, while every command goes
 * to Receiver, which is the channel create chose to take commands and may be Channel itself.
 * update turns LEVEL, the tilt value and DIRECTION or ACTIVITY_STATE into position, tilt, move
 * state and isOn. Each command value is clamped to the range 0 to 1 before it is sent.
 */
using System;

namespace SOLNOTEC.Devices
{
    public class HomematicCover : BaseClass.SOLNOTECCoverDevice, IHomematicDevice
    {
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

        private HomematicChannel homematicChannel;
        public HomematicChannel Channel => homematicChannel;

        private void assign(HomematicChannel channel)
        {
            homematicChannel = channel;
        }

        private HomematicChannel receiverChannel;
        public HomematicChannel Receiver => receiverChannel;

        private void assignReceiver(HomematicChannel receiver)
        {
            receiverChannel = receiver;
        }

        public BaseClass.SOLNOTECBaseDevice Device => this;
        public string DeviceId => ID;

        // the value the tilt is read from
        private string tiltKey()
        {
            // A BLIND keeps its slat level in LEVEL_2, and every other type is read from ANGLE.
            return Channel.Type == "BLIND" ? "LEVEL_2" : "ANGLE";
        }

        public HomematicCover(SOLNOTECHomematic owner, HomematicState state, HomematicChannel channel,
            HomematicChannel receiver, bool several)
        {
            assign(owner); assign(state); assign(channel); assignReceiver(receiver);
            // several is true when the device has more than one cover channel, and it is passed on
            // to nameOf.
            HomematicDevice.establish(this, owner, state, channel, state.nameOf(channel, several));
            Category = BaseClass.SOLNOTECCoverCat.shade;
            hasStop = true;
            hasPosition = true;
            // Only BLIND and KEYMATIC channels support tilt, so a WINMATIC cover has none.
            hasTilt = channel.Type == "BLIND" || channel.Type == "KEYMATIC";
            hasTransition = false;
            update();
            isInitialized = true;
        }

        public override string ToString()
        {
            return string.Format("HomematicCover() ID = {0} Name = {1} State = {2} Position = {3} Tilt = {4} Available = {5}",
                ID, Name, state, position, tilt, isAvailable);
        }

        public void take(HomematicState state)
        {
            assign(state);
            // Each channel is looked up again by Index, and the old one is kept if the new state
            // lacks it.
            assign(state.channel(Channel.Index) ?? Channel);
            assignReceiver(state.channel(Receiver.Index) ?? Receiver);
        }

        public void update()
        {
            onConsole?.Invoke("HomematicCover.update() ID = " + ID);
            HomematicDevice.available(this);
            double? p = Channel.getDouble("LEVEL");
            // If LEVEL is missing, the previous position stays. Otherwise it is clamped, so 1.3
            // gives 1 and -0.2 gives 0.
            if (p.HasValue) position = HomematicDevice.unit(p);
            double? t = Channel.getDouble(tiltKey());
            if (hasTilt && t.HasValue) tilt = HomematicDevice.unit(t);

            // the direction the device reports, else closed or opened by its position
            int direction = (int)(Channel.getDouble("DIRECTION") ?? Channel.getDouble("ACTIVITY_STATE") ?? 0);
            // A direction of 1 means opening and 2 means closing. If both values are missing, the
            // direction becomes 0 and the state follows the position: for example, LEVEL 0.4 gives opened,
            // and 0 gives closed.
            if (direction == 1) state = SOLNOTEC.BaseClass.SOLNOTECMoveState.opening;
            else if (direction == 2) state = SOLNOTEC.BaseClass.SOLNOTECMoveState.closing;
            else if (position <= 0) state = SOLNOTEC.BaseClass.SOLNOTECMoveState.closed;
            else state = SOLNOTEC.BaseClass.SOLNOTECMoveState.opened;
            // isOn is true only while the cover is closed or closing.
            isOn = state == SOLNOTEC.BaseClass.SOLNOTECMoveState.closed || state == SOLNOTEC.BaseClass.SOLNOTECMoveState.closing;
        }

        public override void setOpen()
        {
            onConsole?.Invoke("HomematicCover.setOpen() " + ID);
            // Open and close are full-range LEVEL writes to the receiver, with 1 for open and 0
            // for close.
            Owner.setValue(this, Receiver.Address, "LEVEL", 1d);
        }

        public override void setClose()
        {
            onConsole?.Invoke("HomematicCover.setClose() " + ID);
            Owner.setValue(this, Receiver.Address, "LEVEL", 0d);
        }

        public override void setStop()
        {
            onConsole?.Invoke("HomematicCover.setStop() " + ID);
            Owner.setValue(this, Receiver.Address, "STOP", true);
        }

        public override void setPosition(double value)
        {
            onConsole?.Invoke($"HomematicCover.setPosition() ID = {ID} Value = {value}");
            // Example: 1.5 is sent as 1.
            Owner.setValue(this, Receiver.Address, "LEVEL", HomematicDevice.unit(value));
        }

        public override void setTiltPosition(double value)
        {
            onConsole?.Invoke($"HomematicCover.setTiltPosition() ID = {ID} Value = {value}");
            if (!hasTilt) return;
            // a blind takes its slat level alone - other covers get angle and level together
            if (Channel.Type == "BLIND")
            {
                Owner.setValue(this, Receiver.Address, "LEVEL_2", HomematicDevice.unit(value));
                return;
            }
            // The current position goes with the angle so the level is written back as it stands.
            // Example: with position 0.6, a tilt of 2 sends ANGLE 1 and LEVEL 0.6.
            Owner.putParamset(this, Receiver.Address, new System.Collections.Generic.Dictionary<string, object>
            {
                { "ANGLE", HomematicDevice.unit(value) },
                { "LEVEL", position }
            });
        }

        public override void setTiltOpen()
        {
            onConsole?.Invoke("HomematicCover.setTiltOpen() " + ID);
            // Tilt open and tilt close are the two ends of setTiltPosition, 1 and 0.
            setTiltPosition(1);
        }

        public override void setTiltClose()
        {
            onConsole?.Invoke("HomematicCover.setTiltClose() " + ID);
            setTiltPosition(0);
        }
    }
}
