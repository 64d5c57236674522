/*
 * Tests a plain hub session end to end. Traffic passes unchanged both ways, unknown commands are
 * forwarded with a notice, and the hub object is reported and its byte counts kept. Closing the
 * client or calling Stop ends the session, and Start serves again.
 */
using System.Linq;
using DCProxyLib;
using Xunit;

namespace DCProxyLib.Tests
{
    public class HubSessionTests
    {
        [Fact]
        public void RelaysAClientsHubSessionAndReportsIt()
        {
            using (Session s = new Session())
            {
                string down = "$Lock EXTENDEDPROTOCOLabc Pk=hub|$HubName Test|$Hello alice|$MyINFO $ALL bob x$ $1$$0$|<bob> hi|* bob waves|*** notice|";
                string up = "$Supports NoHello|$Key k|$ValidateNick alice|$MyINFO $ALL alice y$ $1$$0$|$GetNickList|<alice> hello|* alice waves|*** up|";
                Session.Send(s.Hub, down);
                Session.Expect(s.Client, down);
                Session.Send(s.Client, up);
                Session.Expect(s.Hub, up);

                Session.Send(s.Client, "$Foo bar|");
                Session.Expect(s.Hub, "$Foo bar|");
                // The unknown command is still forwarded before the notice is added for the
                // client.
                Session.Expect(s.Client, "*** DCP(>>,WARNING): Unrecognised command &#36;Foo bar&#124;|");

                // A None flag matches every object, so [0] is the first object reported added.
                Assert.Equal("localhost:" + Session.ProxyPort + " -> 127.0.0.1:" + s.Core.RemoteHubPort, s.Objects("added", ProxyObjectFlags.None)[0].Name);
                ProxyObject hub = s.Objects("added", ProxyObjectFlags.IsHub).Single();
                Assert.Contains(hub, s.Objects("updated", ProxyObjectFlags.IsHub));
                // The extra 9 is "$Foo bar|", which went up. The notice went only to the client
                // and is not counted down.
                Session.WaitUntil(() => hub.TransferedUp == up.Length + 9 && hub.TransferedDown == down.Length);

                s.Client.Close();
                Session.WaitUntil(() => s.Objects("removed", ProxyObjectFlags.IsHub).Contains(hub));
                Assert.True(Session.Closed(s.Hub));
            }
        }

        [Fact]
        public void StopEndsALiveSessionAndStartsAgain()
        {
            using (Session s = new Session())
            {
                Session.Send(s.Hub, "$Lock a Pk=b|");
                Session.Expect(s.Client, "$Lock a Pk=b|");
                // Stop has already ended the session when it returns, since the removal and the
                // closed client are checked at once.
                s.Core.Stop();
                Assert.False(s.Core.Running);
                Assert.Single(s.Objects("removed", ProxyObjectFlags.IsHub));
                Assert.True(Session.Closed(s.Client));
                s.Core.Start();
                Assert.True(s.Core.Running);
                s.Client = Session.Connect(Session.ProxyPort);
                s.Hub = Session.Accept(s.HubListener);
            }
        }
    }
}
