/*
 * Holds the web API's base address as a compile-time constant.
 */
namespace vellefen
{
	internal static class ApiConfig
	{
		public const string ApiBase = "https://api.example/api/index.php";
	}
}
