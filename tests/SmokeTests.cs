using Xunit;
namespace AppScanUpdates.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void Opens()
		{
			Assert.Equal("AppScan Updates", Strings.Instance.GetString("AppScanUpdates.title"));
		}
	}
}
