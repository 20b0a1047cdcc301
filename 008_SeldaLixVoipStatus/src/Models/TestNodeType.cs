namespace SeldaLix.VoipStatus.Models
{
    /// <summary>
    /// Kind of test a node runs; each has its own details page under TestNodes.
    /// </summary>
    public enum TestNodeType
    {
        VoipReadinessTest,
        ContinuousIvrAudioVerificationTest,
        ContinuousNetworkTest,
    }
}
