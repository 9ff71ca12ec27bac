namespace AcombaService
{
	public class Service
	{
		// Name of the Windows sync service that the uninstall action stops.
		public const string PLIVE_SYNC_SERVICE_NAME = "PLiveSyncService";
	}
}
