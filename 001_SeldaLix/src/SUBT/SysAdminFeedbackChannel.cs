/*
 * Two notification methods whose bodies are empty, so calls do nothing.
 */
namespace SeldaLix.SUBT
{
	internal class SysAdminFeedbackChannel
	{
		public void OnReachedMaxConnectedPeersAtThisCoordinatorServer()
		{
		}

		public void OnReachedMaxConnectedPeersAtThisSharedPeer()
		{
		}

	}
}
