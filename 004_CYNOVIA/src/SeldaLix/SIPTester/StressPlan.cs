/*
 * Groups a plan's externally measured parameter types, its measurements and its planned stress
 * parameters into observable collections, which notify listeners when items are added or removed.
 */
using System;
using System.Collections.ObjectModel;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.SIPTester
{
    public class StressPlan:BaseNotify
    {
        public ObservableCollection<ExternallyMeasuredParameterType> ExternallyMeasuredParameters { get; set; }
        public ObservableCollection<MeasurementViewModel> Measurements { get; set; }
        private ObservableCollection<StressParameters> PlannedStressParameters { get; set; }
        public void Begin()
        {
        }
    }

    /// <summary>
    /// Plain data that pairs a parameter name with a flag saying whether its value depends on the
    /// applied stress.
    /// </summary>
    public class ExternallyMeasuredParameterType
    {
        public String Name { get; set; }
        public Boolean IsDependentOnStress { get; set; }
    }
}
