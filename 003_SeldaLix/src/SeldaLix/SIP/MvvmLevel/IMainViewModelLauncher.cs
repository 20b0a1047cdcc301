using System;
using System.Collections.Generic;
using System.Xml.Linq;
using SeldaLix.Softswitch;

namespace SeldaLix.SIP.MvvmLevel
{
    /// <summary>
    /// Which program hosts MainViewModel.
    /// </summary>
    public enum LauncherType
    {
        winService,
        CLI,
        SIP
    }

    /// <summary>
    /// The program that hosts MainViewModel (the CLI, the service): what the view model asks of it.
    /// </summary>
    public interface IMainViewModelLauncher
    {
        bool GuiIsEnabled { get; }
        DateTime DateTimeNowForScheduler { get; }
        void TryShowStringToUser(string str);
        void TrySetCliExitCode(int exitCode);
        void TryOutputCliString(string str, bool errorOrNormal);
        bool DontRetryToOpenLocalSipPort { get; }
        void ExitCli(int code);
        LauncherType LauncherType { get; }
    }

    /// <summary>
    /// Gives the CallXML script (root element, its folder and variables) that handles an incoming call.
    /// </summary>
    public interface IScriptProviderForIncomingCalls
    {
        void GetCallXmlRootElementForIncomingCall(string callerId, SipCallUri calledId, out XElement callXmlRootElement,
            out string callXmlRootElementLocalPath, out Dictionary<string, string> optionalVariables);
    }
}
