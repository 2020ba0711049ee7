/*
 * Holds the id and display name of one stored program. Both start as empty strings, and ToString
 * shows them as Id[Name].
 */
namespace SOLNOTEC.Devices
{
	public class HomematicProgram
	{
		private string id = string.Empty;
		private string name = string.Empty;

		public HomematicProgram() { }

		public string Id { get { return id; } set { id = value; } }
		public string Name { get { return name; } set { name = value; } }

		public override string ToString() { return Id + "[" + Name + "]"; }
	}
}
