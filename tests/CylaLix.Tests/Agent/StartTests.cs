using System.Linq;
using CylaLix.Protocol;
using Newtonsoft.Json.Linq;
using Xunit;
using Panel = CylaLix.PanelStandIn.Program;

namespace CylaLix.Tests.Agent
{
    public class StartTests
    {
        [Fact]
        public void BootDialsThePanelAndAnswersRpcsThroughTheRouter()
        {
            Assert.NotNull(AgentServer.Host);
            Assert.Equal("test-agent-key", Panel.Current.Hello.AgentKey);
            Assert.NotNull(AgentServer.Rpc("native_readiness"));
            var unknown = AgentServer.Call("no_such_rpc");
            Assert.Equal("unknown_rpc", unknown.Error?.Code);
        }

        [Fact]
        public void ConsoleLineRunsAnAgentCommand()
        {
            var lines = AgentServer.Console("gc");
            Assert.NotEmpty(lines);
        }
    }
}
