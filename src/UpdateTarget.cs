namespace Virtonex
{
	/// <summary>
	/// What the updater is installing now
	/// </summary>
	public enum UpdateTarget
	{
		None,
		Launcher,
		Client
	} //UpdateTarget
}
