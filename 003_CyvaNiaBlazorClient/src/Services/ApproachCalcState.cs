/*
 * Keeps settable values for a tracked target, its runways and a distance display, with one
 * OnChange event that fires only when a caller invokes NotifyStateChanged.
 */
using System;

/* Holds the shared values that link a runway's "Calcs" button to the shared CalcApproach section. */
namespace CyvaNiaBlazorClient.Services
{
    public class ApproachCalcState
    {
        public bool IsTrackingTarget { get; set; }
        public string TargetIdent { get; set; } = string.Empty;
        public double TargetLat { get; set; }
        public double TargetLon { get; set; }
        public double TargetAlt { get; set; }
        public string RunwayDest { get; set; } = string.Empty;
        public string AddressCoord { get; set; } = string.Empty;

        /* CTL target tracking */
        public bool CtlActive { get; set; }
        public string CtlTargetIcao { get; set; } = string.Empty;
        public string CtlInitialRunway { get; set; } = string.Empty;
        public string CtlFinalRunway { get; set; } = string.Empty;
        public string CtlDistDisplay { get; set; } = string.Empty;

        public bool ApproachCalcsActive { get; set; }
        public event Action OnChange;

        /// <summary>
        /// The setters raise nothing themselves, so a caller must call this after changing values;
        /// with no subscriber it does nothing.
        /// </summary>
        public void NotifyStateChanged() => OnChange?.Invoke();
    }
}
