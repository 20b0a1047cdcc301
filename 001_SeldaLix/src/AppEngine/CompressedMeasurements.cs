/*
 * Folds incoming measurements into a running list of compressed entries: each one is merged into
 * the current entry when possible, or otherwise starts a new entry. After a new entry is added,
 * the two entries before it get another chance to merge. The count string raises change
 * notifications, and Clear resets both the list and the current entry.
 */
using System.Collections.ObjectModel;
using System.Linq;

using static SeldaLix.AppEngine.CstAppEngine;

namespace SeldaLix.AppEngine
{

    public class CompressedMeasurements : BaseNotify
    {
        private readonly ObservableCollection<CompressedMeasurement> _measurements = new ObservableCollection<CompressedMeasurement>();

        private CompressedMeasurement _currentMeasurement;

        public void Input(Measurement m)
        {
            // In this mode every measurement is ignored, so the list stays empty.
            if (Instance.SelectedTestMode.Id == TestModeId.TcpUdpUploadDownloadWithoutPauses_OwnServer_ThisInstanceAsServer)
            {
                // No compression for tests without pauses
                return;
            }

            // An entry whose end time is already past the incoming measurement's time rejects it.
            if ((_currentMeasurement != null) && (_currentMeasurement.MeasurementTimeTo > m.MeasurementTime))
            {
                // Drop delayed measurements (e.g. from delayed UDP reply)
                return;
            }

            if ((_currentMeasurement == null) || !_currentMeasurement.TryCompressWith(m))
            {
                _currentMeasurement = new CompressedMeasurement(m);
                _measurements.Add(_currentMeasurement);

                if (_measurements.Count >= 3)
                {
                    // Example: with entries A, B, C (C just added), A absorbs B if it can, leaving
                    // A, C.
                    var ma = _measurements[_measurements.Count - 3];
                    var mb = _measurements[_measurements.Count - 2];
                    if (ma.TryCompressWith(mb))
                    {
                        _measurements.RemoveAt(_measurements.Count - 2);
                    }
                }

                RaisePropertyChanged(() => MeasurementsCountString);
            }
        }

        public string MeasurementsCountString
        {
            get
            {
                var c = _measurements.Count;
                // No entries gives an empty string; five entries give "(5)".
                return (c == 0) ? "" : ("(" + c + ")");
            }
        }

        public CompressedMeasurement[] CompressedMeasurementsForExport => _measurements.ToArray();

        public ObservableCollection<CompressedMeasurement> DisplayedCompressedMeasurements => _measurements;

        public void Clear()
        {
            _measurements.Clear();
            _currentMeasurement = null;

            RaisePropertyChanged(() => MeasurementsCountString);
        }
    }

}
