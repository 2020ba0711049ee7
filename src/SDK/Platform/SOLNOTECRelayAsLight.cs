/*
 * Presents a relay device as a non-dimmable light: the constructor copies the relay's identity and
 * polling settings, sync copies its name, on state and availability into the light, and light
 * commands and polls are forwarded to the relay. The light's state changes only when sync runs;
 * the constructor calls it once.
 */
namespace SOLNOTEC.SDK.Platform
{
    public class SOLNOTECRelayAsLight : SOLNOTEC.BaseClass.SOLNOTECLightDevice
    {
        public SOLNOTEC.BaseClass.SOLNOTECRelayDevice Relay {get {return _relay;}}
        /// <summary>
        /// The wrapped relay, set only by the constructor and returned by Relay.
        /// </summary>
        private SOLNOTEC.BaseClass.SOLNOTECRelayDevice _relay;
        private void set_relay(SOLNOTEC.BaseClass.SOLNOTECRelayDevice value) {_relay = value;}

        public SOLNOTECRelayAsLight(BaseClass.SOLNOTECRelayDevice relay)
        {
            set_relay(relay);

            ID = relay.ID; 
            Name = relay.Name; 
            Manufacturer = relay.Manufacturer; 
            Model = relay.Model; 
            SerialNumber = relay.SerialNumber;
            Address = relay.Address;

            hasPolling = relay.hasPolling;
            pollingSeconds = relay.pollingSeconds;
            pollingMin = relay.pollingMin;
            pollingMax = relay.pollingMax;

            // Relays have no level, so the light is marked non-dimmable and ready as soon as it is
            // built.
            isDimmable = false;
            isInitialized = true;

            onConsole = relay.onConsole;
            sync();
        }

        public void sync()
        {
            onConsole?.Invoke($@"{nameof(SOLNOTECRelayAsLight)}::{nameof(sync)} {Relay.Name} {Relay.isOn}");
            Name = Relay.Name;
            isOn = Relay.isOn;
            isAvailable = Relay.isAvailable;
            // The level mirrors the relay as 1 when on and 0 when off.
            I = Relay.isOn ? 1 : 0;
        }

        public override void setOn()
        {
            onConsole?.Invoke($@"{nameof(SOLNOTECRelayAsLight)}::{nameof(setOn)} {Name}");
            Relay.setOn();
        }

        public override void setOff()
        {
            onConsole?.Invoke($@"{nameof(SOLNOTECRelayAsLight)}::{nameof(setOff)} {Name}");
            Relay.setOff();
        }

        /// <summary>
        /// Any level above zero switches the relay on; zero or below switches it off.
        /// </summary>
        public override void setI()
        {
            onConsole?.Invoke($@"{nameof(SOLNOTECRelayAsLight)}::{nameof(setI)} {Name} {I}");
            if (I > 0)
            {
                Relay.setOn();
            }
            else
            {
                Relay.setOff();
            }
        }

        /// <summary>
        /// Polling the light polls the relay itself; its new state reaches the light only through
        /// sync.
        /// </summary>
        public override void pollingUpdate()
        {
            onConsole?.Invoke($@"{nameof(SOLNOTECRelayAsLight)}::{nameof(pollingUpdate)} {Name}");
            Relay.pollingUpdate();
        }
    }
}
