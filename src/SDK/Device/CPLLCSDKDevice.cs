/*
 * The base of the paired device objects: it holds the device model (cd), its owner (cs) and the
 * owner's settings (co), keeps the controller-facing state that update copies from the model, and
 * carries out the controller's commands by calling the model's set* members.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Device
{
    public abstract class CPLLCSDKDevice : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        protected internal SOLNOTECBaseDevice cd;
        protected readonly ICPLLCOwner cs;
        protected readonly Settings co;

        public Dictionary<string, object> State { get; } = new Dictionary<string, object>();

        protected CPLLCSDKDevice(ICPLLCOwner owner, SOLNOTECBaseDevice device)
        {
            cs = owner;
            co = owner.Settings;
            cd = device;
            owner.attach(this);
        }

        public virtual void Link()
        {
            onConsole?.Invoke($"{GetType().Name}::Link({cd.Name})");
            update();
        }

        /// <summary>Copies the model's state into State.</summary>
        public void update()
        {
            lock (State)
            {
                State["available"] = cd.isAvailable;
                read();
            }
        }

        protected abstract void read();

        public void updateUI() { update(); cs.changed(); }
        public void updateUIInitialize() { updateUI(); }

        /// <summary>Carries out one controller command; false when this kind does not take it.</summary>
        public virtual bool command(string name, string value) { return false; }

        protected static double number(string value)
        {
            return double.Parse(value ?? string.Empty, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>The controller's percent (or degrees, with full 360) as the model's 0 to 1, and back.</summary>
        protected static double fraction(string value, double full = 100) { return number(value) / full; }
        protected static double shown(double value, double full = 100) { return Math.Round(value * full); }

        public virtual void Dispose() { }
    }
}
