/*
 * Exposes bindable settings and commands that launch audio test runs from the UI through the
 * MainViewModel singleton. The Fav commands read the folder, set, thread count and flag properties
 * at the moment they run and hand them to RtTestsModule. Run starts the threads, and DebugFav
 * returns a report string that is stored in Fav_Report and announced to bindings. Failures from
 * either call are passed to MainViewModel.Instance.OnException instead of escaping the command.
 */
using SeldaLix.SIP.AvTests;
using System;
using System.Windows.Input;

namespace SeldaLix.SIP.MvvmLevel
{

    public partial class PerformanceDebugger : BaseNotify, ILocalRTPTermEventHandler
    {

        /// <summary>
        /// Each read of this property builds a new DelegateCommand, which runs the PESQ module
        /// against the main view model with two fixed flags.
        /// </summary>
        public ICommand TestAudioVerificationPesq
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    PesqTestsModule.Run(MainViewModel.Instance, true, false);
                });
            }
        }

        /// <summary>
        /// Thread count handed to RtTestsModule.Run. Like the other settings in this class, its
        /// setter raises no PropertyChanged, so a change made from code does not refresh a bound
        /// view.
        /// </summary>
        int _runFavGa_NumberOfThreads = 4;
        public int RunFavGa_NumberOfThreads
        {
            get { return _runFavGa_NumberOfThreads; }
            set { _runFavGa_NumberOfThreads = value; }
        }


        string _runFavGa_Folder = @"D:\ASV\SipTester\_av_samples\for_tests";
        public string RunFavGa_Folder
        {
            get { return _runFavGa_Folder; }
            set { _runFavGa_Folder = value; }
        }

        string _runFavGa_Set = "ECHO";
        public string RunFavGa_Set
        {
            get { return _runFavGa_Set; }
            set { _runFavGa_Set = value; }
        }

        /// <summary>
        /// The lambda reads the settings when the command executes, not when the getter builds it,
        /// so edits made before clicking take effect.
        /// </summary>
        public ICommand RunFavGa
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    try
                    {
                        RtTestsModule.Run(MainViewModel.Instance,
                            RunFavGa_NumberOfThreads, RunFavGa_Folder, RunFavGa_Set, RunFavGa_TestOnDifferentFiles);
                        // Reached only if Run returns without throwing, so the message confirms
                        // only that the threads were started.
                        MainViewModel.Instance.Launcher.TryShowStringToUser("GA threads started");
                    }
                    catch (Exception exc)
                    {
                        MainViewModel.Instance.OnException(exc);
                    }
                });
            }
        }

        public string DebugFav_IndividualName { get; set; }

        public bool DebugFav_DebugFailureInLoop { get; set; }

        bool _runFavGa_TestOnDifferentfiles = false;
        public bool RunFavGa_TestOnDifferentFiles
        {
            get { return _runFavGa_TestOnDifferentfiles; }
            set { _runFavGa_TestOnDifferentfiles = value; }
        }

        double _displayFailuresGreaterThanThisErrorLevel = 1;
        public double DebugFav_DisplayFailuresGreaterThanThisErrorLevel
        {
            get { return _displayFailuresGreaterThanThisErrorLevel; }
            set { _displayFailuresGreaterThanThisErrorLevel = value; }
        }

        public ICommand DebugFav
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    try
                    {
                        // The backing field is passed directly and holds the same value as
                        // RunFavGa_TestOnDifferentFiles. If this call throws, Fav_Report keeps its
                        // previous text.
                        Fav_Report = RtTestsModule.DebugFav(MainViewModel.Instance, RunFavGa_Folder,
                            DebugFav_IndividualName, DebugFav_DebugFailureInLoop,
                            RunFavGa_Set, _runFavGa_TestOnDifferentfiles, DebugFav_DisplayFailuresGreaterThanThisErrorLevel);
                        // Fav_Report is an auto-property with no notification of its own, so this
                        // explicit raise is what makes a bound view show the new report.
                        RaisePropertyChanged(() => Fav_Report);
                    }
                    catch (Exception exc)
                    {
                        MainViewModel.Instance.OnException(exc);
                    }
                });
            }
        }

        public string Fav_Report { get; set; }

    }

}
