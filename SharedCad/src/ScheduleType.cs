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
		Utility = 4,

		// Other names the plug-in uses for the same five kinds. They come after the names above, so
		// a value is still written and shown under its first name.
		ELECTRICAL_SCHEDULE = Electrical,
		PLUMBING_SCHEDULE = Plumbing,
		CONDITIONS_SCHEDULE = Conditions,
		EQUIPMENT_SCHEDULE = Equipment,
		UTILITY_SCHEDULE = Utility,
		PlumbingMechanical = Plumbing,
		ConditionsOfSupply = Conditions,
		Conduit = Conditions
	}
}
