/*
 * Runs a genetic search for realtime audio-verifier individuals and scores them against a folder
 * of test recordings. Run starts worker threads, and each one loops forever. Every round fetches
 * parents from a web service, then mutates or clones the first parent, or creates a fresh
 * individual. It scores the result with CalculateFitness and uploads it. CalculateFitness walks
 * the folders found by GetFolders and runs each input through Run2. It then compares the reported
 * confidence with expectations encoded in the file names, and can also cross-check unrelated
 * sounds. DebugFav re-scores one named individual and can show failing cases in the chart window.
 */
using Quasalia.Controls.SciChart.DataView.XyDataView;
using Quasalia.Controls.SciChart.Visuals.RenderableSeries;
using SeldaLix.CRM.Client;
using SeldaLix.SIP.MvvmLevel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml.Linq;

namespace SeldaLix.SIP.AvTests
{
    public static class RtTestsModule
    {
        /// <summary>
        /// Finds the first underscore-separated part that starts with the prefix and parses the
        /// rest as an int. For example, parts ["voice","pt8"] with "pt" give 8. It returns null
        /// when no part matches, and int.Parse throws if the remainder is not a number.
        /// </summary>
        private static int? ParseFileNameParameter(string[] parts, string parameterName)
        {
            string part = parts.FirstOrDefault(x => x.StartsWith(parameterName));
            if (!string.IsNullOrEmpty(part))
            {
                return int.Parse(part.Substring(parameterName.Length));
            }
            return null;
        }

        /// <summary>
        /// Same lookup as above, but returns the remainder as a string, for example "setA" with
        /// "set" gives "A".
        /// </summary>
        private static string ParseFileNameParameterStr(string[] parts, string parameterName)
        {
            string part = parts.FirstOrDefault(x => x.StartsWith(parameterName));
            if (!string.IsNullOrEmpty(part))
            {
                return part.Substring(parameterName.Length);
            }
            return null;
        }

        /// <summary>
        /// Same lookup, parsing the remainder with FloatEx.Parse.
        /// </summary>
        private static float? ParseFileNameParameterF(string[] parts, string parameterName)
        {
            string part = parts.FirstOrDefault(x => x.StartsWith(parameterName));
            if (!string.IsNullOrEmpty(part))
            {
                return FloatEx.Parse(part.Substring(parameterName.Length));
            }
            return null;
        }

        /// <summary>
        /// One test folder: its reference file, the inputs to check against it, and the payload
        /// type taken from the folder name.
        /// </summary>
        private class FolderWithFiles
        {
            public List<InputFile> InputFiles { get; set; }
            public string ReferenceFileName { get; set; }
            public int PayloadType { get; set; }
        }

        /// <summary>
        /// A folder qualifies only if it holds reference.wav and its name, split on '_', has a
        /// pt&lt;number&gt; part. For example, "voice_pt8_setA" gives payload type 8 and set "A".
        /// The method is an iterator, so directories are listed only when enumeration starts.
        /// </summary>
        private static IEnumerable<FolderWithFiles> GetFolders(string folderPath, string filterBySet)
        {
            string[] folders = Directory.EnumerateDirectories(folderPath).ToArray();
            foreach (string folder in folders)
            {
                string refFileName = Path.Combine(folder, "reference.wav");
                if (File.Exists(refFileName))
                {
                    string[] parts = Path.GetFileNameWithoutExtension(folder).Split('_');
                    int? payloadType = ParseFileNameParameter(parts, "pt");
                    if (payloadType != null)
                    {
                        // An empty filter accepts every folder; otherwise the set part must match
                        // exactly.
                        if (string.IsNullOrEmpty(filterBySet) || (ParseFileNameParameterStr(parts, "set") == filterBySet))
                        {
                            List<InputFile> files = new List<InputFile>();
                            string[] inputFileNames = Directory.EnumerateFiles(folder, "*.wav", SearchOption.TopDirectoryOnly).ToArray();
                            foreach (string inputFileName in inputFileNames)
                            {
                                // Skips the reference itself by comparing full paths; both sides
                                // are built from the same folder path.
                                if (inputFileName != refFileName)
                                {
                                    // Input names carry expectations. For example,
                                    // "clip_lt20_delay500_95" gives less-than 20, delay 500 and,
                                    // from the trailing number, equals 95.
                                    parts = Path.GetFileNameWithoutExtension(inputFileName).Split('_');
                                    var inputFile = new InputFile()
                                    {
                                        FileName = inputFileName,
                                        CorrectConfidenceLessThan = ParseFileNameParameterF(parts, "lt"),
                                        CorrectConfidenceGreaterThan = ParseFileNameParameterF(parts, "gt"),
                                        CorrectDelayLessThanMs = ParseFileNameParameter(parts, "delay"),
                                    };

                                    int num;
                                    // Only a purely numeric last part sets the exact expected
                                    // confidence; names ending in a word leave it null.
                                    if (int.TryParse(parts[parts.Length - 1], out num))
                                    {
                                        inputFile.CorrectConfidenceEqualsTo = num;
                                    }

                                    files.Add(inputFile);
                                }
                            }
                            // Folders without any input files are not yielded.
                            if (files.Count > 0)
                            {
                                yield return new FolderWithFiles { PayloadType = payloadType.Value, ReferenceFileName = refFileName, InputFiles = files };
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accumulates the results for one individual: the pass and fail counts, the summed error
        /// levels of the failures, the false matches on unrelated sounds, and a text report.
        /// </summary>
        private class Fitness
        {
            public double ErrorLevelsSum = 0.0;
            public int SucceededCount { get; set; }
            public int FailedCount { get; set; }
            public int FalseSimilarCountOnDifferentSounds { get; set; }
            public string EvaluationReport { get; set; }
            public override string ToString()
            {
                // The mean error level of failures, as a percentage. With zero failures this is
                // 0.0/0, which formats as NaN, as does the success rate when no files were tested.
                double norm01 = 100 * ErrorLevelsSum / FailedCount;
                return string.Format("scalar: {5}; succeeded: {0}, failed: {1} (ErrorLevel={4:0.00}%), success rate: {2:0.00}%; FalseSimilarCountOnDifferentSounds={3}",
                    SucceededCount, FailedCount, 100.0 * SucceededCount / (SucceededCount + FailedCount), FalseSimilarCountOnDifferentSounds, norm01, ToScalar());
            }

            public double ToScalar()
            {
                // Fitness where 0 is best and larger penalties are more negative. For example, 10
                // files, an error sum of 2.5 and one false match give -100*2.5/10 - 100 = -125.
                return -100 * ErrorLevelsSum / (SucceededCount + FailedCount) - 100 * FalseSimilarCountOnDifferentSounds;
            }
        }

        /// <summary>
        /// Squashes a non-negative value into [0,1): 1 gives about 0.707 and 3 gives about 0.949.
        /// Because of this, an error level never reaches 1.
        /// </summary>
        private static double Norm01(double ds)
        {
            return ds / Math.Sqrt(1 + ds * ds);
        }

        private static Fitness CalculateFitness(MainViewModel mainViewModel, IRealtimeAudioVerifierIndividual individual, string folderPath, string filterBySet, bool testOnDifferentfiles, 
            bool displayFailed = false, bool debugFailedInLoop = false, double displayFailuresGreaterThanThisErrorLevel = 1)
        {
            Fitness result = new Fitness();
            StringBuilder evalStringBuilder = new StringBuilder();
            foreach (var folderWithFiles in GetFolders(folderPath, filterBySet))
            {
                foreach (var f in folderWithFiles.InputFiles)
                {
                    // The time allowed before a match is the expected delay, or 2000 ms when none
                    // is given, plus 2000 ms; for example delay500 gives 2500 ms.
                    int maxTimeBeforeMatchMs = (f.CorrectDelayLessThanMs ?? 2000) + 2000;
                    Logs.WriteToLog(LogModule.avga, null, LogLevel.Debug, "verifying file {0} against reference {1}", f.FileName, folderWithFiles.ReferenceFileName);
                    // Runs with confidence threshold 100, no display, fuzzy mode and the
                    // individual being scored.
                    var avResult = Run2(folderWithFiles.PayloadType, folderWithFiles.ReferenceFileName, f.FileName, maxTimeBeforeMatchMs, 100, false, mainViewModel,
                        "mode=fuzzy", individual);
                    bool failed = false;
                    double errorLevel = 0;
                    float delta;
                    if (f.CorrectConfidenceEqualsTo != null)
                    {
                        double errorLevelRange;
                        // The tolerance narrows near 100: 100→0.5, 99→0.7 and 98→1.2. Otherwise it
                        // is 0.7 per point below 100, so 90 gives 7.
                        if (f.CorrectConfidenceEqualsTo == 100)
                        {
                            errorLevelRange = 0.5;
                        }
                        else if (f.CorrectConfidenceEqualsTo == 99)
                        {
                            errorLevelRange = 0.7;
                        }
                        else if (f.CorrectConfidenceEqualsTo == 98)
                        {
                            errorLevelRange = 1.2;
                        }
                        else
                        {
                            errorLevelRange = (100 - f.CorrectConfidenceEqualsTo.Value) * 0.7;
                        }

                        // A missing confidence, meaning OnVerified never fired, is treated as 0.
                        delta = Math.Abs(avResult.Confidence.GetValueOrDefault() - f.CorrectConfidenceEqualsTo.Value);
                        if (delta > errorLevelRange)
                        {
                            failed = true;
                            // For example, expected 90 and reported 80 give delta 10 and tolerance
                            // 7, so Norm01(3/7)≈0.394.
                            errorLevel = Norm01((delta - errorLevelRange) / errorLevelRange);
                        }
                    }

                    // Each later check that fails overwrites errorLevel, so when several
                    // expectations fail only the last one's level is summed.
                    if (f.CorrectConfidenceLessThan != null)
                    {
                        if (avResult.Confidence.GetValueOrDefault() >= f.CorrectConfidenceLessThan.Value)
                        {
                            failed = true;
                            // The excess is scaled by the room left up to 101. For example, lt=20
                            // and confidence 30 give Norm01(10/81)≈0.123.
                            errorLevel = Norm01((avResult.Confidence.GetValueOrDefault() - f.CorrectConfidenceLessThan.Value) / (101.0 - f.CorrectConfidenceLessThan.Value));
                        }
                    }

                    if (f.CorrectConfidenceGreaterThan != null)
                    {
                        if (avResult.Confidence.GetValueOrDefault() <= f.CorrectConfidenceGreaterThan.Value)
                        {
                            failed = true;
                            // The mirror of the less-than case: the shortfall below the threshold
                            // is scaled by 101 minus the threshold.
                            errorLevel = Norm01((f.CorrectConfidenceGreaterThan.Value - avResult.Confidence.GetValueOrDefault()) / (101.0 - f.CorrectConfidenceGreaterThan.Value));
                        }
                    }

                    Logs.WriteToLog(LogModule.avga, null, LogLevel.Debug, "verification {0}", failed ? "failed" : "succeeded");
                    evalStringBuilder.AppendFormat("(errorLevel={0}) testing file '{1}': confidence = {2}\r\n", errorLevel, f.FileName, avResult.Confidence.GetValueOrDefault());
                    if (!failed)
                    {
                        result.SucceededCount++;
                    }
                    else
                    {
                        result.FailedCount++;
                        result.ErrorLevelsSum += errorLevel;
                    }
                    // Failures above the threshold are rerun with the chart shown, which blocks
                    // until the window closes. Since errorLevel stays below 1, the default
                    // threshold of 1 shows nothing. With debugFailedInLoop the rerun repeats
                    // forever, reopening the chart after each close.
                    if (displayFailed && errorLevel > displayFailuresGreaterThanThisErrorLevel)
                    {
                        do
                        {
                            Run2(folderWithFiles.PayloadType, folderWithFiles.ReferenceFileName, f.FileName, maxTimeBeforeMatchMs, 100, true, mainViewModel,
                            "mode=fuzzy", individual);
                        } while (debugFailedInLoop);
                    }
                }
            }

            // Cross-checks every reference_* file in the different_files subfolder against every
            // other file there, using payload type 8 and a 180-second limit.
            if (testOnDifferentfiles)
            {
                float maxConfidenceForDifferentFiles = 0;
                var differentFiles = Directory.GetFiles(folderPath + "\\different_files");
                foreach (var refFile in differentFiles.Where(x => Path.GetFileNameWithoutExtension(x).StartsWith("reference_")))
                {
                    foreach (var inputFile in differentFiles.Where(x => !Path.GetFileNameWithoutExtension(x).StartsWith("reference_")))
                    {
                        Logs.WriteToLog(LogModule.avga, null, LogLevel.Debug, "verifying different file {0} against reference {1}", inputFile, refFile);
                        var avResult = Run2(8, refFile, inputFile, 180 * 1000, 100, false, mainViewModel, "mode=fuzzy", individual);
                        Logs.WriteToLog(LogModule.avga, null, LogLevel.Debug, ".. confidence={0}", avResult.Confidence);
                        evalStringBuilder.AppendFormat("testing diff. file '{0}' with ref. file '{1}': conf = {2}\r\n", inputFile, refFile, avResult.Confidence.GetValueOrDefault());
                        // A confidence above 10 on unrelated sounds counts as a false match,
                        // costing 100 in ToScalar. A null confidence compares false, so it is not
                        // counted.
                        if (avResult.Confidence > 10)
                        {
                            result.FalseSimilarCountOnDifferentSounds++;
                        }
                        if (avResult.Confidence > maxConfidenceForDifferentFiles)
                        {
                            // Value cannot throw here, because the lifted comparison is only true
                            // when Confidence has a value.
                            maxConfidenceForDifferentFiles = avResult.Confidence.Value;
                        }
                    }
                }

                Logs.WriteToLog(LogModule.avga, null, LogLevel.Debug, "maxConfidenceForDifferentFiles = {0}", maxConfidenceForDifferentFiles);
            }

            // The report starts with the Fitness summary from ToString, followed by the per-file
            // lines.
            result.EvaluationReport = string.Format("fitness: {0}\r\n", result) + evalStringBuilder.ToString();
            return result;
        }

        /// <summary>
        /// Server-side form of an individual, exchanged as a "favi" element with name and fitness
        /// attributes and a "serialized" child element.
        /// </summary>
        class Individual
        {
            public string IndividualSerialized { get; set; }
            public double Fitness { get; set; }
            public string Name { get; set; }

            /// <summary>
            /// The explicit double cast throws if the fitness attribute is missing, and reading
            /// Value throws if the serialized element is missing; a missing name only gives null.
            /// </summary>
            public static Individual FromXml(XElement e)
            {
                return new Individual()
                {
                    Fitness = (double)e.Attribute("fitness"),
                    IndividualSerialized = e.Element("serialized").Value,
                    Name = (string)e.Attribute("name"),
                };
            }

            public XElement ToXml()
            {
                XElement e = new XElement("favi",
                    new XAttribute("name", Name),
                    new XAttribute("fitness", Fitness),
                    new XElement("serialized", IndividualSerialized)
                    );

                return e;
            }
        }

        /// <summary>
        /// Fetches the named individual over HTTP GET and reads it from the root element of the
        /// returned XML.
        /// </summary>
        private static Individual GetIndividual(string name)
        {
            WebClient wc = new WebClient();
            var str = wc.DownloadString("http://seldalix.example/FuzzyAudioVerificationServices/GetIndividual.ashx?name=" + name);
            var e = XDocument.Parse(str).Root;
            return Individual.FromXml(e);
        }

        /// <summary>
        /// Each parent is left null when the response lacks its element. The caller builds on the
        /// first parent only when both parents were returned.
        /// </summary>
        private static void SelectParentIndividuals(string set, out Individual parent1, out Individual parent2)
        {
            parent1 = null;
            parent2 = null;
            WebClient wc = new WebClient();
            var str = wc.DownloadString("http://seldalix.example/FuzzyAudioVerificationServices/SelectParentIndividuals.ashx?set=" + set);
            var root = XDocument.Parse(str).Root;
            var xParent1 = root.Element("parent1");
            if (xParent1 != null)
            {
                parent1 = Individual.FromXml(xParent1);
            }
            var xParent2 = root.Element("parent2");
            if (xParent2 != null)
            {
                parent2 = Individual.FromXml(xParent2);
            }
        }

        /// <summary>
        /// Uploads the individual's XML as the request body for the given set.
        /// </summary>
        private static void SaveNewIndividual(string set, Individual ind)
        {
            WebClient wc = new WebClient();
            wc.UploadString("http://seldalix.example/FuzzyAudioVerificationServices/SaveNewIndividual.ashx?set=" + set, ind.ToXml().ToString());
        }

        /// <summary>
        /// One worker loop that never returns. The inner catch logs the error and starts the next
        /// round, so a failed download, evaluation or upload does not end the thread. The outer
        /// catch covers only the code outside the inner try.
        /// </summary>
        private static void GaThread(MainViewModel mainViewModel, string folderPath, string filterBySet, bool testOnDifferentFiles)
        {
            try
            {
                Random r = new Random();
                while (true)
                {
                    try
                    {
                        Individual parent1;
                        Individual parent2;

                        SelectParentIndividuals(filterBySet, out parent1, out parent2);
                        IRealtimeAudioVerifierIndividual ind;
                        if (parent1 != null && parent2 != null)
                        {
                            var origIndividual = mainViewModel.CallxmlEngine.SSK.SipModule.MG.CreateRealtimeAudioVerifierIndividual(parent1.IndividualSerialized);
                            // With both parents present, the first parent is mutated with
                            // probability 0.7 and cloned otherwise.
                            if (r.NextDouble() < 0.7)
                            {
                                Logs.WriteToLog(LogModule.avga, null, LogLevel.Debug, "mutating source individual {0}; fitness={1}", parent1.Name, parent1.Fitness);
                                ind = origIndividual.Mutate();
                            }
                            else
                            {
                                Logs.WriteToLog(LogModule.avga, null, LogLevel.Debug, "cloning source individual {0}; fitness={1}", parent1.Name, parent1.Fitness);
                                ind = origIndividual.Clone();
                            }
                        }
                        else
                        {
                            // Passing null creates a fresh individual; this is used when fewer
                            // than two parents came back.
                            ind = mainViewModel.CallxmlEngine.SSK.SipModule.MG.CreateRealtimeAudioVerifierIndividual(null);
                        }


                        var sw = Stopwatch.StartNew();

                        var fitness = CalculateFitness(mainViewModel, ind, folderPath, filterBySet, testOnDifferentFiles);

                        var individualSerialized = ind.Serialize();
                        // The name is "favi", then the set, then the UTC time down to
                        // milliseconds.
                        var name = string.Format("favi{0}{1:yyyyMMdd_HHmmss_fff}", filterBySet, DateTime.UtcNow);
                        sw.Stop();
                        // Only for the log: spaces around '=' and a line break after each ';' make
                        // the serialized form readable.
                        var cpp = individualSerialized.Replace("=", " = ").Replace(";", ";\r\n");
                        Logs.WriteToLog(LogModule.avga, null, LogLevel.Debug, "calculated fitness: {0} for individual {1} {2} in {3}sec. C++ code: \r\n{4}",
                            fitness, name, individualSerialized, sw.Elapsed.TotalSeconds, cpp);
                        // Only the scalar fitness is stored with the individual; the detailed
                        // report stays in the log.
                        SaveNewIndividual(filterBySet, new Individual() { Fitness = fitness.ToScalar(), IndividualSerialized = individualSerialized, Name = name });
                    }
                    catch (Exception exc)
                    {
                        Logs.OnException(exc);
                    }
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc);
            }
        }

        /// <summary>
        /// Starts the requested number of lowest-priority worker threads, all sharing
        /// mainViewModel. New threads are foreground by default, so they keep the process alive.
        /// </summary>
        public static void Run(MainViewModel mainViewModel, int numberOfThreads, string folderPath, string filterBySet, bool testOnDifferentFiles)
        {
            for (int i = 0; i < numberOfThreads; i++)
            {
                new Thread(() => GaThread(mainViewModel, folderPath, filterBySet, testOnDifferentFiles)) { Priority = ThreadPriority.Lowest }.Start();
            }
        }

        /// <summary>
        /// Re-scores one stored individual with failure display turned on, and returns its
        /// serialized form followed by the evaluation report. Any exception is logged and its text
        /// is returned instead.
        /// </summary>
        public static string DebugFav(MainViewModel mainViewModel, string folderPath, string individualName, bool debugInLoop, string filterBySet, bool testOnDifferentFiles, double displayFailuresGreaterThanThisErrorLevel)
        {
            try
            {
                var individualWrapper = GetIndividual(individualName);
                var ind = mainViewModel.CallxmlEngine.SSK.SipModule.MG.CreateRealtimeAudioVerifierIndividual(individualWrapper.IndividualSerialized);

                StringBuilder evalReport = new StringBuilder();
                evalReport.AppendFormat("evaluating individual {0}\r\n{1}\r\n", individualWrapper.Name, individualWrapper.IndividualSerialized.Replace(";", ";\r\n"));
                evalReport.Append(CalculateFitness(mainViewModel, ind, folderPath, filterBySet, testOnDifferentFiles, true, debugInLoop, displayFailuresGreaterThanThisErrorLevel).EvaluationReport);
                return evalReport.ToString();
            }
            catch (Exception exc)
            {
                Logs.OnException(exc);
                return exc.ToString();
            }
        }

        /// <summary>
        /// Receives the verifier's callback; Delay and Confidence stay null if OnVerified is never
        /// called.
        /// </summary>
        private class AvResult : IRealtimeAudioVerifierEventHandler
        {
            public float? Delay;
            public float? Confidence;
            public void OnVerified(float delay, float confidence, IRecordedAudioInMemory recordedAudio)
            {
                Delay = delay;
                Confidence = confidence;
            }
        }

        /// <summary>
        /// Expectations for one input file, parsed from its name; a null property means that check
        /// is skipped.
        /// </summary>
        private class InputFile
        {
            public string FileName { get; set; }
            public int? CorrectConfidenceEqualsTo { get; set; }
            public float? CorrectConfidenceLessThan { get; set; }
            public float? CorrectConfidenceGreaterThan { get; set; }
            public int? CorrectDelayLessThanMs { get; set; }
        }

        /// <summary>
        /// Verifies one input against one reference in realtime mode and returns whatever the
        /// callback recorded. Both files are encoded to the call's codec, except that G729 is
        /// replaced by G711A for encoding. The verifier itself still receives the original payload
        /// type.
        /// </summary>
        private static AvResult Run2(int currentCallPayloadType, string referenceFileName, string inputFileName, int maxTimeBeforeMatchMs, float confidenceVerificationThreshold,
            bool display, MainViewModel mainViewModel, string parameters, IRealtimeAudioVerifierIndividual individual)
        {
            var codecName = (PayloadType)currentCallPayloadType;
            if (codecName == PayloadType.G729)
            {
                codecName = PayloadType.G711A;
            }
            string errorMessage;
            var referenceAudioFile = mainViewModel.CallxmlEngine.SSK.SipModule.MG.CreateCachedAudioFile(referenceFileName,
                File.ReadAllBytes(referenceFileName),
                0, null, out errorMessage);
            referenceAudioFile.EncodeTo(new CachedAudioFileEncodeParameters() { PayloadType = codecName });
            var inputAudioFile = mainViewModel.CallxmlEngine.SSK.SipModule.MG.CreateCachedAudioFile(inputFileName,
                File.ReadAllBytes(inputFileName),
                0, null, out errorMessage);
            inputAudioFile.EncodeTo(new CachedAudioFileEncodeParameters() { PayloadType = codecName });

            // The input must be at least as long as the reference, or an exception is thrown
            // before the verifier is created.
            if (inputAudioFile.GetLengthMs() < referenceAudioFile.GetLengthMs())
            {
                throw new Exception(string.Format("input file '{0}' is shorter than reference file '{1}'", inputFileName, referenceFileName));
            }

            var result = new AvResult();

            AudioVerificationVisualizer2 avVisualizer = null;
            if (display)
            {
                avVisualizer = new AudioVerificationVisualizer2();
            }

            // result is passed as the event handler, so the verifier's OnVerified call fills it;
            // avVisualizer is null unless display is set.
            var avVerifier = mainViewModel.CallxmlEngine.SSK.SipModule.MG
                .CreateRealtimeAudioVerifier("test",
                    "test",
                    referenceAudioFile,
                    currentCallPayloadType,
                    confidenceVerificationThreshold,
                    maxTimeBeforeMatchMs,
                    result,
                    false,
                    avVisualizer,
                    parameters,
                    individual);

            avVerifier.ProcessFile(inputAudioFile);
            // Delay and Confidence are read only after ProcessFile and Destroy have both run.
            avVerifier.Destroy();
            if (display)
            {
                avVisualizer.Display(string.Format("input: '{0}'; reference: '{1}'\r\ndelay={2}; confidence={3}",
                    inputFileName, referenceFileName, result.Delay, result.Confidence));
            }

            // Releases the COM references held for the two audio files and the verifier before
            // returning.
            Marshal.ReleaseComObject(inputAudioFile);
            Marshal.ReleaseComObject(referenceAudioFile);
            Marshal.ReleaseComObject(avVerifier);
            AppInstance.RegisterInTrialMode("", "", "", "", null);
            return result;
        }

    }
}
