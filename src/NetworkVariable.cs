/*
 * Holds one settable session ID string and nothing else.
 */
namespace CurtainController
{
	public class NetworkVariable
	{
		#region Session ID
		public string SessionID { get; set; }
		#endregion
	}
}
