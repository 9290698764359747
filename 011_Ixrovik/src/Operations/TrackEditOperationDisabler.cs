/*
 * Derives an ambient scope whose value the constructor fixes to true.
 */
namespace Ixrovik.Operations
{
  	public class TrackEditOperationDisabler : AmbientScope<bool, TrackEditOperationDisabler>
	{
		public TrackEditOperationDisabler () : base (true) {}
	}
}
