/*
 * Runs a stepwise load test. It builds a plan of steps whose concurrent-call count rises by a
 * fixed amount per step. Once started, it applies each step to the main view model in turn for
 * that step's planned duration, and records one measurement at the end of each step. The owner
 * must call OnTimer repeatedly during a run; each call adds the time since the previous call to
 * the current step, and when the step's duration is reached it measures, then moves on or, after
 * the last step, stops. Measurements feed four chart series (average, 90th, 95th and 99th
 * percentile) whose X and Y are picked by axis labels read from the main view model. Changes to
 * the main view model, the selection and the measurement list are queued to the GUI thread, while
 * the step timing fields are updated directly in OnTimer.
 */
using Quasalia.Controls.SciChart.Model.DataSeries;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SeldaLix.VoipStatus;

namespace SeldaLix.SIP.MvvmLevel
{
    /// <summary>
    /// Hides this class from COM clients; it is only used from .NET code.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class StepwiseTesting : BaseNotify
    {
        /// <summary>
        /// Receives each applied step, supplies the measured effect and live stress parameters for
        /// Measure, and holds the axis labels used by the chart methods.
        /// </summary>
        readonly MainViewModel _mainViewModel;

        /// <summary>
        /// With these defaults the plan has 20 steps of 2, 4, ... 40 concurrent calls, each lasting
        /// 5 minutes, so TotalDurationM is 100.
        /// </summary>
        int _numberOfStressParameters = 20;
        int _numberOfCallsStep = 2;
        string _stepCallXmlVariableName = "step_var";
        StressParameters _selectedPlannedStressParameters = null;
        /// <summary>
        /// Null means no cap on the call creation rate; see Regenerate for how a value clamps each
        /// step's period.
        /// </summary>
        double? _maxCpsForAllSteps = null;
        double _plannedMeasurementsDurationM = 5;

        /// <summary>
        /// Only Regenerate refills this collection, and the private setter keeps the same instance
        /// for the object's lifetime, so bindings to it stay valid.
        /// </summary>
        public ObservableCollection<StressParameters> PlannedStressParameters { get; private set; }
        /// <summary>
        /// ApplyStressParameters sets this to the step now being run, so a bound list can show
        /// which planned step is active.
        /// </summary>
        public StressParameters SelectedPlannedStressParameters
        {
            get
            {
                return _selectedPlannedStressParameters;
            }
            set
            {
                _selectedPlannedStressParameters = value;
                RaisePropertyChanged(() => SelectedPlannedStressParameters);
            }
        }
        /// <summary>
        /// Setting the step count rebuilds the whole plan at once, which also stops a running test.
        /// </summary>
        public int NumberOfStressParameters
        {
            get
            {
                return _numberOfStressParameters;
            }
            set
            {
                _numberOfStressParameters = value;
                RaisePropertyChanged(() => NumberOfStressParameters);
                Regenerate.Execute(null);
            }
        }
        /// <summary>
        /// The increment of concurrent calls per step: step i gets i times this value.
        /// </summary>
        public int NumberOfCallsStep
        {
            get
            {
                return _numberOfCallsStep;
            }
            set
            {
                _numberOfCallsStep = value;
                RaisePropertyChanged(() => NumberOfCallsStep);
                Regenerate.Execute(null);
            }
        }

        /// <summary>
        /// Exposed as text so an empty or unparsable entry clears the cap, which then shows as an
        /// empty string; any change rebuilds the plan.
        /// </summary>
        public string MaxCpsForAllSteps
        {
            get
            {
                if (_maxCpsForAllSteps == null)
                {
                    return "";
                }
                else
                {
                    return _maxCpsForAllSteps.Value.ToString();
                }
            }
            set
            {
                double aValue;
                if (DoubleEx.TryParse(value, out aValue))
                {
                    _maxCpsForAllSteps = aValue;
                }
                else
                {
                    _maxCpsForAllSteps = null;
                }
                RaisePropertyChanged(() => MaxCpsForAllSteps);
                Regenerate.Execute(null);
            }
        }

        /// <summary>
        /// Each read of this property builds a new command, so calling Execute on it runs the
        /// rebuild directly.
        /// </summary>
        public ICommand Regenerate
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Rebuilding a running plan stops the run first, since the running sequence
                    // was copied from the plan when it started.
                    if (IsStarted)
                    {
                        IsStarted = false;
                    }
                    PlannedStressParameters.Clear();
                    for (int iStep = 1; iStep <= NumberOfStressParameters; iStep++)
                    {
                        // For NumberOfCallsStep 2, step 1 has 2 calls, step 3 has 6 and step 20
                        // has 40.
                        int currentCalls = iStep * NumberOfCallsStep;
                        // The period shrinks as calls grow: 6 calls give 10000 / 6, about 1666.7,
                        // and 40 calls give 250. With a step of zero, the double division gives
                        // infinity rather than throwing.
                        double creationsPeriod = (10 * 1000) / (double)currentCalls;
                        if (_maxCpsForAllSteps != null)
                        {
                            // The cap sets a floor on the period: with MaxCpsForAllSteps 2 the
                            // floor is 500, so step 20's 250 becomes 500; with 5 the floor is 200
                            // and 250 is kept.
                            double minAllowedPeriod = 1000 / _maxCpsForAllSteps.Value;
                            if (creationsPeriod < minAllowedPeriod)
                            {
                                creationsPeriod = minAllowedPeriod;
                            }
                        }

                        // Each step uses a fixed interval between calls and the same duration,
                        // taken from PlannedMeasurementsDurationM in minutes.
                        PlannedStressParameters.Add(new StressParameters(_mainViewModel)
                        {
                            CallIntervalPdfType = "with fixed interval between calls",
                            MaxNumberOfCurrentCalls = currentCalls,
                            OutgoingCallsCreationPeriod = creationsPeriod,
                            PlannedMeasurementsDuration = TimeSpan.FromMinutes(PlannedMeasurementsDurationM)
                        });
                    }
                });
            }
        }

        public MainViewModel MainViewModel
        {
            get
            {
                return _mainViewModel;
            }
        }

        public StepwiseTesting(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            // The collection must exist before the next line, because Regenerate clears and
            // refills it.
            PlannedStressParameters = new ObservableCollection<StressParameters>();
            // Regenerate reads IsStarted, which is still false here, so building the first plan
            // stops nothing and touches no measurement state.
            Regenerate.Execute(null);
            Measurements = new ObservableCollection<MeasurementViewModel>();
            // One series per statistic; each point pairs a measurement's average X value with that
            // statistic of its Y values.
            MeasurementAveragesChartData = new XyDataSeries<float, float> { SeriesName = "average of step" };
            Percentile90ChartData = new XyDataSeries<float, float> { SeriesName = "90 percentile of step" };
            Percentile95ChartData = new XyDataSeries<float, float> { SeriesName = "95 percentile of step" };
            Percentile99ChartData = new XyDataSeries<float, float> { SeriesName = "99 percentile of step" };
        }

        /// <summary>
        /// Only stored and raised here; unlike the other settings, changing it does not rebuild the
        /// plan.
        /// </summary>
        public string StepCallXmlVariableName
        {
            get
            {
                return _stepCallXmlVariableName;
            }
            set
            {
                _stepCallXmlVariableName = value;
                RaisePropertyChanged(() => StepCallXmlVariableName);
            }
        }

        /// <summary>
        /// Start and Stop just set IsStarted; all work of starting and stopping happens in its
        /// setter.
        /// </summary>
        public ICommand Start
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    IsStarted = true;
                });
            }
        }

        public ICommand Stop
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    IsStarted = false;
                });
            }
        }

        /// <summary>
        /// _timer measures the time since the previous OnTimer call; _totalElapsedTimer measures
        /// the whole run and is null when not running, which ElapsedDurationM reports as zero.
        /// </summary>
        bool _isStarted = false;
        Stopwatch _timer;
        Stopwatch _totalElapsedTimer;
        /// <summary>
        /// Time spent on the current step; it decides when the step ends and is reset each time a
        /// step is applied.
        /// </summary>
        TimeSpan _durationWithSameStressParameters;
        TimeSpan _durationSinceLastMeasurement;

        /// <summary>
        /// A copy of the plan taken at start, walked by _executedStressParametersIndex; OnTimer
        /// reads only this copy, so edits to PlannedStressParameters do not change a running
        /// sequence.
        /// </summary>
        List<StressParameters> _executedStressParameters;
        int _executedStressParametersIndex;

        public bool IsStarted
        {
            get
            {
                return _isStarted;
            }
            set
            {
                // Setting the current value again does nothing, so repeated Start or Stop commands
                // send no extra trace and touch no timers.
                if (value == _isStarted)
                {
                    return;
                }

                StaticObjects.SendDemoEvent("trace", "stepwise testing is " + (value ? "started" : "stopped"));

                if (value)
                {
                    // With an empty plan the setter returns before storing the value, so IsStarted
                    // stays false and no change is raised.
                    if (PlannedStressParameters.Count == 0)
                    {
                        return;
                    }

                    _executedStressParameters = new List<StressParameters>(PlannedStressParameters);
                    _executedStressParametersIndex = 0;
                    // The first step is applied before the timers start, so its duration counters
                    // are already zero when timing begins.
                    ApplyStressParameters(_executedStressParameters[0]);

                    _timer = Stopwatch.StartNew();
                    _totalElapsedTimer = Stopwatch.StartNew();
                    // Turns on timer-driven call creation in the main view model without resetting
                    // its elapsed duration counter.
                    _mainViewModel.SetCreateCallsOnTimer(true, doNotResetElapsedDurationCounter: true);
                }
                else
                {
                    _mainViewModel.SetCreateCallsOnTimer(false, doNotResetElapsedDurationCounter: true);
                    // Clearing the total timer makes ElapsedDurationM report zero, so the
                    // remaining time shown falls back to the full plan length.
                    _totalElapsedTimer = null;
                }
                _isStarted = value;
                RaisePropertyChanged(() => IsStarted);
                // TotalDurationM is raised too so bound views refresh the planned total along with
                // the new state.
                RaisePropertyChanged(() => TotalDurationM);
            }
        }

        /// <summary>
        /// Must be called periodically by the owner; it does nothing unless a run is active, and it
        /// is the only place where steps advance.
        /// </summary>
        public void OnTimer()
        {
            StaticObjects.ReportMainThreadIsAlive("st152");

            if (IsStarted)
            {
                // Reading the elapsed time and restarting the stopwatch makes each call add only
                // the time since the previous call, so both counters grow by the actual gap
                // between calls.
                TimeSpan timerDuration = _timer.Elapsed;
                _timer = Stopwatch.StartNew();
                _durationWithSameStressParameters = _durationWithSameStressParameters + timerDuration;
                _durationSinceLastMeasurement = _durationSinceLastMeasurement + timerDuration;

                // PlannedMeasurementsDuration is nullable; if it is null, the lifted comparison
                // below is false and this step never ends.
                var currentPlannedMeasurementDuration = _executedStressParameters[_executedStressParametersIndex].PlannedMeasurementsDuration;

                // If calls come 1 s apart and the step lasts 5 minutes, the call that brings the
                // total to 300 s measures and switches steps.
                if (_durationWithSameStressParameters >= currentPlannedMeasurementDuration)
                {
                    StaticObjects.ReportMainThreadIsAlive("164st");

                    Measure();
                    StaticObjects.ReportMainThreadIsAlive("166st");

                    // Steps advance one per completed duration; only the completion of the last
                    // step ends the run.
                    if (_executedStressParametersIndex < _executedStressParameters.Count - 1)
                    {
                        _executedStressParametersIndex++;
                        ApplyStressParameters(_executedStressParameters[_executedStressParametersIndex]);
                    }
                    else//finish stressing
                    {
                        // The stop is queued to the GUI thread like the other view-model changes
                        // made during a run, so IsStarted stays true until that action runs.
                        MainViewModel.Instance.TryBeginInvokeInGuiThread(
                            new Action(() =>
                            {
                                IsStarted = false;
                            }),
                            true);
                    }
                    StaticObjects.ReportMainThreadIsAlive("180st");
                }
            }
            StaticObjects.ReportMainThreadIsAlive("183st");
        }

        /// <summary>
        /// ElapsedReportString, ElapsedDurationM and TotalDurationM are computed without setters,
        /// so a periodic caller must raise them for bound views to refresh.
        /// </summary>
        public void OnTimer1s()
        {
            RaisePropertyChanged(() => ElapsedReportString);
            RaisePropertyChanged(() => ElapsedDurationM);
            RaisePropertyChanged(() => TotalDurationM);
        }

        /// <summary>
        /// Makes a step current: the main view model receives it and resets its counters, so the
        /// next measurement covers only this step.
        /// </summary>
        void ApplyStressParameters(StressParameters newStressParameters)
        {
            MainViewModel.Instance.TryBeginInvokeInGuiThread(
                new Action(() =>
                {
                    _mainViewModel.OutgoingCallsStressParameters = newStressParameters;
                    _mainViewModel.ResetCounters.Execute(null);
                    SelectedPlannedStressParameters = newStressParameters;
                }),
                true);

            // The duration counters are cleared at once on the calling thread, while the
            // main-view-model change above runs later on the GUI thread.
            _durationWithSameStressParameters = TimeSpan.Zero;
            _durationSinceLastMeasurement = TimeSpan.Zero;
        }

        public double? TotalDurationM
        {
            get
            {
                // Sums the planned durations in minutes, skipping steps with none; an empty plan
                // gives 0, and the default plan of 20 five-minute steps gives 100.
                return PlannedStressParameters.Where(x => x.PlannedMeasurementsDuration != null).Sum(x => x.PlannedMeasurementsDuration.Value.TotalMinutes);
            }
        }

        public double ElapsedDurationM
        {
            get
            {
                if (_totalElapsedTimer == null)
                {
                    return 0;
                }
                return _totalElapsedTimer.Elapsed.TotalMinutes;
            }
        }

        /// <summary>
        /// For 12.34 minutes elapsed of a 100-minute plan this shows 12.3 elapsed and 87.7
        /// remaining, formatted with the current culture.
        /// </summary>
        public string ElapsedReportString => $"Elapsed: {ElapsedDurationM:N1} minutes, remaining: {TotalDurationM - ElapsedDurationM:N1} minutes";

        /// <summary>
        /// The per-step duration in minutes; changing it rebuilds the plan, which stops a running
        /// test.
        /// </summary>
        public double PlannedMeasurementsDurationM
        {
            get
            {
                return _plannedMeasurementsDurationM;
            }
            set
            {
                _plannedMeasurementsDurationM = value;
                RaisePropertyChanged(() => PlannedMeasurementsDurationM);
                Regenerate.Execute(null);
            }
        }

        #region Measurements
        public ObservableCollection<MeasurementViewModel> Measurements { get; private set; }

        /// <summary>
        /// The list and all four series are cleared together so no series keeps points from
        /// measurements that are gone.
        /// </summary>
        public void ClearMeasurements()
        {
            Measurements.Clear();

            MeasurementAveragesChartData.Clear();
            Percentile90ChartData.Clear();
            Percentile95ChartData.Clear();
            Percentile99ChartData.Clear();
        }

        public MeasurementViewModel SelectedMeasurement { get; set; }

        /// <summary>
        /// Records, as one measurement, the measured effect, the stress parameters in force and the
        /// time spent on this step, then adds its points to the chart. The step duration is read at
        /// the call; the other fields are read when the queued action runs on the GUI thread.
        /// </summary>
        void Measure()
        {
            TimeSpan stepDuration = _durationWithSameStressParameters;
            MainViewModel.Instance.TryBeginInvokeInGuiThread(
                new Action(() =>
                {
                    // Each measurement holds the objects returned by Clone rather than the main
                    // view model's live ones, together with the step's duration.
                    MeasurementViewModel m = new MeasurementViewModel(
                        _mainViewModel.MeasuredEffect.Clone(),
                        stepDuration,
                        _mainViewModel.OutgoingCallsStressParameters.Clone()
                        );
                    Measurements.Add(m);
                    AddMeasurementToChartData(m);
                }),
                true);
            // Only this counter is reset here; the per-step duration is reset when
            // ApplyStressParameters switches to the next step.
            _durationSinceLastMeasurement = TimeSpan.Zero;
        }

        /// <summary>
        /// Returns the mean over all calls of the per-call value picked by the X axis label; three
        /// calls at 10, 12 and 14 concurrent calls give 12. No calls gives null, and an unknown
        /// label throws.
        /// </summary>
        private float? GetMeasurementAverageXValue(MeasurementViewModel m)
        {
            // A measurement without calls yields no X, so AddMeasurementToChartData and
            // RegenerateChartData skip it in every series.
            if (m.StressParameters.Calls.Count == 0)
            {
                return null;
            }
            switch (_mainViewModel.Cdr.PerformanceChartXAxis)
            {
                case "Number of concurrent calls":
                    {
                        return m.StressParameters.Calls.Average(call => (float)call.AverageCurrentCalls);
                    }
                case "Calls per second":
                    {
                        return m.StressParameters.Calls.Average(call => (float)call.AverageCPS);
                    }
                default:
                    throw new Exception("invalid x axis");
            }
        }

        /// <summary>
        /// Averages one per-call value picked by the Y axis label. Stream-based labels use only
        /// calls with a stream in that label's direction, and return null if none have one.
        /// </summary>
        private float? GetMeasurementAverageYValue(MeasurementViewModel m)
        {
            var calls = m.StressParameters.Calls;
            if (calls.Count == 0)
            {
                return null;
            }


            switch (_mainViewModel.Cdr.PerformanceChartYAxis)
            {
                case "Max caller RFC3550 jitter (ms)":
                    {
                        var callsWithRtp = calls.Where(x => x.CallerToCalledRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        // Average over the filtered calls only, so calls without a
                        // caller-to-called stream do not pull the mean toward zero.
                        return callsWithRtp.Average(call => call.CallerToCalledRtpStream.Value.MaxRfc3550JitterMs);
                    }
                case "Max called RFC3550 jitter (ms)":
                    {
                        var callsWithRtp = calls.Where(x => x.CalledToCallerRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return callsWithRtp.Average(call => call.CalledToCallerRtpStream.Value.MaxRfc3550JitterMs);
                    }
                case "Max caller instant jitter (ms)":
                    {
                        var callsWithRtp = calls.Where(x => x.CallerToCalledRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return callsWithRtp.Average(call => call.CallerToCalledRtpStream.Value.MaxInstantJitterMs);
                    }
                case "Max called instant jitter (ms)":
                    {
                        var callsWithRtp = calls.Where(x => x.CalledToCallerRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return callsWithRtp.Average(call => call.CalledToCallerRtpStream.Value.MaxInstantJitterMs);
                    }
                case "Caller lost packets (%)":
                    {
                        var callsWithRtp = calls.Where(x => x.CallerToCalledRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return callsWithRtp.Average(call => call.CallerToCalledRtpStream.Value.LostPacketsPercentage);
                    }
                case "Called lost packets (%)":
                    {
                        var callsWithRtp = calls.Where(x => x.CalledToCallerRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return callsWithRtp.Average(call => call.CalledToCallerRtpStream.Value.LostPacketsPercentage);
                    }
                case "Caller G.107 R-factor":
                    {
                        var callsWithRtp = calls.Where(x => x.CallerToCalledRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return callsWithRtp.Average(call => call.CallerToCalledRtpStream.Value.G107R);
                    }
                case "Caller G.107 MOS":
                    {
                        var callsWithRtp = calls.Where(x => x.CallerToCalledRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return callsWithRtp.Average(call => call.CallerToCalledRtpStream.Value.G107MOS);
                    }
                case "Called G.107 R-factor":
                    {
                        var callsWithRtp = calls.Where(x => x.CalledToCallerRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return callsWithRtp.Average(call => call.CalledToCallerRtpStream.Value.G107R);
                    }
                case "Called G.107 MOS":
                    {
                        var callsWithRtp = calls.Where(x => x.CalledToCallerRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return callsWithRtp.Average(call => call.CalledToCallerRtpStream.Value.G107MOS);
                    }
                case "Answer delay (ms)":
                    {
                        // Enumerable.Average on nullable floats ignores nulls and returns null
                        // when all are null; delays of 100, none and 300 ms give 200.
                        return m.StressParameters.Calls.Average(call => call.CallAnswerDelay == null ? null : (float?)call.CallAnswerDelay.Value.TotalMilliseconds);
                    }
                case "-24dB delay (ms)":
                    {
                        return m.StressParameters.Calls.Average(call => call.Signal24dBDelay == null ? null : (float?)call.Signal24dBDelay.Value.TotalMilliseconds);
                    }
                case "180/183 response delay (ms)":
                    {
                        return m.StressParameters.Calls.Average(call => call.CallRingingOrSessionProgressDelay == null ? null : (float?)call.CallRingingOrSessionProgressDelay.Value.TotalMilliseconds);
                    }
                default:
                    throw new Exception("invalid y axis");
            }
        }

        /// <summary>
        /// Picks a nearest-rank percentile from the selected values, dropping nulls first; if
        /// nothing is left, the result is null.
        /// </summary>
        public static float? Percentile<TSource>(IEnumerable<TSource> source, Func<TSource, float?> selector, double percentile)
        {
            List<float> sortedValues = source.Select(selector).Where(x => x != null).Select(x => x.Value).ToList();
            if (sortedValues.Count == 0)
            {
                return null;
            }
            // Sorts ascending so the index below counts from the smallest value.
            sortedValues.Sort();
            // The nearest rank is rounded up and made a zero-based index, then clamped to the last
            // element. For 20 values and 0.9 the rank is 18, the 18th smallest. For 4 values and
            // 0.9 the rank 3.6 becomes 4, the largest.
            int index = (int)Math.Ceiling(sortedValues.Count * percentile) - 1;
            // Guards against a rank past the end, which would otherwise make the index equal to
            // the count.
            if (index >= sortedValues.Count)
            {
                index = sortedValues.Count - 1;
            }
            return sortedValues[index];
        }

        /// <summary>
        /// Mirrors GetMeasurementAverageYValue, but returns the given percentile of the same
        /// per-call values instead of their mean, so the percentile series use the same calls as
        /// the average series.
        /// </summary>
        private float? GetMeasurementPercentileYValue(MeasurementViewModel m, double percentile)
        {
            var calls = m.StressParameters.Calls;
            if (calls.Count == 0)
            {
                return null;
            }


            switch (_mainViewModel.Cdr.PerformanceChartYAxis)
            {
                case "Max caller RFC3550 jitter (ms)":
                    {
                        var callsWithRtp = calls.Where(x => x.CallerToCalledRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return Percentile(callsWithRtp, call => (float?)call.CallerToCalledRtpStream.Value.MaxRfc3550JitterMs, percentile);
                    }
                case "Max called RFC3550 jitter (ms)":
                    {
                        var callsWithRtp = calls.Where(x => x.CalledToCallerRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return Percentile(callsWithRtp, call => (float?)call.CalledToCallerRtpStream.Value.MaxRfc3550JitterMs, percentile);
                    }
                case "Max caller instant jitter (ms)":
                    {
                        var callsWithRtp = calls.Where(x => x.CallerToCalledRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return Percentile(callsWithRtp, call => (float?)call.CallerToCalledRtpStream.Value.MaxInstantJitterMs, percentile);
                    }
                case "Max called instant jitter (ms)":
                    {
                        var callsWithRtp = calls.Where(x => x.CalledToCallerRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return Percentile(callsWithRtp, call => (float?)call.CalledToCallerRtpStream.Value.MaxInstantJitterMs, percentile);
                    }
                case "Caller lost packets (%)":
                    {
                        var callsWithRtp = calls.Where(x => x.CallerToCalledRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return Percentile(callsWithRtp, call => (float?)call.CallerToCalledRtpStream.Value.LostPacketsPercentage, percentile);
                    }
                case "Called lost packets (%)":
                    {
                        var callsWithRtp = calls.Where(x => x.CalledToCallerRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return Percentile(callsWithRtp, call => (float?)call.CalledToCallerRtpStream.Value.LostPacketsPercentage, percentile);
                    }
                case "Caller G.107 R-factor":
                    {
                        var callsWithRtp = calls.Where(x => x.CallerToCalledRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return Percentile(callsWithRtp, call => (float?)call.CallerToCalledRtpStream.Value.G107R, percentile);
                    }
                case "Caller G.107 MOS":
                    {
                        var callsWithRtp = calls.Where(x => x.CallerToCalledRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return Percentile(callsWithRtp, call => (float?)call.CallerToCalledRtpStream.Value.G107MOS, percentile);
                    }
                case "Called G.107 R-factor":
                    {
                        var callsWithRtp = calls.Where(x => x.CalledToCallerRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return Percentile(callsWithRtp, call => (float?)call.CalledToCallerRtpStream.Value.G107R, percentile);
                    }
                case "Called G.107 MOS":
                    {
                        var callsWithRtp = calls.Where(x => x.CalledToCallerRtpStream != null).ToList();
                        if (callsWithRtp.Count == 0)
                        {
                            return null;
                        }
                        return Percentile(callsWithRtp, call => (float?)call.CalledToCallerRtpStream.Value.G107MOS, percentile);
                    }
                case "Answer delay (ms)":
                    {
                        // Calls without this delay give null, which Percentile drops; if every
                        // call lacks it, the result is null and no point is drawn.
                        return Percentile(m.StressParameters.Calls, call => call.CallAnswerDelay == null ? null : (float?)call.CallAnswerDelay.Value.TotalMilliseconds, percentile);
                    }
                case "-24dB delay (ms)":
                    {
                        return Percentile(m.StressParameters.Calls, call => call.Signal24dBDelay == null ? null : (float?)call.Signal24dBDelay.Value.TotalMilliseconds, percentile);
                    }
                case "180/183 response delay (ms)":
                    {
                        return Percentile(m.StressParameters.Calls, call => call.CallRingingOrSessionProgressDelay == null ? null : (float?)call.CallRingingOrSessionProgressDelay.Value.TotalMilliseconds, percentile);
                    }
                default:
                    throw new Exception("invalid y axis");
            }
        }


        /// <summary>
        /// Rebuilds all four series from every stored measurement, reading the current axis labels,
        /// so existing points are recomputed for whatever axes are selected now.
        /// </summary>
        public void RegenerateChartData()
        {
            // A measurement is dropped from a series when either coordinate is null, and each
            // series is filtered on its own, so the series can end up with different point counts.
            var averageData = Measurements.Select(x => new { XValue = GetMeasurementAverageXValue(x), YValue = GetMeasurementAverageYValue(x) })
                .Where(x => x.YValue != null && x.XValue != null).ToList();

            // X is the same average as in the average series, so the points of one measurement
            // line up vertically across the four series.
            var percentile90Data = Measurements.Select(x => new { XValue = GetMeasurementAverageXValue(x), YValue = GetMeasurementPercentileYValue(x, 0.9) })
                .Where(x => x.YValue != null && x.XValue != null).ToList();

            var percentile95Data = Measurements.Select(x => new { XValue = GetMeasurementAverageXValue(x), YValue = GetMeasurementPercentileYValue(x, 0.95) })
                .Where(x => x.YValue != null && x.XValue != null).ToList();

            // All four lists are built with ToList before any series is touched, so an unknown
            // axis label throws while the old points are still in place.
            var percentile99Data = Measurements.Select(x => new { XValue = GetMeasurementAverageXValue(x), YValue = GetMeasurementPercentileYValue(x, 0.99) })
                .Where(x => x.YValue != null && x.XValue != null).ToList();

            // All four series stay in update-suspended scopes until the block ends, so each clear
            // and its refill are applied together.
            using (MeasurementAveragesChartData.SuspendUpdates())
            using (Percentile90ChartData.SuspendUpdates())
            using (Percentile95ChartData.SuspendUpdates())
            using (Percentile99ChartData.SuspendUpdates())
            {
                MeasurementAveragesChartData.Clear();
                MeasurementAveragesChartData.Append(averageData.Select(x => x.XValue.Value), averageData.Select(x => x.YValue.Value));

                Percentile90ChartData.Clear();
                Percentile90ChartData.Append(percentile90Data.Select(x => x.XValue.Value), percentile90Data.Select(x => x.YValue.Value));

                Percentile95ChartData.Clear();
                Percentile95ChartData.Append(percentile95Data.Select(x => x.XValue.Value), percentile95Data.Select(x => x.YValue.Value));

                Percentile99ChartData.Clear();
                Percentile99ChartData.Append(percentile99Data.Select(x => x.XValue.Value), percentile99Data.Select(x => x.YValue.Value));
            }
        }

        /// <summary>
        /// Adds one measurement's points without rebuilding the series; Measure calls it on the GUI
        /// thread right after adding to Measurements.
        /// </summary>
        void AddMeasurementToChartData(MeasurementViewModel measurement)
        {
            var xValue = GetMeasurementAverageXValue(measurement);
            // Without an X value the measurement adds no point to any series.
            if (xValue == null)
            {
                return;
            }

            // Each Y value is checked on its own, so a measurement can add a point to some series
            // and not to others.
            var aveValue = GetMeasurementAverageYValue(measurement);
            if (aveValue != null)
            {
                using (MeasurementAveragesChartData.SuspendUpdates())
                {
                    MeasurementAveragesChartData.Append(xValue.Value, aveValue.Value);
                }
            }

            var percentile90Value = GetMeasurementPercentileYValue(measurement, 0.9);
            if (percentile90Value != null)
            {
                using (Percentile90ChartData.SuspendUpdates())
                {
                    Percentile90ChartData.Append(xValue.Value, percentile90Value.Value);
                }
            }

            var percentile95Value = GetMeasurementPercentileYValue(measurement, 0.95);
            if (percentile95Value != null)
            {
                using (Percentile95ChartData.SuspendUpdates())
                {
                    Percentile95ChartData.Append(xValue.Value, percentile95Value.Value);
                }
            }

            var percentile99Value = GetMeasurementPercentileYValue(measurement, 0.99);
            if (percentile99Value != null)
            {
                using (Percentile99ChartData.SuspendUpdates())
                {
                    Percentile99ChartData.Append(xValue.Value, percentile99Value.Value);
                }
            }
        }

        /// <summary>
        /// Built once in the constructor and refilled in place, so a chart bound to these instances
        /// keeps its binding.
        /// </summary>
        public XyDataSeries<float, float> MeasurementAveragesChartData { get; private set; }
        public XyDataSeries<float, float> Percentile90ChartData { get; private set; }
        public XyDataSeries<float, float> Percentile95ChartData { get; private set; }
        public XyDataSeries<float, float> Percentile99ChartData { get; private set; }

        #endregion
    }
}
