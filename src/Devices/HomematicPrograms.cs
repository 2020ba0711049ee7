/*
 * Exposes the owner's stored programs as one list-button device, where pressing entry n runs the
 * n-th program. No list is kept here: each read copies the owner's collection while holding a lock
 * on it, so names, count and press lookups each work from a snapshot. Availability follows the
 * owner's online flag.
 */
using SOLNOTEC.BaseClass;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
	public class HomematicPrograms :

		SOLNOTECListButtonsDevice,
		IHomematicDevice
	{
		private SOLNOTECHomematic owner;
		/// <summary>
		/// This state is an empty placeholder that take never replaces, because the device has no
		/// channel and Channel returns null.
		/// </summary>
		private HomematicState state = new HomematicState();

		public HomematicPrograms(SOLNOTECHomematic owner)
		{
			this.Owner = owner;
			usePress = true;
			ID = SOLNOTECHomematic.cProgramsId;
			Name = "Programs";
			Address = owner.Address;
			Manufacturer = "Alex Sample (SOLNOTEC)";
			Model = "Homematic Programs";
			hasPolling = false;
			update();
			isInitialized = true;
		}

		public string DeviceId { get { return ID; } }

		public SOLNOTECHomematic Owner { get { return owner; } private set { owner = value; } }

		public HomematicState State { get { return state; } private set { state = value; } }

		public HomematicChannel Channel { get { return null; } }

		public SOLNOTECBaseDevice Device { get { return this; } }

		public int Count { get { return Programs().Count; } }

		public override string ToString()
		{
			return string.Format(
				"programs.{0}[{1}](v:{2})",
				ID, Count, isAvailable);
		}

		public void take(HomematicState state)
		{
		}

		public List<HomematicProgram> Programs()
		{
			// The copy is made under the owner's lock, so callers can index it without holding
			// that lock.
			lock (Owner.Programs)
				return Owner.Programs.ToList();
		}

		public List<string> Names()
		{
			onConsole?.Invoke("HomematicPrograms.Names:" + ID);
			return Programs().Select(p => p.Name).ToList();
		}

		public void update()
		{
			onConsole?.Invoke("HomematicPrograms.update:" + ID);
			isAvailable = Owner.isOnline;
		}

		public override void setPress(int index, string[] values)
		{
			onConsole?.Invoke("HomematicPrograms.setPress:" + ID + ":" + index);
			List<HomematicProgram> programs = Programs();
			// The index is checked against the same snapshot it indexes into, so a press outside
			// the list does nothing.
			if (index >= 0 && index < programs.Count)
				Owner.runProgram(programs[index].Id);
		}
	}
}
