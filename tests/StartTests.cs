/*
 * Checks that a started server answers an unknown path with 404 and an XML error, and refuses a
 * wrong key with 401.
 */
using Xunit;

namespace PELRAVEL.CommandCenter.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartedServerAnswersUnknownPathsAndRefusesAWrongKey()
        {
            using (ServerHarness server = new ServerHarness())
            {
                HttpResult unknown = server.Get("/no-such-command");
                Assert.Equal(404, unknown.Status);
                Assert.Contains("<error><message>Unknown Command</message></error>", unknown.Body);

                // /info is a known path, so the 401 here comes from the key check, not from
                // routing.
                HttpResult denied = server.Get("/info", "wrong-key");
                Assert.Equal(401, denied.Status);
                Assert.Contains("<error><message>Access denied</message></error>", denied.Body);
            }
        }
    }
}
