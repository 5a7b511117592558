using Newtonsoft.Json.Linq;
using TestSupport;
using Xunit;

namespace PrintService.Tests
{
    public class DiscoveryTests
    {
        /// <summary>
        /// The null-conditional on "printer" makes a message without that object return false
        /// instead of throwing, so it can be passed to WaitFor against every message on the topic.
        /// </summary>
        static bool Connected(JObject message, string serial) =>
            (string?)message["action"] == "printer-connected" && (string?)message["printer"]?["SerialNumber"] == serial;

        [Fact]
        public void Printers_of_two_framings_are_found_at_start_and_by_discover_printers_until_one_is_unplugged()
        {
            using var router = new Router();
            // The order of the ports passed to Start decides the port names: the test expects the
            // first port as /dev/ttyUSB0 and the second as /dev/ttyUSB1.
            using var datecs = new FiscalPrinterProcess("datecs", "DT111111");
            var tremol = new FiscalPrinterProcess("tremol", "ZK222222");
            using var service = new PrintServiceProcess(router, extraConfig: new { allowedProtocols = new[] { "datecs", "tremol" } });
            try
            {
                service.Start(datecs.Port, tremol.Port);

                var first = router.WaitFor("service", m => Connected(m, "DT111111"), 60);
                Assert.Equal("/dev/ttyUSB0", (string?)first["printer"]!["PortName"]);
                Assert.Equal("Datecs", (string?)first["printer"]!["Protocol"]);
                router.WaitFor("service", m => Connected(m, "ZK222222"), 60);
                // The log names printers by their lower-cased serial, unlike the messages, which
                // keep the upper-case serial.
                service.WaitForLog("Printer dt111111 connected to port /dev/ttyUSB0.");
                service.WaitForLog("Printer zk222222 connected to port /dev/ttyUSB1.");

                router.Request("service", "discover-printers", "r-discover");
                var found = router.WaitFor("service", m => (string?)m["requestId"] == "r-discover" && (string?)m["jobStatus"] == "progress", 60);
                // The serials are sorted before comparing, so the test does not depend on the
                // order in which the service lists its printers.
                Assert.Equal(new[] { "DT111111", "ZK222222" }, found["printers"]!.Select(p => (string)p["SerialNumber"]!).OrderBy(s => s));
                Assert.Equal("done", (string?)router.Reply("service", "r-discover", 60)["jobStatus"]);

                tremol.Dispose();
                router.Request("service", "discover-printers", "r-after-unplug");
                found = router.WaitFor("service", m => (string?)m["requestId"] == "r-after-unplug" && (string?)m["jobStatus"] == "progress", 60);
                Assert.Equal(new[] { "DT111111" }, found["printers"]!.Select(p => (string)p["SerialNumber"]!));
            }
            finally
            {
                tremol.Dispose();
            }
        }

        [Fact]
        public void Allowed_ports_limit_discovery_and_reconfig_applies_a_changed_config()
        {
            using var router = new Router();
            using var daisy = new FiscalPrinterProcess("daisy", "DY333333");
            using var xdatecs = new FiscalPrinterProcess("xdatecs", "DT444444");
            using var service = new PrintServiceProcess(router, extraConfig: new { allowedComPorts = new[] { "/dev/ttyUSB0" } });
            service.Start(daisy.Port, xdatecs.Port);

            router.WaitFor("service", m => Connected(m, "DY333333"), 60);
            service.WaitForLog("Subscribed to websocket channel dy333333.");
            // This is checked once the first printer has subscribed, so the log has had time to
            // show discovery.
            Assert.DoesNotContain("dt444444", service.Log);

            // The new config allows only the second port; the reconfig request below makes the
            // running service apply it.
            service.WriteConfig(router, extraConfig: new { allowedComPorts = new[] { "/dev/ttyUSB1" } });
            router.Request("service", "reconfig", "r-reconfig");
            Assert.Equal("done", (string?)router.Reply("service", "r-reconfig")["jobStatus"]);

            var connected = router.WaitFor("service", m => Connected(m, "DT444444"), 60);
            Assert.Equal("XDatecs", (string?)connected["printer"]!["Protocol"]);
            // The first printer's connected message must occur once among all messages seen on the
            // topic, so reconfig does not announce it again.
            Assert.Single(router.On("service"), m => Connected(m, "DY333333"));
        }
    }
}
