using DCProxyLib.Protocol;
using Xunit;

namespace DCProxyLib.Tests
{
    public class DCStreamCommandTests
    {
        [Theory]
        [InlineData("$ConnectToMe bob 127.0.0.1:6666|", "Command")]
        [InlineData("*** notice|", "Notice")]
        [InlineData("<bob> hi there|", "Message")]
        [InlineData("* bob waves|", "Action")]
        [InlineData("raw bytes|", "Data")]
        public void ParsesEachTypeAndWritesItsWholeLineBack(string line, string type)
        {
            DCStreamCommand command = new DCStreamCommand(line);
            Assert.Equal(type, command.Type.ToString());
            Assert.Equal(line, command.ToRawString());
            // Length is the raw line's length, terminator included.
            Assert.Equal(line.Length, command.Length);
        }

        [Fact]
        public void EscapesTheLinesTheProxyMakesButNotData()
        {
            // Lines the proxy builds escape &, $ and | as entities and end with one raw '|'. Data
            // is written back as given.
            DCStreamCommand notice = new DCStreamCommand(DCStreamCommandType.Notice, "a & $b|");
            Assert.Equal("*** a &amp; &#36;b&#124;|", notice.ToRawString());
            Assert.Equal("$b|", new DCStreamCommand(DCStreamCommandType.Data, "$b|").ToRawString());
        }
    }
}
