using Xunit;
using static PelveRio.Tests.Acad.AcadHost;

namespace PelveRio.Tests.Acad
{
    // The dynamo_* tools through the plug-in's registry: no Dynamo for Civil 3D is loaded here.
    [Collection("acad")]
    public class DynamoToolTests
    {
        [Fact]
        public void Dynamo_status_looks_for_Dynamo_for_Civil_3D()
        {
            NewDrawing();
            var status = Call("dynamo_status", new { autoStart = true });
            Assert.False((bool)status["installed"]!);
            Assert.Contains("Civil 3D", (string)status["reason"]!);
        }
    }
}
