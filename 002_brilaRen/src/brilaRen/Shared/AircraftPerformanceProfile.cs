/*
 * Base Vref speeds scaled by the square root of weight over ReferenceWeightKg.
 */
namespace brilaRen.Shared
{
	public class AircraftPerformanceProfile
	{
		public double ReferenceWeightKg { get; set; } = 64000.0;
		public double BaseVrefFlapsFull { get; set; } = 135.0;
		public double BaseVrefFlapsPartial { get; set; } = 145.0;
	}
}
