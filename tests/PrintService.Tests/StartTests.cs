/*
 * Starts the print service against a router and checks the following through its log and the
 * router's recorded publications: that it connects and subscribes, that an unknown action gets a
 * failed reply, that a refused secret is retried with a reloaded configuration, and that an empty
 * authId leads to neither a connection nor a refusal.
 */
using TestSupport;
using Xunit;

namespace PrintService.Tests
{
    public class StartTests
    {
        [Fact]
        public void Service_connects_with_wamp_cra_and_answers_an_unknown_action_as_failed()
        {
            using var router = new Router();
            using var service = new PrintServiceProcess(router);
            service.Start();

            service.WaitForLog("Started DorterelPrinter with pid");
            service.WaitForLog($"Connected to realm {Router.Realm} on {router.Url}");
            service.WaitForLog("Subscribed to service channel.");

            router.Request("service", "no-such-action", "r-unknown");
            var reply = router.Reply("service", "r-unknown");
            Assert.Equal("failed", (string?)reply["jobStatus"]);
            Assert.NotEmpty(reply["errors"]!);
            Assert.Equal("no-such-action", (string?)reply["action"]);

            Assert.True(service.Stop());
        }

        [Fact]
        public void Refused_secret_is_logged_once_and_the_service_tries_again_every_five_seconds()
        {
            using var router = new Router();
            using var service = new PrintServiceProcess(router, secret: "wrong");
            service.Start();

            service.WaitForLog("not_authorized");
            // Six seconds is past one five-second retry interval, so a second refusal would show
            // up as a second not_authorized line.
            Thread.Sleep(6000);
            var log = service.Log;
            Assert.Single(log.Split('\n'), line => line.Contains("not_authorized"));
            Assert.DoesNotContain("Connected to realm", log);

            // The configuration is read again before each try, so the next one gets in.
            service.WriteConfig(router);
            // The 15-second limit covers the rest of the current retry interval plus the
            // connection itself.
            service.WaitForLog("Subscribed to service channel.", 15);
        }

        [Fact]
        public void Without_an_auth_id_no_connection_is_made()
        {
            using var router = new Router();
            using var service = new PrintServiceProcess(router, extraConfig: new { authId = "" });
            service.Start();

            service.WaitForLog("Started DorterelPrinter with pid");
            // Waiting past a retry interval gives any attempt time to reach the log before the two
            // absence checks.
            Thread.Sleep(6000);
            Assert.DoesNotContain("Connected to realm", service.Log);
            Assert.DoesNotContain("not_authorized", service.Log);
        }
    }
}
