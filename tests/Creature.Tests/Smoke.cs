using Xunit;

public class Smoke
{
    [Fact]
    public void Builds() => Assert.NotNull(typeof(UnityEngine.Object));
}
