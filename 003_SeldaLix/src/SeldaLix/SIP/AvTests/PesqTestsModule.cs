/*
 * Runs one offline MOS check for a pair of recordings. Both WAV files are loaded into cached audio
 * files. The input is fed through an offline verifier, the verifier is destroyed, and then MOS,
 * delay and confidence are measured against the reference. Optionally, indicator curves and the
 * results are shown in the chart window. When throwExc is set, a MOS below 4 raises an exception.
 */
using SeldaLix.SIP.MvvmLevel;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace SeldaLix.SIP.AvTests
{
    public static class PesqTestsModule
    {
        public static void Run(MainViewModel mainViewModel, bool display, bool throwExc)
        {
            // Uses fixed file paths, payload type 0 and a 15000 ms limit; File.ReadAllBytes throws
            // if either file is missing.
            Run2(0, "C:\\SVNProjects\\SeldaLix.SIP\\bin_release\\speech.wav", "D:\\ASV\\SipTester\\_av_samples\\user1\\bad_quality_mos_4.2_no_delay.wav", 15000, display, throwExc, mainViewModel);
        }

        static void Run2(int currentCallPayloadType, string referenceFileName, string inputFileName, int maxTimeMs, bool display, bool throwExc, MainViewModel mainViewModel)
        {
            string errorMessage;
            var referenceAudioFile = mainViewModel.CallxmlEngine.SSK.SipModule.MG.CreateCachedAudioFile(referenceFileName, File.ReadAllBytes(referenceFileName),
                0, null, out errorMessage);
            var inputAudioFile = mainViewModel.CallxmlEngine.SSK.SipModule.MG.CreateCachedAudioFile(inputFileName, File.ReadAllBytes(inputFileName),
                0, null, out errorMessage);
            AudioVerificationVisualizer2 avVisualizer = null;
            if (display)
            {
                avVisualizer = new AudioVerificationVisualizer2();
            }

            // The visualizer receives indicator samples while the file is processed; it stays null
            // when display is false, so no samples are collected.
            var avVerifier = mainViewModel.CallxmlEngine.SSK.SipModule.MG.CreateOfflineAudioVerifier("test", "test", maxTimeMs, currentCallPayloadType, avVisualizer);

            avVerifier.ProcessFile(inputAudioFile);
            avVerifier.Destroy();

            float mos;
            float delay;
            float confidence;
            // The measurement is taken after Destroy, so the order ProcessFile, Destroy,
            // MeasureMosAfterDestroying is required.
            avVerifier.MeasureMosAfterDestroying(referenceAudioFile, 100.0, out mos, out delay, out confidence);
            if (display)
            {
                avVisualizer.Display(string.Format("input: '{0}'; reference: '{1}'\r\nMOS={2}; delay={3}; confidence={4}",
                    inputFileName, referenceFileName, mos, delay, confidence));
            }

            // Any MOS below 4 counts as a failure, but only when throwExc is set.
            if (throwExc && mos < 4)
            {
                throw new Exception("MOS test failed");
            }

            // Releases the COM references held for the two audio files and the verifier.
            Marshal.ReleaseComObject(inputAudioFile);
            Marshal.ReleaseComObject(referenceAudioFile);
            Marshal.ReleaseComObject(avVerifier);
        }


    }
}
