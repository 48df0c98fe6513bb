namespace Shared.Cad
{
	/// <summary>
	/// Numbers are given explicitly so stored or sent values keep their meaning if members are
	/// reordered.
	/// </summary>
	public enum ScheduleType
	{
		Electrical = 0,
		Plumbing = 1,
		Conditions = 2,
		Equipment = 3,
		Utility = 4
	}
}
