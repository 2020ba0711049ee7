/*
 * What the platform and the host see of a paired wrapper: its device, its state for the controller
 * and the commands it takes.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    public interface IPlatformExtension : IDisposable
    {
        string ID { get; }
        string Name { get; }
        DeviceUxCategory UxCategory { get; }
        SOLNOTECBaseDevice Device { get; }
        IDictionary<string, object> State { get; }

        void Link();
        void Update();
        void onInitialize();
        void onUpdate();
        void updateDevice(SOLNOTECBaseDevice device);
        bool Command(string command, string value);
    }
}

namespace SOLNOTEC.SDK.Device
{
    using SOLNOTEC.SDK.Definitions;

    /// <summary>What a paired device object needs from the wrapper that owns it.</summary>
    public interface ICPLLCOwner
    {
        Settings Settings { get; }
        void attach(CPLLCSDKDevice paired);
        void changed();
    }
}
